namespace AlgoDrarivelDs2xxx
{
    using System;
    using System.Collections.ObjectModel;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Linq;

    using AlgoFoundation;

    using AlgoI2C;

    using AlgoI2CPhy;
    using ViperExceptions;

    using DataIO.Viper;
    using DataIO.Viper.DriverInterface;
    using DataIO.Viper.DriverInterface.Device;
    using DataIO.Viper.DriverInterface.Driver;
    using DataIO.Viper.DriverBase;

    using DataIO.Logger;

    /// <summary>
    /// This class defines the operation that generates key pair A, writes its certificate and verifies it.
    /// </summary>
    public class DrarivelDs2GenKeyGetSig : IRun, IOperation
    {
        /// <summary>
        /// The _parms
        /// </summary>
        private Ds2000Parameters _parms;

        /// <summary>
        /// The _api
        /// </summary>
        private IAlgoI2CApi _api;

        /// <summary>
        /// Shared with the other operations for this device. Run reads ProtectionData, RomId and
        /// ManufacturerId from this object without touching the device, so an operation that fills
        /// them, such as DrarivelDs2CollectDeviceInfo or DrarivelDs2476EnterProgMode, has to run
        /// first on the same instance.
        /// </summary>
        DrarivelDs2Data _i2CDs2Data;

        /// <summary>
        /// The logger
        /// </summary>
        protected readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Initializes a new instance of the <see cref="DrarivelDs2GenKeyGetSig"/> class.
        /// </summary>
        /// <param name="api">the i2c api</param>
        /// <param name="parameters">the parameters</param>
        public DrarivelDs2GenKeyGetSig(IAlgoI2CApi api, Ds2000Parameters parameters, DrarivelDs2Data i2CDs2Data)
        {
            _i2CDs2Data = i2CDs2Data;
            _parms = parameters;
            _api = api;

            // The Enabled setter discards its value, so this assignment has no effect and the
            // operation cannot be switched off.
            Enabled = true;
            SetProtection = true; // Default

        }

        /// <summary>
        /// This operation is not optional
        /// </summary>
        public bool Optional
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Always enabled.
        /// </summary>
        public bool Enabled
        {
            get { return true; }
            set { }
        }
        /// <inheritdoc />
        /// <summary>
        /// Gets the name of this operation
        /// </summary>
        /// <value>Returns the name.</value>
        public string Name
        {
            get
            {
                return "Maxim Key Creation and Signing";
            }
        }

        /// <summary>
        /// This operation does modify the device so we need to configure the device before and after.
        /// </summary>
        public bool ModifiesDevice
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// When false, the certificate pages stay writable and the write-protect check after
        /// verification is skipped too. When true, a VERIFY_SIGNATURE run fails on a device whose
        /// certificate pages were never protected.
        /// </summary>
        [Configurable("Enable Key A Signature Protection", ConfigurationAccess.Writable, "To enable or disable the protection of Key A Signature in Page 0 and 1")]
        public bool SetProtection { get; set; }

