// Stand-in for the device in the programmer's socket: a plain simulated DS28C36 / DS2476 secure
// authenticator (32 pages of 32 bytes, a protection byte per page, the command set the algorithm
// sends) behind a simulated I2C port. Not the chip: no real secrets, no timing, delays are not slept.
using System;
using System.Linq;
using System.Security.Cryptography;
using AlgoI2CPhy;
using DataIO.Viper.DriverInterface.Device;

namespace DataIO.Viper.DriverInterface.Device
{
    /// <summary>
    /// A simulated DS28C36 / DS2476 chip.
    /// </summary>
    public class SimulatedDs2Chip
    {
        private const byte Success = 0xAA;
        private const byte Refused = 0x55;
        private const int DecrementCounterPage = 27;
        private const int IdentityPage = 28;

        private byte[] _buffer = new byte[0];
        private bool _counterSet;

        /// <summary>
        /// A blank chip at its I2C address; page 28 carries the manufacturer ID (bytes 22-23) and the ROM ID (24-31).
        /// </summary>
        public SimulatedDs2Chip(byte address, byte[] romId, byte[] manufacturerId)
        {
            Address = address;
            for (int page = 0; page < Pages.Length; page++)
            {
                Pages[page] = Enumerable.Repeat((byte)0xFF, 32).ToArray();
            }
            Array.Copy(manufacturerId, 0, Pages[IdentityPage], 22, 2);
            Array.Copy(romId, 0, Pages[IdentityPage], 24, 8);
        }

        public byte Address { get; }

        public byte[][] Pages { get; } = new byte[32][];

        public byte[] Protection { get; } = new byte[32];

        /// <summary>
        /// Runs one command (command byte, length byte, parameters) and gives its response [length, result, data...].
        /// </summary>
        public virtual byte[] Execute(byte[] command)
        {
            byte parameter = command.Length > 2 ? command[2] : (byte)0;
            switch (command[0])
            {
                case 0x96: // write memory
                    if ((Protection[parameter] & 0x02) != 0 || (parameter == DecrementCounterPage && _counterSet))
                    {
                        return Result(Refused);
                    }
                    _counterSet |= parameter == DecrementCounterPage;
                    Array.Copy(command, 3, Pages[parameter], 0, parameter == IdentityPage ? 22 : 32);
                    return Result(Success);
                case 0x69: // read memory
                    if ((Protection[parameter] & 0x01) != 0)
                    {
                        return Result(Refused);
                    }
                    return new byte[] { 0x21, Success }.Concat(Pages[parameter]).ToArray();
                case 0xAA: // read page protection
                    return Result(Protection[parameter]);
                case 0xC3: // set page protection
                    Protection[parameter] |= command[3];
                    return Result(Success);
                case 0xCB: // generate ECC key pair A, B or C
                    return GenerateKeyPair(parameter & 3);
                case 0xD2: // read RNG
                    return new[] { parameter }.Concat(RandomNumberGenerator.GetBytes(parameter)).ToArray();
                case 0x87: // write buffer
                    _buffer = command.Skip(2).Take(command[1]).ToArray();
                    return new byte[0];
                case 0x3C: // compute and lock secret A, or B
                    Pages[(parameter & 0x50) != 0 ? 26 : 25] = SHA256.HashData(_buffer.Concat(Pages[parameter & 0x1F]).ToArray());
                    return Result(Success);
                default:
                    throw new NotSupportedException(string.Format("The simulated chip has no command 0x{0:X2}", command[0]));
            }
        }

        private byte[] GenerateKeyPair(int key)
        {
            int[] keyPages = { 16 + 2 * key, 17 + 2 * key, 22 + key };
            if (keyPages.Any(page => (Protection[page] & 0x02) != 0))
            {
                return Result(Refused);
            }
            using (ECDsa ecc = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                ECParameters keyPair = ecc.ExportParameters(true);
                Pages[keyPages[0]] = keyPair.Q.X;
                Pages[keyPages[1]] = keyPair.Q.Y;
                Pages[keyPages[2]] = keyPair.D;
            }
            return Result(Success);
        }

        private static byte[] Result(byte result)
        {
            return new byte[] { 1, result };
        }
    }
}

namespace AlgoI2CBasic
{
    /// <summary>
    /// The programmer's I2C port with a simulated chip in the socket (or none: an empty socket).
    /// </summary>
    public class SimulatedI2CPort : IAlgoI2CApi
    {
        private byte[] _response = new byte[0];

        public SimulatedI2CPort(SimulatedDs2Chip chip)
        {
            Chip = chip;
        }

        public SimulatedDs2Chip Chip { get; }

        public float VccVoltage { get; private set; }

        public float VioVoltage { get; private set; }

        public I2CClock ClockSpeed { get; set; }

        public int AddressCount { get; set; }

        public byte DeviceSelectAddress { get; set; }

        public int AddressIncrementSize { get; set; }

        public uint DeviceErrorRegister
        {
            get { return 0; }
        }

        private bool ChipAnswers
        {
            get { return Chip != null && Chip.Address == DeviceSelectAddress; }
        }

        public I2CApiResponseFifo WriteFifoData(int dutIndex, byte[] data, uint length, uint delay, uint mode = 0)
        {
            if (ChipAnswers)
            {
                _response = Chip.Execute(data.Take((int)length).ToArray());
            }
            return new I2CApiResponseFifo { Fail = !ChipAnswers, ResponseData = new byte[0], ResponseString = ChipAnswers ? "ACK" : "NACK" };
        }

        public I2CApiResponseFifo ReadFifoData(int dutIndex, uint length, uint mode = 0, uint delay = 0)
        {
            byte[] data = Enumerable.Repeat((byte)0xFF, (int)length).ToArray();
            if (ChipAnswers)
            {
                Array.Copy(_response, data, Math.Min(_response.Length, data.Length));
                _response = new byte[0];
            }
            return new I2CApiResponseFifo { Fail = !ChipAnswers, ResponseData = data, ResponseString = ChipAnswers ? "ACK" : "NACK" };
        }

        public void SetReset(bool reset)
        {
        }

        public void VccPowerUp(float voltage)
        {
            VccVoltage = voltage;
        }

        public void VioPowerUp(float voltage)
        {
            VioVoltage = voltage;
        }

        public void VccPowerDown()
        {
            VccVoltage = 0;
        }

        public void VioPowerDown()
        {
            VioVoltage = 0;
        }

        public void ResetCommandInterface()
        {
            _response = new byte[0];
        }
    }
}
