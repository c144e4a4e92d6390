/*
 * Writes a four-byte decrement counter value to the device and checks it by reading it back. Run
 * copies DecrementCounter into the front of the shared 32-byte TempBuffer32Bytes and leaves the
 * rest zeroed. That one buffer is then both the write payload and the expected read-back image, so
 * the write block must run before the compare block. KEYPAIR_GEN_SIGNATURE jobs write and then
 * verify, VERIFY_SIGNATURE jobs only verify, and other job types just log and fill the buffer.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoDrarivelDs2xxx
{
    public class DrarivelDs2DecrementCounter : IRun, IOperation
    {
        private Ds2000Parameters _parms;
        private IAlgoI2CApi _api;
        /// <summary>
        /// Shared device data object; Run overwrites its TempBuffer32Bytes on every call, whatever
        /// the job type.
        /// </summary>
        private DrarivelDs2Data _i2CDs2Data;
        protected readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public DrarivelDs2DecrementCounter(IAlgoI2CApi api, Ds2000Parameters parameters, DrarivelDs2Data i2CDs2Data)
        {
            _i2CDs2Data = i2CDs2Data;
            _parms = parameters;
            _api = api;
            Enabled = true;
        }

        public bool Optional
        {
            get { return true; }
        }

        [Configurable("Enable Decrement Counter handling", ConfigurationAccess.Engineering,
            Description = "To enable or disable the operation on the Decrement Counter")]
        public bool Enabled { get; set; }

        public string Name
        {
            get { return "Maxim Decrement Counter handling"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public void Run()
        {
            Logger.Info(" **** Dut {0}: Set Decrement Counter - job type: {1}", _parms.DutId, _parms.JobProcess);

            // Clearing comes first because the full 32 bytes are compared later. For example,
            // counter bytes 01 02 03 04 give 01 02 03 04 followed by 28 zero bytes.
            Array.Clear(_i2CDs2Data.TempBuffer32Bytes,0,32);
            Array.Copy(_i2CDs2Data.DecrementCounter, 0, _i2CDs2Data.TempBuffer32Bytes, 0, 4);

            if (_parms.JobProcess == JobProcess.KEYPAIR_GEN_SIGNATURE)
            {
                _i2CDs2Data.WriteBufferToLogFile(
                    string.Format(" **** Dut {0}: Set Decrement Counter to new value ", _parms.DutId),
                    _i2CDs2Data.DecrementCounter);

                // Writes the whole 32-byte image to index 27. Any returned status other than 0xAA
                // aborts with a hardware error before the read-back is attempted.
                var status = _i2CDs2Data.WriteData(_i2CDs2Data.TempBuffer32Bytes, 27, _parms.DelaytWm, false);
                if (status != 0xAA)
                {
                    throw new ViperException(ErrorCodes.HardwareError,
                        string.Format(
                            " Unable to set decrement counter, counter is already set - status = 0x{0:X2} ",
                            status));
                }
            }

            if (_parms.JobProcess == JobProcess.KEYPAIR_GEN_SIGNATURE || _parms.JobProcess == JobProcess.VERIFY_SIGNATURE)
            {
                byte[] deviceDecrementBuffer;
                // Reads back from the same index 27 using the read delay. SequenceEqual checks
                // length as well as content, so a reply shorter or longer than 32 bytes also
                // fails.
                _i2CDs2Data.ReadData(out deviceDecrementBuffer, 27, _parms.DelaytRm);
                if (!deviceDecrementBuffer.SequenceEqual(_i2CDs2Data.TempBuffer32Bytes))
                {
                    _i2CDs2Data.WriteBufferToLogFile(String.Format(" **** Dut {0}: Device Data: ", _parms.DutId),
                        deviceDecrementBuffer);
                    _i2CDs2Data.WriteBufferToLogFile(String.Format(" **** Dut {0}: Exp.   Data: ", _parms.DutId),
                        _i2CDs2Data.TempBuffer32Bytes);

                    throw new ViperException(ErrorCodes.DataCompareFailed,
                        String.Format(" Decrement Counter value does not match the expected value."));
                }
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Validate and Test return false without touching the errors collection. Put, Get,
            // PutData and GetData below return only null or empty arrays.
            return false;
        }

        public bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Put(string cmd)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public byte[] PutData(byte[] data)
        {
            return new byte[0];
        }

        public byte[] GetData(byte[] data)
        {
            return new byte[0];
        }
        public bool RunSerial
        {
            get { return true; }
        }
    }
}
