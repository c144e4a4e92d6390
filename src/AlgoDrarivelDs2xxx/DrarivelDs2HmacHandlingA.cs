/*
 * Prepares the HMAC A secret on page 25 during KEYPAIR_GEN_SIGNATURE jobs and then optionally
 * write-protects it; for any other job type Run does nothing. Run first refuses to continue if bit
 * 0x02 of ProtectionData[25] is already set. It then branches on HmacUsageA: 0x00 fills the page
 * with random bytes read from the chip, 0x01 writes SecretA, loads SecretPartialA and has the chip
 * generate the secret, and 0x02 writes SecretA directly. Protection is applied last, so the page
 * contents are in place before it is locked.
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
    public class DrarivelDs2HmacHandlingA : IRun, IOperation
    {
        private Ds2000Parameters _parms;
        private IAlgoI2CApi _api;
        private DrarivelDs2Data _i2CDs2Data;

        protected readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public DrarivelDs2HmacHandlingA(IAlgoI2CApi api, Ds2000Parameters parameters, DrarivelDs2Data i2CDs2Data)
        {
            _i2CDs2Data = i2CDs2Data;
            _parms = parameters;
            _api = api;
            Enabled = true;
            // Both switches start true, so a newly built step writes and locks the page unless
            // configuration turns either one off.
            SetProtection = true;
        }

        public bool Optional
        {
            get { return true; }
        }

        [Configurable("Enable HMAC A handling", ConfigurationAccess.Engineering,
			Description = "To enable or disable the operation for HMAC A")]
		public bool Enabled { get; set; }

        public string Name
        {
            get { return "Maxim HMAC A handling"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Exposed at the TOP access level, while Enabled uses Engineering.
        /// </summary>
        [Configurable("Enable HMAC A Write Protection", ConfigurationAccess.TOP,
			Description = "To enable or disable the protection of HMAC A")]
		public bool SetProtection { get; set; }

        public void Run()
        {
            if (_parms.JobProcess == JobProcess.KEYPAIR_GEN_SIGNATURE)
            {
                var tempBuffer = new byte[32];

                Logger.Info(" Dut {0}: Setting up HMAC A ", _parms.DutId);

                // The check uses the ProtectionData snapshot held on the shared data object. A set
                // 0x02 bit aborts before any write to the page.
                if ((_i2CDs2Data.ProtectionData[25] & 0x02) == 0x02)
                {
                    Logger.Info(" Dut {0}: HMAC A - Protection Status: 0x{1:X2}", _parms.DutId,
                        _i2CDs2Data.ProtectionData[25]);
                    throw new ViperException(ErrorCodes.HardwareError,
                        string.Format("Failed to access HMAC A: Page is already locked - Value:0x{0:X2} ",
                            _i2CDs2Data.ProtectionData[25]));
                }

                byte status;

                switch (_i2CDs2Data.HmacUsageA)
                {
                    case 0x00: // Unusable => Fill with RND
                        Logger.Info(" Dut {0}: HMAC A selection: Unusable - Fill with RND", _parms.DutId);
                        // GetRngFromChip replaces tempBuffer through its out parameter, as
                        // GenerateSecret does below, so only the inject branch uses the 32-byte
                        // array allocated above.
                        _i2CDs2Data.GetRngFromChip(out tempBuffer, _parms.DelaytCmp);
                        // In this branch the write status is only logged; no value stops the job
                        // here, unlike the generate branch.
                        status = _i2CDs2Data.WriteData(tempBuffer, 25, _parms.DelaytWm);
                        Logger.Info(" Dut {0}: HMAC A - Fill with RND - Status: 0x{1:X2}", _parms.DutId, status);
                        break;
                    case 0x01: // Generate
                        Logger.Info(" Dut {0}: HMAC A selection: Generate ", _parms.DutId);
                        // The order matters: SecretA is written to page 25 and SecretPartialA is
                        // placed in the buffer before GenerateSecret runs. GenerateSecret is
                        // passed 0 and SecretMemoryPageA, and its status is the one that gets
                        // checked.
                        _i2CDs2Data.WriteData(_i2CDs2Data.SecretA, 25, _parms.DelaytWm);
                        _i2CDs2Data.WriteBuffer(_i2CDs2Data.SecretPartialA);

                        // The delay is two write delays plus one compute delay; for example,
                        // DelaytWm 100 and DelaytCmp 50 give 250.
                        status = _i2CDs2Data.GenerateSecret(out tempBuffer, 0, _i2CDs2Data.SecretMemoryPageA,
                            (2*_parms.DelaytWm + _parms.DelaytCmp));
                        Logger.Info(" Dut {0}: HMAC A - Generate - Status: 0x{1:X2}", _parms.DutId, status);
                        if (status != 0xAA)
                        {
                            throw new ViperException(ErrorCodes.HardwareError,
                                string.Format("Failed to generate HMAC A - Status:0x{0:X2} ", status));
                        }
                        break;
                    case 0x02: // Inject
                        Logger.Info(" Dut {0}: HMAC A selection: Inject ", _parms.DutId);
                        // Copies exactly 32 bytes, so SecretA must hold at least 32 bytes.
                        // Anything beyond the first 32 is ignored, and the write status is only
                        // logged.
                        Array.Copy(_i2CDs2Data.SecretA, 0, tempBuffer, 0, 32);
                        status = _i2CDs2Data.WriteData(tempBuffer, 25, _parms.DelaytWm);
                        Logger.Info(" Dut {0}: HMAC A Inject - Status: 0x{1:X2} ", _parms.DutId, status);
                        break;
                    default:
                        // Any usage value outside 0x00 to 0x02 aborts here, before protection is
                        // attempted.
                        throw new ViperException(ErrorCodes.HardwareError,
                            string.Format("Undefined HMAC A Usage - Value:0x{0:X2} ", _i2CDs2Data.HmacUsageA));
                }

                if (SetProtection)
                {
                    Logger.Info(" Dut {0}: Setting write protect to HMAC A !!! ", _parms.DutId);
                    // Applies protection value 0x02 to page 25, the same bit tested at the start
                    // of Run. A status other than 0xAA aborts.
                    status = _i2CDs2Data.SetPageProtection(25, 0x02, _parms.DelaytWm);
                    if (status != 0xAA)
                    {
                        throw new ViperException(ErrorCodes.HardwareError,
                            string.Format("Unable to write protect HMAC A - Status:0x{0:X2} ", status));
                    }
                }
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Validate and Test report false without adding errors, and the Put/Get members below
            // are inert, returning null or empty arrays.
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
