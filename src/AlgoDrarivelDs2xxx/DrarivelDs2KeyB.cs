/*
 * Sets up the Key B pages during KEYPAIR_GEN_SIGNATURE jobs and optionally locks them; for other
 * job types Run only logs. If bit 0x02 of ProtectionData[18] is already set it aborts. Otherwise
 * it either has the chip create a key pair (KeyUsageB 0x01) and copies the public key from pages
 * 18 and 19 into PublicKeyB, or, for any other usage value, fills pages 18, 19 and 23 with random
 * bytes from the chip. With SetProtection on, it then writes protection value 0x02 through page
 * 18.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoDrarivelDs2xxx
{
    public class DrarivelDs2KeyB : IRun, IOperation
    {
        private Ds2000Parameters _parms;
        private IAlgoI2CApi _api;
        private DrarivelDs2Data _i2CDs2Data;

        protected readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public DrarivelDs2KeyB(IAlgoI2CApi api, Ds2000Parameters parameters, DrarivelDs2Data i2CDs2Data)
        {
            _i2CDs2Data = i2CDs2Data;
            _parms = parameters;
            _api = api;
            Enabled = true;
            // Both switches start true, so by default the key pages are written and then locked.
            SetProtection = true;
        }

        public bool Optional
        {
            get { return true; }
        }

        [Configurable("Enable Key B handling", ConfigurationAccess.Engineering,
            Description = "To enable or disable the operation for Key B")]
        public bool Enabled { get; set; }

        public string Name
        {
            get { return "Maxim Key B handling"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        [
            Configurable("Enable Key B Write Protection", ConfigurationAccess.TOP,
                Description = "To enable or disable the protection of Key B")]
        public bool SetProtection { get; set; }

        public void Run()
        {
            Logger.Info(" **** Dut {0}: Key B handling - job type: {1}", _parms.DutId, _parms.JobProcess);

            if (_parms.JobProcess == JobProcess.KEYPAIR_GEN_SIGNATURE)
            {
                Logger.Info(" Dut {0}: Setting up Key B ", _parms.DutId);

                // Page 18 is used both for this locked check and for the protection call at the
                // end of Run.
                if ((_i2CDs2Data.ProtectionData[18] & 0x02) == 0x02)
                {
                    Logger.Info(" Dut {0}: Key B - Protection Status: 0x{1:X2}", _parms.DutId,
                        _i2CDs2Data.ProtectionData[18]);
                    throw new ViperException(ErrorCodes.HardwareError,
                        string.Format("Failed to access Key B: Pages are already locked - Value:0x{0:X2} ",
                            _i2CDs2Data.ProtectionData[18]));
                }

                byte status;

                switch (_i2CDs2Data.KeyUsageB)
                {
                    case 0x01: // Generate
                        Logger.Info(" Dut {0}: Key B selection: Generate ", _parms.DutId);

                        // Passes selector 0x01 and the key-generation delay. The status comes back
                        // through the out parameter, and anything other than 0xAA aborts before
                        // any read.
                        _i2CDs2Data.CreateKeyPair(out status, 0x01, _parms.DelaytGkp);

                        if (status != 0xAA)
                        {
                            throw new ViperException(ErrorCodes.HardwareError,
                                string.Format("Failed to generate new Key Pair B - Status:0x{0:X2} ", status));
                        }

                        byte[] readBuffer;
                        // Assembles the public key from two reads: page 18 fills PublicKeyB bytes
                        // 0 to 31 and page 19 fills bytes 32 to 63. PublicKeyB must therefore hold
                        // at least 64 bytes, and each read must return at least 32.
                        _i2CDs2Data.ReadData(out readBuffer, 18, _parms.DelaytRm);
                        Array.Copy(readBuffer, 0, _i2CDs2Data.PublicKeyB, 0, 32);
                        _i2CDs2Data.ReadData(out readBuffer, 19, _parms.DelaytRm);
                        Array.Copy(readBuffer, 0, _i2CDs2Data.PublicKeyB, 32, 32);

                        Logger.Info(" Dut {0}: Key B Status: Generate - 0x{1:X2}", _parms.DutId, status);
                        break;
                    // There is no error for unexpected values: every KeyUsageB other than 0x01,
                    // including 0x00 and 0x02, takes this branch.
                    default: // unusuable inject RNG
                        Logger.Info(" Dut {0}: Key B selection: Unusable - Fill with RND", _parms.DutId);
                        byte[] buffer;

                        // Each page gets its own GetRngFromChip call, so the three pages receive
                        // separate random blocks. The write statuses are logged but not checked.
                        _i2CDs2Data.GetRngFromChip(out buffer, _parms.DelaytCmp);
                        status = _i2CDs2Data.WriteData(buffer, 18, _parms.DelaytWm);
                        Logger.Info(" Dut {0}: Key B Status: Fill Page 18 with RND - 0x{1:X2}", _parms.DutId, status);

                        _i2CDs2Data.GetRngFromChip(out buffer, _parms.DelaytCmp);
                        status = _i2CDs2Data.WriteData(buffer, 19, _parms.DelaytWm);
                        Logger.Info(" Dut {0}: Key B Status: Fill Page 19 with RND - 0x{1:X2}", _parms.DutId, status);

                        _i2CDs2Data.GetRngFromChip(out buffer, _parms.DelaytCmp);
                        status = _i2CDs2Data.WriteData(buffer, 23, _parms.DelaytWm);
                        Logger.Info(" Dut {0}: Key B Status: Fill page 23 with RND - 0x{1:X2}", _parms.DutId, status);
                        break;
                }

                if (SetProtection)
                {
                    Logger.Info(" Dut {0}: Locking Key B !!! ", _parms.DutId);
                    byte protectionValue = 0x02;
                    // Protection is requested through page 18 with value 0x02, the bit tested at
                    // the start of Run. A status other than 0xAA aborts.
                    status = _i2CDs2Data.SetPageProtection(18, protectionValue, _parms.DelaytWm);

                    if (status != 0xAA)
                    {
                        throw new ViperException(ErrorCodes.HardwareError,
                            string.Format("Failed to set protection register on Key B - Status:0x{0:X2} ", status));
                    }
                }
            }
        }

        /// <summary>
        /// Validate and Test always report false and leave errors empty, and the command and data
        /// members return null or empty arrays.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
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