        /// <summary>
        /// This function generates key pair A, writes its certificate and verifies it.
        /// </summary>
        public void Run()
        {
            // Run has two phases. The key and certificate phase runs only for
            // KEYPAIR_GEN_SIGNATURE, and the verify phase runs for that job and for
            // VERIFY_SIGNATURE. Any other job process, including the SCRIPT_SEND default of
            // Ds2000Parameters, only logs this line.
            Logger.Info(" **** Dut {0}: Key Generation in A, Certificate creation and writing - job type: {1}", _parms.DutId, _parms.JobProcess);

            if (_parms.JobProcess == JobProcess.KEYPAIR_GEN_SIGNATURE)
            {
                Logger.Info(" Dut {0}: Generate and lock Key in A, create and write Certificate & write protect page {1} & {2}", _parms.DutId, _i2CDs2Data.SigPage1st, _i2CDs2Data.SigPage2nd);
                // Check if first two pages already write-protected
                if ((_i2CDs2Data.ProtectionData[_i2CDs2Data.SigPage1st] & 0x02) == 0x02) // Bit 1: Write-protect
                {
                    throw new ViperException(ErrorCodes.CommentWriterFailure, String.Format("Unable to perform task - Page {1} is already locked - Protection Status:0x{0:X2} ", _i2CDs2Data.ProtectionData[_i2CDs2Data.SigPage1st], _i2CDs2Data.SigPage1st));
                }

                if ((_i2CDs2Data.ProtectionData[_i2CDs2Data.SigPage2nd] & 0x02) == 0x02) // Bit 1: Write-protect
                {
                    throw new ViperException(ErrorCodes.CommentWriterFailure, String.Format("Unable to perform task - Page {1} is already locked - Protection Status:0x{0:X2} ", _i2CDs2Data.ProtectionData[_i2CDs2Data.SigPage2nd], _i2CDs2Data.SigPage2nd));
                }

                byte Status;
                // Status must be 0xAA or 0x55. Anything else stops the run before the public key
                // is read or the secure appliance is contacted.
                _i2CDs2Data.CreateKeyPair(out Status, 128, _parms.DelaytGkp); // CMP = Generate key pair A, lock the key, signd with the static key pair B
                if (Status != 0xAA && Status != 0x55)
                {
                    throw new ViperException(ErrorCodes.CommentWriterFailure, String.Format("Failed to generate new Key Pair A - Status:0x{0:X2} ", Status));
                }

                // Get Public Key A
                byte[] ReadData;
                // The 64-byte public key is split over pages 16 and 17: page 16 supplies bytes 0
                // to 31 and page 17 bytes 32 to 63. Each read has to return at least 32 bytes or
                // Array.Copy throws ArgumentException, and PublicKeyA must hold at least 64 bytes.
                _i2CDs2Data.ReadData(out ReadData, 16, _parms.DelaytRm);
                Array.Copy(ReadData, 0, _i2CDs2Data.PublicKeyA, 0, 32);

                _i2CDs2Data.ReadData(out ReadData, 17, _parms.DelaytRm);
                Array.Copy(ReadData, 0, _i2CDs2Data.PublicKeyA, 32, 32); // save PublicKeyA - 64 Bytes in PublicKeyA array
                // Public key A of 64 bytes ready in _i2CDs2Data.PublicKeyA

                byte[] certificate = GetSignatureFromSecureAppliance(_i2CDs2Data.RomId, _i2CDs2Data.ManufacturerId, _i2CDs2Data.PublicKeyA);
                // The two 32-byte page writes below depend on exactly 64 bytes.
                // GetSignatureFromSecureAppliance already enforces the same length.
                if (certificate.Length != 64)
                {
                    throw new ViperException(ErrorCodes.CommentWriterFailure, String.Format("Return buffer from SA has an unexpected length - Expected:170, from SA{0} ", certificate.Length));
                }
                if (_parms.IsDebug) _i2CDs2Data.WriteBufferToLogFile(String.Format(" **** Dut {0}: Certificate from SA:  ", _parms.DutId), certificate);
                // CertificateA keeps a copy on the shared data object. The verify phase below does
                // not use it and reads the certificate back from the device instead.
                Array.Copy(certificate, 0, _i2CDs2Data.CertificateA, 0, 64); // Save certificate to Certificate A

                // Order of cetificate in device: Page 0 - certificate[31:0] ...... Page 1 certificate[63:32]                
                Array.Copy(certificate, 0, _i2CDs2Data.TempBuffer32Bytes, 0, 32);
                // TempBuffer32Bytes is shared scratch space and is overwritten for each page.
                // Bytes 0 to 31 go to SigPage1st and bytes 32 to 63 to SigPage2nd. The verify
                // phase reassembles them in the same order, so swapping the pages here makes
                // verification fail.
                _i2CDs2Data.WriteData(_i2CDs2Data.TempBuffer32Bytes, _i2CDs2Data.SigPage1st, _parms.DelaytWm, true);

                Array.Copy(certificate, 32, _i2CDs2Data.TempBuffer32Bytes, 0, 32);
                _i2CDs2Data.WriteData(_i2CDs2Data.TempBuffer32Bytes, _i2CDs2Data.SigPage2nd, _parms.DelaytWm, true);

                // write protect Page 0 & 1
                if (SetProtection)
                {
                    // Protection is set only after both halves are written, since a
                    // write-protected page cannot take the certificate afterwards. ProtectionData
                    // is not updated here, so the cache still shows these pages as unprotected
                    // until the device info is collected again.
                    byte PStatus;
                    PStatus = _i2CDs2Data.SetPageProtection(_i2CDs2Data.SigPage1st, 0x02, _parms.DelaytWm); // Page 0, Bit 1 WP = 0x02
                    // Only 0xAA counts as success here, unlike key generation, which also accepts
                    // 0x55. A failure on SigPage2nd leaves SigPage1st already protected.
                    if (PStatus != 0xAA)
                    {
                        throw new ViperException(ErrorCodes.CommentWriterFailure, String.Format("Failed to set protection on page {1} - Status:0x{0:X2} ", PStatus, _i2CDs2Data.SigPage1st));
                    }

                    PStatus = _i2CDs2Data.SetPageProtection(_i2CDs2Data.SigPage2nd, 0x02, _parms.DelaytWm); // Page 1, Bit 1 WP = 0x02
                    if (PStatus != 0xAA)
                    {
                        throw new ViperException(ErrorCodes.CommentWriterFailure, String.Format("Failed to set protection on page {1} - Status:0x{0:X2} ", PStatus, _i2CDs2Data.SigPage2nd));
                    }
                }
            }

           // For KEYPAIR_GEN_SIGNATURE this runs straight after the writes above, so the freshly
           // written certificate is checked in the same run.
           if (_parms.JobProcess == JobProcess.KEYPAIR_GEN_SIGNATURE || _parms.JobProcess == JobProcess.VERIFY_SIGNATURE)
            {
                byte[] ReadData;

                // Local buffers keep verification independent of PublicKeyA and CertificateA. What
                // is sent to the appliance is what the device returns now, not what was cached
                // earlier in this run.
                byte[] PublicKeyThisDevice = new byte[64];
                byte[] SignatureThisDevice = new byte[64];
                Logger.Info(" Dut {0}: Verify Certificate", _parms.DutId);

                _i2CDs2Data.ReadData(out ReadData, 16, _parms.DelaytRm);
                Array.Copy(ReadData, 0, PublicKeyThisDevice, 0, 32);
                _i2CDs2Data.ReadData(out ReadData, 17, _parms.DelaytRm);
                Array.Copy(ReadData, 0, PublicKeyThisDevice, 32, 32); // save PublicKeyA - 64 Bytes in PublicKeyA array

                // Same page order as the write: SigPage1st gives signature bytes 0 to 31 and
                // SigPage2nd gives bytes 32 to 63.
                _i2CDs2Data.ReadData(out ReadData, _i2CDs2Data.SigPage1st, _parms.DelaytRm);
                Array.Copy(ReadData, 0, SignatureThisDevice, 0, 32);
                _i2CDs2Data.ReadData(out ReadData, _i2CDs2Data.SigPage2nd, _parms.DelaytRm);
                Array.Copy(ReadData, 0, SignatureThisDevice, 32, 32);


                // A false answer fails the device with TestNumberFailed rather than
                // CommentWriterFailure. This includes a response with no Verified key.
                if (!VerifySignatureWithSecureAppliance(_i2CDs2Data.RomId, _i2CDs2Data.ManufacturerId, PublicKeyThisDevice, SignatureThisDevice))
                {
                    throw new ViperException(ErrorCodes.TestNumberFailed, " Certificate from device was failed by the Secure Appliance.");
                }

                if (SetProtection)
                {
                    // Reads the protection byte from the device rather than from ProtectionData,
                    // because the cache was taken before SetPageProtection ran. Only bit 1 is
                    // tested and other bits are ignored.
                    if ((_i2CDs2Data.ReadPageProtection(_i2CDs2Data.SigPage1st, _parms.DelaytRm) & 0x2) != 0x2) // Verify Bit 1 WP = 0x02
                    {
                        throw new ViperException(ErrorCodes.TestNumberFailed, String.Format("Verify failed of Write Protection - Write protection is not set on Page {0}.", _i2CDs2Data.SigPage1st));
                    }

                    if ((_i2CDs2Data.ReadPageProtection(_i2CDs2Data.SigPage2nd, _parms.DelaytRm) & 0x2) != 0x2) // Verify Bit 1 WP = 0x02
                    {
                        throw new ViperException(ErrorCodes.TestNumberFailed, String.Format("Verify failed of Write Protection - Write protection is not set on Page {0}.", _i2CDs2Data.SigPage2nd));
                    }
                }
            }
        }



