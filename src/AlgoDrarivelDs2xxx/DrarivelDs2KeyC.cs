/*
 * Sets up the Key C pages during KEYPAIR_GEN_SIGNATURE jobs and locks them; for other job types
 * Run only logs. If bit 0x02 of ProtectionData[20] is set, Run aborts. Otherwise it branches on
 * KeyUsageC: 0x01 has the chip generate a key pair and copies the public key from pages 20 and 21
 * into PublicKeyC, 0x02 writes the 64-byte KeyC into pages 20 and 21, and any other value fills
 * pages 20, 21 and 24 with chip random bytes. Protection then goes on page 20, and the inject case
 * forces it even when SetProtection is off.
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
    public class DrarivelDs2KeyC : IRun, IOperation
    {
        private Ds2000Parameters _parms;
        private IAlgoI2CApi _api;
        private DrarivelDs2Data _i2CDs2Data;

        protected readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();


        public DrarivelDs2KeyC(IAlgoI2CApi api, Ds2000Parameters parameters, DrarivelDs2Data i2CDs2Data)
        {
            _i2CDs2Data = i2CDs2Data;
            _parms = parameters;
            _api = api;
            Enabled = true;
            // Both switches default to true; locking can still happen with SetProtection false, as
            // described for the protection block in Run.
            SetProtection = true;
        }

        public bool Optional
        {
            get { return true; }
        }

        [Configurable("Enable Key C handling", ConfigurationAccess.Engineering,
            Description = "To enable or disable the operation for Key C")]
        public bool Enabled { get; set; }

        public string Name
        {
            get { return "Maxim Key C handling"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Turning this off does not prevent locking when KeyUsageC is 0x02.
        /// </summary>
        [Configurable("Enable Key C Write Protection / Authentication", ConfigurationAccess.TOP,
            Description = "To enable or disable the protection of Key C, except if Auth Public Key is injected.")]
        public bool SetProtection { get; set; }

        public void Run()
        {
            Logger.Info(" **** Dut {0}: Key C handling - job type: {1}", _parms.DutId, _parms.JobProcess);

            if (_parms.JobProcess == JobProcess.KEYPAIR_GEN_SIGNATURE)
            {
                Logger.Info(" Dut {0}: Setting up Key C ", _parms.DutId);

                // Checks the cached protection byte for page 20. A set 0x02 bit means the pages
                // are treated as already locked, and nothing is written.
                if ((_i2CDs2Data.ProtectionData[20] & 0x02) == 0x02)
                {
                    Logger.Info(" Dut {0}: Key C - Protection Status: 0x{1:X2}", _parms.DutId,
                        _i2CDs2Data.ProtectionData[20]);
                    throw new ViperException(ErrorCodes.HardwareError,
                        string.Format("Failed to access Key C: Pages are already locked - Value:0x{0:X2} ",
                            _i2CDs2Data.ProtectionData[20]));
                }

                byte status;

                switch (_i2CDs2Data.KeyUsageC)
                {
                    case 0x01: // Generate
                        Logger.Info(" Dut {0}: Key C selection: Generate ", _parms.DutId);

                        // Passes selector 0x02 here, where the Key B step passes 0x01. A returned
                        // status other than 0xAA aborts before the public key is read.
                        _i2CDs2Data.CreateKeyPair(out status, 0x02, _parms.DelaytGkp);

                        if (status != 0xAA)
                        {
                            throw new ViperException(ErrorCodes.HardwareError,
                                string.Format("Failed to generate new Key Pair C - Status:0x{0:X2} ", status));
                        }

                        byte[] readBuffer;
                        // PublicKeyC is filled from page 20 into bytes 0 to 31 and from page 21
                        // into bytes 32 to 63. Both reads must return at least 32 bytes, and
                        // PublicKeyC must hold 64.
                        _i2CDs2Data.ReadData(out readBuffer, 20, _parms.DelaytRm);
                        Array.Copy(readBuffer, 0, _i2CDs2Data.PublicKeyC, 0, 32);
                        _i2CDs2Data.ReadData(out readBuffer, 21, _parms.DelaytRm);
                        Array.Copy(readBuffer, 0, _i2CDs2Data.PublicKeyC, 32, 32);

                        Logger.Info(" Dut {0}: Key C Status: Generate 0x{1:X2}", _parms.DutId, status);
                        break;

                    case 0x02: // Inject (Auth public key)
                        Logger.Info(" Dut {0}: Key C selection: Inject - Auth Public Key ", _parms.DutId);
                        // One 32-byte buffer serves both halves: KeyC bytes 0 to 31 go to page 20,
                        // then bytes 32 to 63 overwrite the buffer and go to page 21. KeyC must
                        // therefore be at least 64 bytes, and both write statuses are only logged.
                        var buffer = new byte[32];

                        Array.Copy(_i2CDs2Data.KeyC, 0, buffer, 0, 32);
                        status = _i2CDs2Data.WriteData(buffer, 20, _parms.DelaytWm);
                        Logger.Info(" Dut {0}: Key C Status: Inject - Part1 - 0x{1:X2}", _parms.DutId, status);

                        Array.Copy(_i2CDs2Data.KeyC, 32, buffer, 0, 32);
                        status = _i2CDs2Data.WriteData(buffer, 21, _parms.DelaytWm);
                        Logger.Info(" Dut {0}: Key C Status: Inject - Part2 - 0x{1:X2}", _parms.DutId, status);

                        break;

                    // Handles 0x00 and every unrecognised value alike, without raising an error. A
                    // fresh random block is fetched for each of the three pages, and statuses are
                    // only logged.
                    default: // unusuable inject Rand
                        Logger.Info(" Dut {0}: Key C selection: Unusable - Fill with RND", _parms.DutId);
                        byte[] buffer2;

                        _i2CDs2Data.GetRngFromChip(out buffer2, _parms.DelaytCmp);
                        status = _i2CDs2Data.WriteData(buffer2, 20, _parms.DelaytWm);
                        Logger.Info(" Dut {0}: Key C Status: Fill Page 20 with RND - 0x{1:X2}", _parms.DutId, status);

                        _i2CDs2Data.GetRngFromChip(out buffer2, _parms.DelaytCmp);
                        status = _i2CDs2Data.WriteData(buffer2, 21, _parms.DelaytWm);
                        Logger.Info(" Dut {0}: Key C Status: Fill Page 21 with RND - 0x{1:X2}", _parms.DutId, status);

                        _i2CDs2Data.GetRngFromChip(out buffer2, _parms.DelaytCmp);
                        status = _i2CDs2Data.WriteData(buffer2, 24, _parms.DelaytWm);
                        Logger.Info(" Dut {0}: Key C Status: Fill page 24 with RND - 0x{1:X2}", _parms.DutId, status);
                        break;
                }

                // KeyUsageC is not changed in this method, so the condition and the inner check
                // agree. Usage 0x01 with SetProtection false skips locking, usage 0x02 locks with
                // 0x23 regardless of SetProtection, and any other usage with SetProtection true
                // locks with 0x02.
                if (SetProtection || (_i2CDs2Data.KeyUsageC == 0x02))
                {
                    byte protectionValue = 0x02;

                    if (_i2CDs2Data.KeyUsageC == 0x02)
                    {
                        protectionValue = 0x23; //Write protection & Authentication;
                    }

                    Logger.Info(" Dut {0}: Locking Key C !!! - Value: 0x{1:X2} ", _parms.DutId, protectionValue);

                    // The chosen value is applied through page 20 only. A status other than 0xAA
                    // raises a hardware error.
                    status = _i2CDs2Data.SetPageProtection(20, protectionValue, _parms.DelaytWm);

                    if (status != 0xAA)
                    {
                        throw new ViperException(ErrorCodes.HardwareError,
                            string.Format("Failed to set protection register on Key C - Status:0x{0:X2} ", status));
                    }
                }
            }
        }

        /// <summary>
        /// Validate and Test return false without reporting errors, and the remaining command and
        /// data members return null or empty arrays.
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
