/*
 * Prepares the HMAC B secret on page 26 during KEYPAIR_GEN_SIGNATURE jobs and optionally
 * write-protects it; for any other job type Run returns without action. A set 0x02 bit in
 * ProtectionData[26] aborts before any write. HmacUsageB then selects the action: 0x00 writes chip
 * random bytes to the page, 0x01 writes SecretB, loads SecretPartialB and asks the chip to
 * generate the secret, and 0x02 writes SecretB as given. The write-protect step comes after the
 * page has been written.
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
    public class DrarivelDs2HmacHandlingB : IRun, IOperation
    {
        private Ds2000Parameters _parms;
        private IAlgoI2CApi _api;
        private DrarivelDs2Data _i2CDs2Data;

        protected readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public DrarivelDs2HmacHandlingB(IAlgoI2CApi api, Ds2000Parameters parameters, DrarivelDs2Data i2CDs2Data)
        {
            _i2CDs2Data = i2CDs2Data;
            _parms = parameters;
            _api = api;
            Enabled = true;
            // Enabled and SetProtection both default to true, so without configuration changes Run
            // both writes and locks page 26.
            SetProtection = true;
        }

        public bool Optional
        {
            get { return true; }
        }

        [Configurable("Enable HMAC B handling", ConfigurationAccess.Engineering,
			Description = "To enable or disable the operation for HMAC B")]
		public bool Enabled { get; set; }

        public string Name
        {
            get { return "Maxim HMAC B handling"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Protection is configurable at the TOP access level, separately from Enabled at
        /// Engineering.
        /// </summary>
        [Configurable("Enable HMAC B Write Protection", ConfigurationAccess.TOP,
			Description = "To enable or disable the protection of HMAC B")]
		public bool SetProtection { get; set; }
        public void Run()
        {
            if (_parms.JobProcess == JobProcess.KEYPAIR_GEN_SIGNATURE)
            {
                var tempBuffer = new byte[32];

                Logger.Info(" Dut {0}: Setting up HMAC B ", _parms.DutId);

                // Reads the cached protection byte for page 26. Bit 0x02 is the same bit that
                // SetPageProtection sets at the end, so a page locked this way is refused.
                if ((_i2CDs2Data.ProtectionData[26] & 0x02) == 0x02)
                {
                    Logger.Info(" Dut {0}: HMAC B - Protection Status: 0x{1:X2}", _parms.DutId,
                        _i2CDs2Data.ProtectionData[26]);
                    throw new ViperException(ErrorCodes.HardwareError,
                        string.Format("Failed to access HMAC B: Page is already locked - Value:0x{0:X2} ",
                            _i2CDs2Data.ProtectionData[26]));
                }

                byte status;

                switch (_i2CDs2Data.HmacUsageB)
                {
                    case 0x00: // Unusable => Fill with RND
                        Logger.Info(" Dut {0}: HMAC B selection: Unusable - Fill with RND", _parms.DutId);
                        // The out parameter replaces the preallocated tempBuffer with the chip's
                        // random bytes. The write status is logged but never compared.
                        _i2CDs2Data.GetRngFromChip(out tempBuffer, _parms.DelaytCmp);
                        status = _i2CDs2Data.WriteData(tempBuffer, 26, _parms.DelaytWm);
                        Logger.Info(" Dut {0}: HMAC B - Fill with RND - Status: 0x{1:X2}", _parms.DutId, status);
                        break;
                    case 0x01: // Generate
                        Logger.Info(" Dut {0}: HMAC B selection: Generate ", _parms.DutId);
                        // SecretB must be written to page 26 and SecretPartialB loaded before
                        // GenerateSecret, which receives 1 and SecretMemoryPageB; the write status
                        // on this line is discarded.
                        _i2CDs2Data.WriteData(_i2CDs2Data.SecretB, 26, _parms.DelaytWm);
                        _i2CDs2Data.WriteBuffer(_i2CDs2Data.SecretPartialB);

                        // Waits two write delays plus one compute delay, e.g. DelaytWm 80 and
                        // DelaytCmp 40 give 200. Only a status of 0xAA lets the branch finish.
                        status = _i2CDs2Data.GenerateSecret(out tempBuffer, 1, _i2CDs2Data.SecretMemoryPageB,
                            (2*_parms.DelaytWm + _parms.DelaytCmp));
                        Logger.Info(" Dut {0}: HMAC B - Generate - Status: 0x{1:X2}", _parms.DutId, status);
                        if (status != 0xAA)
                        {
                            throw new ViperException(ErrorCodes.HardwareError,
                                string.Format("Failed to generate HMAC B - Status:0x{0:X2} ", status));
                        }
                        break;
                    case 0x02: // Inject
                        Logger.Info(" Dut {0}: HMAC B selection: Inject ", _parms.DutId);
                        // Uses the first 32 bytes of SecretB, which therefore must be at least
                        // that long. The status of the direct write is only logged.
                        Array.Copy(_i2CDs2Data.SecretB, 0, tempBuffer, 0, 32);
                        status = _i2CDs2Data.WriteData(tempBuffer, 26, _parms.DelaytWm);
                        Logger.Info(" Dut {0}: HMAC B Inject - Status: 0x{1:X2} ", _parms.DutId, status);
                        break;
                    default:
                        // Unknown usage values stop the job with a hardware error, and the
                        // protection step below is not reached.
                        throw new ViperException(ErrorCodes.HardwareError,
                            string.Format("Undefined HMAC B Usage - Value:0x{0:X2} ", _i2CDs2Data.HmacUsageB));
                }

                if (SetProtection)
                {
                    Logger.Info(" Dut {0}: Setting write protect to HMAC B !!! ", _parms.DutId);
                    // Locks page 26 with value 0x02; any status other than 0xAA raises a hardware
                    // error.
                    status = _i2CDs2Data.SetPageProtection(26, 0x02, _parms.DelaytWm);
                    if (status != 0xAA)
                    {
                        throw new ViperException(ErrorCodes.HardwareError,
                            string.Format("Unable to write protect HMAC B - Status:0x{0:X2} ", status));
                    }
                }
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            // These interface members do no work: Validate and Test return false, and the data and
            // command members return null or empty arrays.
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