        /// <summary>
        /// Sends RomId, ManufacturerId and the public key to the appliance script call "program"
        /// and returns the 64-byte Signature from the response kwargs. Throws ViperException if the
        /// response is null, has no kwargs, or its Signature is missing, null or not exactly 64
        /// bytes. A Blob entry is only logged.
        /// </summary>
        byte[] GetSignatureFromSecureAppliance(byte[] romId, byte[] manufacturerId, byte[] publicKeyA)
        {
            SentriXScriptRpcFormat jcom = new SentriXScriptRpcFormat();

            // The array order is the argument order of the script call: ROM ID, manufacturer ID,
            // public key, each as a hex string.
            object[] ds2476CertificateArgs = { 
                                                jcom.ConvertByteArrayToHexString(romId),
                                                jcom.ConvertByteArrayToHexString(manufacturerId),
                                                jcom.ConvertByteArrayToHexString(publicKeyA) 
                                             };
            if (_parms.IsDebug) { Console.WriteLine("RomId: {0}", ds2476CertificateArgs[0]); }
            if (_parms.IsDebug) { Console.WriteLine("ManufacturerId: {0}", ds2476CertificateArgs[1]); }
            if (_parms.IsDebug) { Console.WriteLine("PublicKeyA: {0}", ds2476CertificateArgs[2]); }
            
            byte[] jsonByteArray = jcom.FormatScriptCallArgs("program", ds2476CertificateArgs);

            if (_parms.IsDebug) { Console.WriteLine("jsonByteArray: {0}", BitConverter.ToString(jsonByteArray)); }
            // Passes the device context kept from the previous script call. The context in this
            // response replaces it below, and the later verify call sends that new value.
            string scriptFlags = jcom.FormatScriptCallFlags(true, false, true, _i2CDs2Data.ScriptDeviceContext);
            if (_parms.IsDebug) { Console.WriteLine("scriptFlags: {0}", scriptFlags); }

            //Send request to Server and get response 
            _i2CDs2Data.ScriptProductProperties = _i2CDs2Data.Ref.InvokeProvideChipData(_parms.DutId, "guardian-script-call", scriptFlags, jsonByteArray);
            // A null response is rejected before FormatScriptResponse is called.
            if (_i2CDs2Data.ScriptProductProperties == null)
            {
                throw new ViperException(ErrorCodes.CommentWriterFailure, String.Format("Dut {0}: Failed reading Product Properties ", _parms.DutId));
            }

            Dictionary<string, object> rcvd = jcom.FormatScriptResponse(_i2CDs2Data.ScriptProductProperties);
            // Handle device context
            _i2CDs2Data.ScriptDeviceContext = jcom.GetDeviceContext();

            string kwargs = "kwargs";
            object kwargsObject;
            if (!rcvd.TryGetValue(kwargs, out kwargsObject))
            {
                // ERROR: KwArgs does not exist
                throw new ViperException(ErrorCodes.AlarmOccurred, " kwargs does not exist. Error! ");
            }
            else if (_parms.IsDebug)
            {
                Console.WriteLine(" kwargs exist. ");
            }

            Byte[] Certificate = null;
            // The cast throws InvalidCastException if kwargs holds anything other than
            // Dictionary<string, object>.
            Dictionary<string, object> kwargsMap = (Dictionary<string, object>)kwargsObject;
            // Keys other than Blob and Signature are ignored. If Signature never appears,
            // Certificate stays null and the final return throws.
            foreach (string key in kwargsMap.Keys)
            {
                if (_parms.IsDebug) Console.WriteLine(" Key = {0} ", key);
                switch (key)
                {
                    case "Blob": // Not required
                        Object blobObject;
                        if (kwargsMap.TryGetValue(key, out blobObject))
                        {
                            if (null != blobObject)
                            {
                                // Blob must be a hex string. It is decoded only for the log and
                                // does not affect the returned certificate, and a non-string value
                                // throws InvalidCastException.
                                String Blob = (String)blobObject;
                                Byte[] blobBytes = jcom.ConvertHexStringToByteArray(Blob, false);
                                _i2CDs2Data.WriteBufferToLogFile("Blob: ", blobBytes);
                            }
                          
                        }
                        continue;
                    case "Signature": // Required
                        Object sigObject;
                        if (kwargsMap.TryGetValue(key, out sigObject))
                        {
                            if (null != sigObject)
                            {
                                String Signature = (String)sigObject;
                                Byte[] rslt = jcom.ConvertHexStringToByteArray(Signature, false);
                                _i2CDs2Data.WriteBufferToLogFile("Signature: ", rslt);
                                // Exactly 64 bytes, filling two 32-byte pages on the device. Any
                                // other length throws rather than being padded or truncated.
                                if (rslt.Length == 64)
                                {
                                    Certificate = new Byte[64];
                                    Array.Copy(rslt, 0, Certificate, 0, 64);
                                }
                                else
                                {
                                    // ERROR: Signature has an unexpected size
                                    throw new ViperException(ErrorCodes.AlarmOccurred, string.Format("  Signature from SA unexpected Size - Expected 64 Bytes - Length = {0} ", rslt.Length));
                                }
                            }
                            else
                            {
                                // ERROR: Signature is null
                                throw new ViperException(ErrorCodes.AlarmOccurred, "  Signature from SA is null ! ");
                            }
                        }
                        else
                        {
                            // ERROR: Signature does not exist
                            throw new ViperException(ErrorCodes.AlarmOccurred, "  Signature from SA does not exist! ");
                        }
                        continue;
                }
            }

            return Certificate ?? throw new ViperException(ErrorCodes.AlarmOccurred, "  Signature from SA does not exist! ");
        }


