// Stand-in for the device programmer's framework (DataIO Viper): its logger and the driver interface
// types that an algorithm is written against. Not the framework itself: only the members that the
// algorithm and the host's part (example/) use.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;

namespace DataIO.Logger
{
    /// <summary>
    /// Logger of the framework: writes each line to the console.
    /// </summary>
    public class DAIOLogger
    {
        /// <summary>
        /// Writes the message as it is.
        /// </summary>
        public void Info(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// Writes the formatted message.
        /// </summary>
        public void Info(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }
    }

    /// <summary>
    /// Hands out the loggers.
    /// </summary>
    public static class DAIOLogManager
    {
        /// <summary>
        /// Logger for the calling class.
        /// </summary>
        public static DAIOLogger GetCurrentClassLogger()
        {
            return new DAIOLogger();
        }
    }
}

namespace DataIO.Viper.DriverInterface.Driver
{
    /// <summary>
    /// A problem that Validate reports to the host.
    /// </summary>
    public class DriverValidationError
    {
        public DriverValidationError(int code, string message)
        {
            Code = code;
            Message = message;
        }

        public int Code { get; }

        public string Message { get; }
    }

    public enum DriverReleaseStatus
    {
        Alpha,
        Production,
    }

    public enum DriverFamilyFlag
    {
        AnalogSecElements,
    }

    public enum ConfigurationAccess
    {
        Writable,
        NotVisible,
        ReadWrite,
        Engineering,
        TOP,
    }

    /// <summary>
    /// Marks a setting that the host may change before it runs a job.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(string name, ConfigurationAccess access, string description = null, string group = null)
        {
            Name = name;
            Access = access;
            Description = description;
            Group = group;
        }

        public string Name { get; }

        public ConfigurationAccess Access { get; }

        public string Description { get; set; }

        public string Group { get; }
    }

    /// <summary>
    /// An operation of an algorithm.
    /// </summary>
    public interface IOperation
    {
        bool Optional { get; }

        bool Enabled { get; set; }

        string Name { get; }

        bool ModifiesDevice { get; }

        bool Validate(Collection<DriverValidationError> errors);

        bool Test(Collection<DriverValidationError> errors);

        string Get(string msg);

        string Put(string cmd);
    }

    /// <summary>
    /// An operation that the host runs as a whole.
    /// </summary>
    public interface IRun : IOperation
    {
        void Run();

        bool RunSerial { get; }

        byte[] PutData(byte[] data);

        byte[] GetData(byte[] data);
    }

    /// <summary>
    /// A memory region and the operations that take or give its data.
    /// </summary>
    public interface IMemoryRegion
    {
        string Name { get; }

        List<IOperation> Operations { get; }
    }

    /// <summary>
    /// The data of a region that the host hands to an operation.
    /// </summary>
    public interface IMultiSlice
    {
        long NumberOfSlices { get; }

        long SliceOffset { get; }

        byte[] Data { get; }
    }

    /// <summary>
    /// One region's data as the host hands it to an operation.
    /// </summary>
    public class MultiSlice : IMultiSlice
    {
        public MultiSlice(byte[] data)
        {
            Data = data;
        }

        public long NumberOfSlices
        {
            get { return 1; }
        }

        public long SliceOffset
        {
            get { return 0; }
        }

        public byte[] Data { get; }
    }

    /// <summary>
    /// An operation that takes a region's data (program, verify).
    /// </summary>
    public interface IConsumeDataV3 : IOperation
    {
        long SliceSize { get; }

        void BeginRange(IMemoryRegion region, long startSliceIndex);

        void BeginWrite(IMultiSlice slice);

        void EndWrite(IMultiSlice slice);

        void EndRange(int[] rangeCrc);
    }

    /// <summary>
    /// An operation that gives a region's data (read).
    /// </summary>
    public interface IProduceDataV3 : IOperation
    {
        long SliceSize { get; }

        void BeginRange(IMemoryRegion region, long startSliceIndex);

        void Read(IMultiSlice dataSlice);

        void EndRange(int[] rangeCrc);
    }
}

namespace DataIO.Viper.DriverBase.Driver
{
    /// <summary>
    /// A memory region of the device with its operations.
    /// </summary>
    public class MemoryRegionV4 : IMemoryRegion
    {
        public MemoryRegionV4(string name, long numSlices, long sliceSize, long startAddress, byte blankState, long minSubRangeSize, bool singleImagePerRegion, long memoryMapOffset, IDictionary<string, string> regionFeature)
        {
            Name = name;
        }

        public string Name { get; }

        public List<IOperation> Operations { get; } = new List<IOperation>();
    }
}

namespace DataIO.Viper.Fpga
{
    /// <summary>
    /// A pin of the programmer's interposer.
    /// </summary>
    public interface IPinResource
    {
        string PinName { get; }
    }
}
