// Stand-in for the device programmer's framework: the algorithm foundation, the I2C physical layer
// types and the framework's exception. Not the framework itself: only what the algorithm uses.
using System;

namespace AlgoFoundation
{
    public enum ManufacturerList
    {
        Maxim,
    }

    /// <summary>
    /// Version information of an algorithm.
    /// </summary>
    public class AlgoVersioning
    {
    }
}

namespace AlgoI2CPhy
{
    public enum I2CVoltage
    {
        LowVoltage,
        HighVoltage,
        Lv3_3,
        POne,
    }

    public enum I2CClock
    {
        SpeedSlow,
        StandardMode,
        Fast,
    }

    /// <summary>
    /// Outcome of one transfer on the I2C port.
    /// </summary>
    public class I2CApiResponseFifo
    {
        public bool Fail { get; set; }

        public byte[] ResponseData { get; set; }

        public string ResponseString { get; set; }
    }

    /// <summary>
    /// The programmer's I2C port to the device in the socket.
    /// </summary>
    public interface IAlgoI2CApi
    {
        I2CApiResponseFifo WriteFifoData(int dutIndex, byte[] data, uint length, uint delay, uint mode = 0);

        I2CApiResponseFifo ReadFifoData(int dutIndex, uint length, uint mode = 0, uint delay = 0);

        void SetReset(bool reset);

        void VccPowerUp(float voltage);

        void VioPowerUp(float voltage);

        void VccPowerDown();

        void VioPowerDown();

        void ResetCommandInterface();

        I2CClock ClockSpeed { get; set; }

        int AddressCount { get; set; }

        byte DeviceSelectAddress { get; set; }

        int AddressIncrementSize { set; }

        uint DeviceErrorRegister { get; }
    }
}

namespace ViperExceptions
{
    public enum ErrorCodes
    {
        AlarmOccurred,
        CommentWriterFailure,
        DataCompareFailed,
        DriverError,
        HardwareError,
        I2CBusTimeout,
        InvalidScript,
        InvalidState,
        KeyGenerationFailure,
        ProtectionDataGeneratorFailure,
        RngError,
        SiliconError,
        TestNumberFailed,
    }

    /// <summary>
    /// Error that ends an operation, with the code that the host reports.
    /// </summary>
    public class ViperException : Exception
    {
        public ViperException(ErrorCodes errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public ErrorCodes ErrorCode { get; }
    }
}