        /// <summary>
        ///      Verify signature from DS2476 with the Sentrix Secure Appliance
        /// </summary>
        /// <param name="romId"></param>
        /// <param name="manufacturerId"></param>
        /// <param name="publicKeyA"></param>
        /// <param name="signature"></param>
        /// <returns>True for matching, False otherwise</returns>
        bool VerifySignatureWithSecureAppliance(byte[] romId, byte[] manufacturerId, byte[] publicKeyA, byte[] signature)
        {
            // Stays false unless the response carries a Verified entry, so a response without one
            // reads as a failed verification rather than an error.
            bool Verified = false;

            SentriXScriptRpcFormat jcom = new SentriXScriptRpcFormat();

            // Same order as the program call, with the signature appended as the fourth hex
            // string.
            object[] ds2476VerifyArgs = { 
                                                jcom.ConvertByteArrayToHexString(romId),
                                                jcom.ConvertByteArrayToHexString(manufacturerId),
                                                jcom.ConvertByteArrayToHexString(publicKeyA),
                                                jcom.ConvertByteArrayToHexString(signature),
                                        };

            if (_parms.IsDebug) { Console.WriteLine("RomId: {0}", ds2476VerifyArgs[0]); }
            if (_parms.IsDebug) { Console.WriteLine("ManufacturerId: {0}", ds2476VerifyArgs[1]); }
            if (_parms.IsDebug) { Console.WriteLine("PublicKeyA: {0}", ds2476VerifyArgs[2]); }
            if (_parms.IsDebug) { Console.WriteLine("Signature: {0}", ds2476VerifyArgs[3]); }

            byte[] jsonByteArray = jcom.FormatScriptCallArgs("verify", ds2476VerifyArgs);
            if (_parms.IsDebug) { Console.WriteLine("jsonByteArray: {0}", BitConverter.ToString(jsonByteArray)); }
            // Sends the device context stored by GetSignatureFromSecureAppliance. This method does
            // not store a new one.
            string scriptFlags = jcom.FormatScriptCallFlags(false, true, false, _i2CDs2Data.ScriptDeviceContext);
            if (_parms.IsDebug) { Console.WriteLine("scriptFlags: {0}", scriptFlags); }

            // Overwrites the properties kept from the program call.
            _i2CDs2Data.ScriptProductProperties = _i2CDs2Data.Ref.InvokeProvideChipData(_parms.DutId, "guardian-script-call", scriptFlags, jsonByteArray);
            if (_i2CDs2Data.ScriptProductProperties == null)
            {
                throw new ViperException(ErrorCodes.CommentWriterFailure, String.Format("Dut {0}: Failed reading Product Properties ", _parms.DutId));
            }

            Dictionary<string, object> rcvd = jcom.FormatScriptResponse(_i2CDs2Data.ScriptProductProperties);

            string kwargs = "kwargs";
            object kwargsObject;
            if (!rcvd.TryGetValue(kwargs, out kwargsObject))
            {
                // ERROR: KwArgs does not exist
                throw new ViperException(ErrorCodes.AlarmOccurred, " kwargs does not exist. Error! ");
            }
            else if (_parms.IsDebug)
            {
                Console.WriteLine(" kwargs exist. ");
            }

            Dictionary<string, object> kwargsMap = (Dictionary<string, object>)kwargsObject;
            foreach (string key in kwargsMap.Keys)
            {
                if (_parms.IsDebug) Console.WriteLine(" Key = {0} ", key);
                switch (key)
                {
                    case "Verified":
                        Object verifiedObject;
                        if (kwargsMap.TryGetValue(key, out verifiedObject))
                        {
                            // The value must be a boxed bool. Any other type throws
                            // InvalidCastException, and null throws NullReferenceException.
                            Verified = (Boolean)verifiedObject;
                            if (_parms.IsDebug) Console.WriteLine(" Verified: {0} ", Verified);
                        }
                        else
                        {
                            throw new ViperException(ErrorCodes.AlarmOccurred, " Verified from SA does not exist! ");
                        }
                        break;
                }
            }
            return Verified;
        }
        /// <summary>
        /// Validate test is not defined (yet).
        /// </summary>
        /// <param name="errors">The list of validation errors that describe the reason for the failure.</param>
        /// <returns>False as this function is not implemented.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Tests if this instance [can run].
        /// </summary>
        /// <param name="errors">The errors.</param>
        /// <returns>Returns true if the operation has been successful.</returns>
        public bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// The five default methods for the DriverInterface. Unused because they applied
        /// to IRemoteClient drivers mostly.
        /// </summary>
        /// <param name="cmd">The command.</param>
        /// <returns>Returns a string as defined by the command type.</returns>
        public string Put(string cmd)
        {
            return null;
        }

