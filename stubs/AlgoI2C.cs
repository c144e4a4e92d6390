// Stand-in for the device programmer's framework: the I2C algorithm base class and its parameters.
// Not the framework itself: only the members that the algorithm and the host's part (example/) use.
// The host sets the options, the I2C port (I2CApi) and the Secure Appliance (ProvideChipData).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;

namespace AlgoI2C
{
    /// <summary>
    /// Parameters that the operations of an I2C algorithm share.
    /// </summary>
    public class I2CParameters
    {
        public long PageSize { get; set; }

        public long BusyTimeoutMs { get; set; }

        public long InitTimeoutMs { get; set; }

        public long NumUserPages { get; set; }

        public long SizeInPages { get; set; }

        public int JobProcess { get; set; }

        public int DutId { get; set; }

        public bool IsDebug { get; set; }

        public byte[] ChipId { get; set; }

        public I2CVoltage IoVoltage { get; set; }

        public I2CClock ClockSpeed { get; set; }

        public int PageProgDelay { get; set; }

        public int PageReadDelay { get; set; }

        public int AddressCount { get; set; }

        public int SlaveAddress { get; set; }

        public int DevAddressBitsInSlaveAddress { get; set; }

        public int MfgId { get; set; }

        public int Cnt { get; set; }
    }

    /// <summary>
    /// Base of an I2C algorithm that the programmer loads: identity, options and operation lists.
    /// </summary>
    public abstract class BasicI2CAlgo
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #region Identity

        public DriverFamilyFlag FamilyFlag { get; set; }

        public DriverReleaseStatus ReleaseStatus { get; set; }

        public string Name { get; set; }

        public uint AlgoTypeVersion { get; set; }

        public uint Version { get; set; }

        public uint AlgoFlavor { get; set; }

        public uint DeviceId { get; set; }

        public ulong DriverId { get; set; }

        public ManufacturerList Manufacturer { get; set; }

        public string MemorySize { get; set; }

        public string Keywords { get; set; }

        public string DeviceMenuName { get; set; }

        public string DevicePackage { get; set; }

        public string AdapterListString { get; set; }

        public string PartNamesString { get; set; }

        public string DriverFeature { get; set; }

        public string FootNotes { get; set; }

        public List<string> AdapterIds { get; set; }

        public List<string> PartNames { get; set; }

        public string[] PinResourceFilter { get; set; }

        public string[] FileNameList { get; set; }

        public AlgoVersioning AlgoVersioning { get; set; }

        #endregion

        #region Options

        public Enum JobProcessEnum { get; set; }

        public Enum JobBceProcessEnum { get; set; }

        public long NumUserPages { get; set; }

        public byte[] ChipId { get; set; }

        public I2CVoltage IoVoltage { get; set; }

        public I2CClock ClockSpeed { get; set; }

        public long InitTimeoutMs { get; set; }

        public long BusyTimeoutMs { get; set; }

        public int DutId { get; set; }

        #endregion

        #region Host connections and operations

        /// <summary>
        /// The I2C port to the device in the socket, set by the host.
        /// </summary>
        public IAlgoI2CApi I2CApi { get; set; }

        /// <summary>
        /// The Secure Appliance that the host connected: (dutId, call type, flags, request) gives the reply.
        /// </summary>
        public Func<int, string, string, byte[], byte[]> ProvideChipData { get; set; }

        /// <summary>
        /// The interposer pins that PinResourceFilter names (the part before '&amp;').
        /// </summary>
        public List<IPinResource> InterposerPinResources
        {
            get { return PinResourceFilter.Select(filter => (IPinResource)new InterposerPin(filter.Split('&')[0])).ToList(); }
        }

        public IRun PowerUp { get; set; }

        public IRun PowerDown { get; set; }

        public List<IMemoryRegion> MemoryRegions { get; } = new List<IMemoryRegion>();

        public List<IRun> PreRegionOperations { get; } = new List<IRun>();

        public List<IRun> PreRegionOperationsSet2 { get; } = new List<IRun>();

        public List<IRun> PostRegionOperations { get; } = new List<IRun>();

        public List<IRun> PostRegionOperationsSet2 { get; } = new List<IRun>();

        #endregion

        #region Framework methods

        /// <summary>
        /// One driver id from the four identity numbers.
        /// </summary>
        public static ulong CalculateDriverId(uint deviceId, uint version, uint algoTypeVersion, uint algoFlavor)
        {
            return ((ulong)deviceId << 32) | ((ulong)version << 16) | ((ulong)algoTypeVersion << 8) | algoFlavor;
        }

        public static List<string> CreateAdapterListFromAdapterString(string adapters)
        {
            return SplitList(adapters);
        }

        public static List<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            return SplitList(partNames);
        }

        /// <summary>
        /// Runs Validate of every operation in the lists; true when any reports a problem.
        /// </summary>
        public bool ValidateOperations(ref Collection<DriverValidationError> errors, params List<IRun>[] operationLists)
        {
            bool hasErrors = false;
            foreach (IRun operation in operationLists.SelectMany(list => list))
            {
                hasErrors |= operation.Validate(errors);
            }
            return hasErrors;
        }

        /// <summary>
        /// Hands the call on to the Secure Appliance; null when none is connected.
        /// </summary>
        public byte[] InvokeProvideChipData(int dutId, string callType, string flags, byte[] request)
        {
            return ProvideChipData?.Invoke(dutId, callType, flags, request);
        }

        public abstract void Init();

        public abstract bool Validate(ref Collection<DriverValidationError> errors);

        public abstract string Put(string cmd);

        public abstract string CollectDeviceInfo();

        public abstract bool DoContinuityTest();

        public abstract bool DoEmptySocketTest();

        public abstract bool IsSecurityProgrammingEnabled();

        #endregion

        private static List<string> SplitList(string list)
        {
            return list.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        private class InterposerPin : IPinResource
        {
            public InterposerPin(string pinName)
            {
                PinName = pinName;
            }

            public string PinName { get; }
        }
    }
}
