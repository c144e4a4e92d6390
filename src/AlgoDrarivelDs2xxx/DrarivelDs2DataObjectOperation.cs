using System;
using System.Collections.Generic;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoDrarivelDs2xxx
{
    /// <summary>
    /// Memory region that refers to additional pages as Data Objects
    /// </summary>   
    public class DrarivelDs2DataObjectOperation : MemoryRegionV4
    {
        /// <summary>
        /// Construct a new MemoryRegion instance.
        /// </summary>
        /// <param name="name">The name of the memory region.</param>
        /// <param name="numSlices">The number of slices in the memory region.</param>
        /// <param name="sliceSize">The size of each slice in the memory region.</param>
        /// <param name="startAddress">The starting address of the first slice in the memory region.</param>
        /// <param name="blankState">The blank state of the memory region.</param>
        /// <param name="minSubRangeSize">The smallest amount of memory that sample basis can apply to this memory region.</param>
        /// <param name="singleImagePerRegion">Whether or not a header should be used to combine multiple images in the same region.</param>
        /// <param name="memoryMapOffset">The system memory map offset where the memory starts (at slice zero.)</param>
        /// <param name="regionFeature">A custom region defined via an IDictionary collection.</param>
        public DrarivelDs2DataObjectOperation(string name, long numSlices, long sliceSize, long startAddress, byte blankState, long minSubRangeSize, bool singleImagePerRegion, long memoryMapOffset, IDictionary<string, string> regionFeature, byte pageNumber)
            : base(name, numSlices, sliceSize, startAddress, blankState, minSubRangeSize, singleImagePerRegion, memoryMapOffset, regionFeature)
        {
            // The read, verify and write operations built on this region all address this single
            // page.
            PageNumber = pageNumber;
        }

        /// <summary>
        /// All the protection flags default to false and appear as settings in the DataObjectConfig
        /// group.
        /// </summary>
        [Configurable("RP - Read Protection - Enable:", ConfigurationAccess.ReadWrite, "Enable Read protection for this page", "DataObjectConfig")]
        public bool EnableReadProtection { get; set; } = false;

        [Configurable("WP - Write Protection - Enable:", ConfigurationAccess.ReadWrite, "Enable Write protection for this page", "DataObjectConfig")]
        public bool EnableWriteProtection { get; set; } = false;

        [Configurable("EM - EPROM Emulation - Enable:", ConfigurationAccess.ReadWrite, "Enable EPROM Emulation mode for this page", "DataObjectConfig")]
        public bool EnableEpromEmulation { get; set; } = false;

        [Configurable("APH - Authentication write protection HMAC - Enable:", ConfigurationAccess.ReadWrite, "Enable APH for this page", "DataObjectConfig")]
        public bool EnableAph { get; set; } = false;

        [Configurable("EPH - Encryption and authentication write protection HMAC - Enable:", ConfigurationAccess.ReadWrite, "Enable EPH for this page", "DataObjectConfig")]
        public bool EnableEph { get; set; } = false;

        [Configurable("ECH - Encrypted read and write using the shared key from ECDH - Enable:", ConfigurationAccess.ReadWrite, "Enable ECH for this page", "DataObjectConfig")]
        public bool EnableEch { get; set; } = false;

        [Configurable("ECW - Authentication write protection ECDSA - Enable:", ConfigurationAccess.ReadWrite, "Enable ECW for this page", "DataObjectConfig")]
        public bool EnableEcw { get; set; } = false;

        /// <summary>
        /// Set from the constructor; one region maps to exactly one device page.
        /// </summary>
        public byte PageNumber;


    }
}