        /// <summary>
        /// The five default methods for the DriverInterface. Unused because they applied
        /// to IRemoteClient drivers mostly.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        /// <returns>The string as defined by the command type.</returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// The five default methods for the DriverInterface. Unused because they applied
        /// to IRemoteClient drivers mostly.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>Placeholder.</returns>
        public byte[] PutData(byte[] data)
        {
            return new Byte[0];
        }

        /// <summary>
        /// The five default methods for the DriverInterface. Unused because they applied
        /// to IRemoteClient drivers mostly.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>Placeholder</returns>
        public byte[] GetData(byte[] data)
        {
            return new Byte[0];
        }

        /// <summary>
        /// Gets a value indicating whether [run serial].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [run serial]; otherwise, <c>false</c>.
        /// </value>
        public bool RunSerial
        {
            get
            {
                return true;
            }
        }
    }

    /// <summary>
    /// This class defines the operation that collects the ROM ID, manufacturer ID and page protection status of the device.
    /// </summary>
    public class DrarivelDs2CollectDeviceInfo : IRun, IOperation
    {
        /// <summary>
        /// The _parms
        /// </summary>
        private Ds2000Parameters _parms;

        /// <summary>
        /// The _api
        /// </summary>
        private IAlgoI2CApi _api;

        /// <summary>
        /// Filled here and read later by DrarivelDs2GenKeyGetSig, so the same instance must be
        /// passed to both.
        /// </summary>
        DrarivelDs2Data _i2CDs2Data;

        /// <summary>
        /// The logger
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Initializes a new instance of the <see cref="DrarivelDs2CollectDeviceInfo"/> class.
        /// </summary>
        /// <param name="api">the i2c api</param>
        /// <param name="parameters">the parameters</param>
        public DrarivelDs2CollectDeviceInfo(IAlgoI2CApi api, Ds2000Parameters parameters, DrarivelDs2Data i2CDs2Data)
        {
            _i2CDs2Data = i2CDs2Data;
            _parms = parameters;
            _api = api;
            // No effect, because the Enabled setter discards its value.
            Enabled = true;
        }
        #region IOperation Members

        /// <summary>
        /// This operation is not optional
        /// </summary>
        public bool Optional
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Always enabled.
        /// </summary>
        public bool Enabled
        {
            get { return true; }
            set { }
        }
        /// <inheritdoc />
        /// <summary>
        /// Gets the name of this operation
        /// </summary>
        /// <value>Returns the name.</value>
        public string Name
        {
            get
            {
                return "Maxim DS2xxx Enter Programming Mode";
            }
        }

        /// <summary>
        /// This operation does not modify the device.
        /// </summary>
        public bool ModifiesDevice
        {
            get
            {
                return false;
            }
        }

        #endregion IOperation Members

        #region IRun Members

        /// <summary>
        /// This function reads the ROM ID and manufacturer ID from page 28 and caches the page protection status.
        /// </summary>
        public void Run()
        {
            #region Read page 28
            byte[] ReadData;
            // Page 28 holds the manufacturer ID in bytes 22 and 23 and the ROM ID in bytes 24 to
            // 31, so the read must return at least 32 bytes. Nothing is written to the page first,
            // unlike in DrarivelDs2476EnterProgMode.
            _i2CDs2Data.ReadData(out ReadData, 28, _parms.DelaytRm);
            if (_parms.IsDebug) _i2CDs2Data.WriteBufferToLogFile(String.Format(" **** Dut {0}: Page 28:  ", _parms.DutId), ReadData);
            Array.Copy(ReadData, 24, _i2CDs2Data.RomId, 0, 8);            
            if (_parms.IsDebug) _i2CDs2Data.WriteBufferToLogFile(String.Format(" **** Dut {0}: ROM ID:  ", _parms.DutId), _i2CDs2Data.RomId);


            Array.Copy(ReadData, 22, _i2CDs2Data.ManufacturerId, 0, 2);
            if (_parms.IsDebug) _i2CDs2Data.WriteBufferToLogFile(String.Format(" **** Dut {0}: Mfg ID:  ", _parms.DutId), _i2CDs2Data.ManufacturerId);
            #endregion Read page 28 

            // Cache all page protection status in AlgoData
            for (byte i=0; i<32; i++)
            {
                // Pages 0 to 31 are read one at a time, so ProtectionData needs at least 32
                // entries. The byte counter does not wrap because it stops at 32.
                byte PStatus = _i2CDs2Data.ReadPageProtection(i, _parms.DelaytRm);
                _i2CDs2Data.ProtectionData[i] = PStatus;
            }
            if (_parms.IsDebug) _i2CDs2Data.WriteBufferToLogFile(String.Format(" **** Dut {0}: Page Protecton Status: ", _parms.DutId), _i2CDs2Data.ProtectionData);
        }

        /// <summary>
        /// Validate test is not defined (yet).
        /// </summary>
        /// <param name="errors">The list of validation errors that describe the reason for the failure.</param>
        /// <returns>False as this function is not implemented.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Tests if this instance [can run].
        /// </summary>
        /// <param name="errors">The errors.</param>
        /// <returns>Returns true if the operation has been successful.</returns>
        public bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// The five default methods for the DriverInterface. Unused because they applied
        /// to IRemoteClient drivers mostly.
        /// </summary>
        /// <param name="cmd">The command.</param>
        /// <returns>Returns a string as defined by the command type.</returns>
        public string Put(string cmd)
        {
            return null;
        }

        /// <summary>
        /// The five default methods for the DriverInterface. Unused because they applied
        /// to IRemoteClient drivers mostly.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        /// <returns>The string as defined by the command type.</returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// The five default methods for the DriverInterface. Unused because they applied
        /// to IRemoteClient drivers mostly.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>Placeholder.</returns>
        public byte[] PutData(byte[] data)
        {
            return new Byte[0];
        }

        /// <summary>
        /// The five default methods for the DriverInterface. Unused because they applied
        /// to IRemoteClient drivers mostly.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>Placeholder</returns>
        public byte[] GetData(byte[] data)
        {
            return new Byte[0];
        }

        /// <summary>
        /// Gets a value indicating whether [run serial].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [run serial]; otherwise, <c>false</c>.
        /// </value>
        public bool RunSerial
        {
            get
            {
                return true;
            }
        }

        #endregion IRun Members
    }

    /// <summary>
    /// This class defines the power down operation for the I2C high/high driver.
    /// Warning: this class powers down both Vcc and VccIO as this is the default
    ///          configuration for I2C with FPGA control of VccIO.
    /// </summary>
    [Serializable]
    public class DrarivelDs2PowerDownOperation : IRun, IOperation
    {
        /// <summary>
        /// Stores the _api interface.
        /// </summary>
        private readonly IAlgoI2CApi _api;

        /// <summary>
        /// Stores the _parms.
        /// </summary>
        private readonly Ds2000Parameters _parms;

        /// <summary>
        /// _enabled stores a boolean indicating whether this operation is enabled.
        /// </summary>
        private bool _enabled = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="DrarivelDs2PowerDownOperation"/> class.
        /// </summary>
        /// <param name="api">Interface to I2C High/high driver</param>
        /// <param name="parameters">The i2c driver parameters</param>
        public DrarivelDs2PowerDownOperation(IAlgoI2CApi api, Ds2000Parameters parameters)
        {
            this._api = api;
            this._parms = parameters;
        }

        /// <summary>
        /// Powers down both Vcc and VccIO.
        /// </summary>
        public void Run()
        {
            // Reset is set false before either supply is removed, the same state PowerUp sets
            // before powering on. Vcc goes down before VccIO.
            this._api.SetReset(false);
            this._api.VccPowerDown();
            this._api.VioPowerDown();
        }

        /// <summary>
        /// PowerDown is not optional.
        /// </summary>
        public bool Optional
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="DrarivelDs2PowerDownOperation" /> is enabled.
        /// </summary>
        public bool Enabled
        {
            // Unlike the device operations, Enabled here keeps the value it is set to.
            get
            {
                return this._enabled;
            }

            set
            {
                this._enabled = value;
            }
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        public string Name
        {
            get
            {
                return "Power Down";
            }
        }

        /// <summary>
        /// Gets a value indicating whether true if this operation changes the device state.
        /// </summary>
        public bool ModifiesDevice
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether you can run serial with this operation.
        /// </summary>
        public bool RunSerial
        {
            get
            {
                // Reported as not serial, unlike the other operations in this file.
                return false;
            }
        }

        /// <summary>
        /// Validate test is not defined (yet).
        /// </summary>
        /// <param name="errors">The list of validation errors that describe the reason for the failure.</param>
        /// <returns>False as this function is not implemented.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Test is not defined (yet).
        /// </summary>
        /// <param name="errors">The list of validation errors that describe the reason for the failure.</param>
        /// <returns>False as this function is not implemented.</returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// The five default methods for the DriverInterface. Unused because they applied
        /// to IRemoteClient drivers mostly.
        /// </summary>
        /// <param name="dat">The data to be operated on.</param>
        /// <returns>Returns a string as defined by the data type.</returns>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Sets the data.
        /// </summary>
        /// <param name="dat">The dat.</param>
        /// <returns>Returns a string as defined by the data type.</returns>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Gets a string from the driver.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        /// <returns>Returns a string as defined by the data type.</returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Puts a string from the driver.
        /// </summary>
        /// <param name="cmd">The CMD.</param>
        /// <returns>Returns a string as defined by the data type.</returns>
        public string Put(string cmd)
        {
            return null;
        }
    }

    /// <summary>
    /// This class defines the power up operation for the I2C highest speed high/high driver.
    /// </summary>
    [Serializable]
    public class DrarivelDs2PowerUpOperation : IRun, IOperation
    {
        /// <summary>
        /// Stores the _api interface.
        /// </summary>
        private IAlgoI2CApi _api;

        /// <summary>
        /// Stores the _parms.
        /// </summary>
        private Ds2000Parameters _parms;

        /// <summary>
        /// _enabled stores a boolean indicating whether this operation is enabled.
        /// </summary>
        private bool _enabled = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="DrarivelDs2PowerUpOperation"/> class.
        /// </summary>
        /// <param name="api">Interface to I2C High/High driver</param>
        /// <param name="parameters">The Ds2000 driver parameters</param>
        public DrarivelDs2PowerUpOperation(IAlgoI2CApi api, Ds2000Parameters parameters)
        {
            this._api = api;
            this._parms = parameters;

            // Vcc is fixed at 3.3 V. VccIO follows IoVoltage: 1.8 V for LowVoltage and 3.3 V
            // otherwise. Both are public and can be changed after construction, before Run.
            VccVoltage = 3.3f;
            VioVoltage = _parms.IoVoltage == I2CVoltage.LowVoltage ? 1.8f : 3.3f;
        }


        /// <summary>
        /// Gets or sets the VCC voltage.
        /// </summary>
        /// <value>
        /// The VCC voltage.
        /// </value>
        public float VccVoltage { get; set; }

        /// <summary>
        /// Gets or sets the VIO voltage.
        /// </summary>
        /// <value>
        /// The VIO voltage.
        /// </value>
        public float VioVoltage { get; set; }

        /// <summary>
        /// PowerUp is not optional.
        /// </summary>
        public bool Optional
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="DrarivelDs2PowerUpOperation" /> is enabled.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return this._enabled;
            }

            set
            {
                this._enabled = value;
            }
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        public string Name
        {
            get
            {
                return "Power Up";
            }
        }

        /// <summary>
        /// Gets a value indicating whether true if this operation changes the device state.
        /// This operation does not modify the device.
        /// </summary>
        public bool ModifiesDevice
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether you can run serial with this operation.
        /// </summary>
        public bool RunSerial
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// This function calls initializes FPGA and also powers the Vcc onto IC
        /// </summary>
        public void Run()
        {
            // The order is: reset false, Vcc up, VccIO up, 20 ms wait, reset true, 20 ms wait,
            // then a command interface reset before any bus settings are applied.
            this._api.SetReset(false);
            this._api.VccPowerUp(VccVoltage);
            this._api.VioPowerUp(VioVoltage);
            System.Console.WriteLine("DUT{0} - Do PowerUp VCC:{1:f} - VCCio:{2:f} ", _parms.DutId, VccVoltage, VioVoltage);
            //do the FPGA configuration setup via reference to the remote client library:
            Thread.Sleep(20);
            this._api.SetReset(true);
            Thread.Sleep(20);
            this._api.ResetCommandInterface();

            this._api.ClockSpeed = _parms.ClockSpeed;
            // Force Address Bits and address size to sanity values
            this._api.AddressCount = 0;
            // The device select address comes from ChipId[0], 0xDE by default, not from
            // SlaveAddress. ChipId must hold at least one byte or this throws
            // IndexOutOfRangeException. AddressCount is forced to 0 on the api even though the
            // parameters default it to 1.
            this._api.DeviceSelectAddress = _parms.ChipId[0];
            this._api.AddressIncrementSize = 0;

            // Make sure the WRI bit is not set
            uint errorBit = this._api.DeviceErrorRegister;
            // Any nonzero value fails, not only the WRI bit.
            if (errorBit != 0)
            {
                throw new ViperException(ErrorCodes.DriverError, string.Format("Dut {0}: Error during FPGA setup - WRI is set. ErrorCode: 0x{1:X}", _parms.DutId, errorBit));
            }

            this._api.ResetCommandInterface();
        }

        /// <summary>
        /// Validate test is not defined (yet).
        /// </summary>
        /// <param name="errors">The list of validation errors that describe the reason for the failure.</param>
        /// <returns>False as this function is not implemented.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Test is not defined (yet).
        /// </summary>
        /// <param name="errors">The list of validation errors that describe the reason for the failure.</param>
        /// <returns>False as this function is not implemented.</returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// The five default methods for the DriverInterface. Unused because they applied
        /// to IRemoteClient drivers mostly.
        /// </summary>
        /// <param name="dat">The data to be operated on.</param>
        /// <returns>Returns a string as defined by the data type.</returns>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Sets the data.
        /// </summary>
        /// <param name="dat">The dat.</param>
        /// <returns>Returns a string as defined by the data type.</returns>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Gets a string from the driver.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        /// <returns>Returns a string as defined by the data type.</returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Puts a string from the driver.
        /// </summary>
        /// <param name="cmd">The CMD.</param>
        /// <returns>Returns a string as defined by the data type.</returns>
        public string Put(string cmd)
        {
            return null;
        }
    }

    /// <summary>
    /// This class provides a non-volatile memory device serializable coretests-specific 
    /// type that is derived from I2CParameters class.
    /// The I2CParameters class provides the basis from which
    /// to extend coretests-specific classes with device specific tunable parameters.
    /// </summary>
    [Serializable]
    public class Ds2000Parameters : I2CParameters
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Ds2000Parameters"/> class.
        /// </summary>
        public Ds2000Parameters()
        {
            SizeInPages = 0;
            // Matches the 32-byte page reads and writes used by the DS2 operations.
            PageSize = 32;
            PageProgDelay = 10000;
            PageReadDelay = 0;
            IoVoltage = I2CVoltage.HighVoltage;
            BusyTimeoutMs = 500;
            InitTimeoutMs = 3000;
            ClockSpeed = I2CClock.SpeedSlow;
            AddressCount = 1;
            SlaveAddress = 0xA0;
            DevAddressBitsInSlaveAddress = 0;
            MfgId = 0x00;
            ChipId = new byte[1] { 0xDE };
            NumUserPages = 0;
            DutId = 0;
            Cnt = 0;
            // With this default, DrarivelDs2GenKeyGetSig.Run neither generates nor verifies. A key
            // pair or verify job has to be set explicitly.
            JobProcess = AlgoDrarivelDs2xxx.JobProcess.SCRIPT_SEND;
            DataObjectCount = 0;
            CertificateSize = 1024;

            // Passed through as delays to device reads (DelaytRm), to writes and page protection
            // (DelaytWm) and to key pair generation (DelaytGkp). Key generation gets 100 times the
            // read delay.
            DelaytRm = 1000;
            DelaytWm = 15000;
            DelaytGkp = 100000;
            DelaytCmp = 5000;

        }

        /// <summary>
        /// Gets or sets the number of data objects.
        /// </summary>
        /// <value>
        /// The number of data objects.
        /// </value>
        public long DataObjectCount { get; set; }

        // Size of certificate in terms of bytes and must be byte-aligned.
        /// <summary>
        /// Gets or sets the size of the certificate.
        /// </summary>
        /// <value>
        /// The size of the certificate.
        /// </value>
        public int CertificateSize { get; set; }


        /// <summary>
        /// Gets or sets the delayt rm.
        /// </summary>
        /// <value>
        /// The delayt rm.
        /// </value>
        public uint DelaytRm { get; set; }

        /// <summary>
        /// Gets or sets the delayt wm.
        /// </summary>
        /// <value>
        /// The delayt wm.
        /// </value>
        public uint DelaytWm { get; set; }

        /// <summary>
        /// Gets or sets the delayt gkp.
        /// </summary>
        /// <value>
        /// The delayt gkp.
        /// </value>
        public uint DelaytGkp { get; set; }

        /// <summary>
        /// Gets or sets the delayt cmp.
        /// </summary>
        /// <value>
        /// The delayt cmp.
        /// </value>
        public uint DelaytCmp { get; set; }
    }
}
