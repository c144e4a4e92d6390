namespace AlgoDrarivelDs2xxx.DS2476
{
    using System;
    using System.Collections.ObjectModel;
    using System.Runtime.InteropServices;

    using AlgoFoundation;
    using AlgoI2C;
    using AlgoI2CPhy;


    using ViperExceptions;

    using DataIO.Viper;
    using DataIO.Viper.DriverInterface;
    using DataIO.Viper.DriverInterface.Device;
    using DataIO.Viper.DriverInterface.Driver;
    using DataIO.Logger;
    using AlgoDrarivelDs2xxx;

    /// <summary>
    /// This class defines the programming of entering DRARIVEL-DS2476 mode for the I2C driver
    /// </summary>
    public class DrarivelDs2476EnterProgMode : IRun, IOperation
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
        /// Shared data object. The RomId, ManufacturerId and ProtectionData set here are read later
        /// by DrarivelDs2GenKeyGetSig.
        /// </summary>
        DrarivelDs2Data _i2CDs2Data;

        /// <summary>
        /// The logger
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Initializes a new instance of the <see cref="DrarivelDs2476EnterProgMode"/> class.
        /// </summary>
        /// <param name="api">the i2c api</param>
        /// <param name="parameters">the parameters</param>
        public DrarivelDs2476EnterProgMode(IAlgoI2CApi api, Ds2000Parameters parameters, DrarivelDs2Data i2CDs2Data)
        {
            _i2CDs2Data = i2CDs2Data;
            _parms = parameters;
            _api = api;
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
        /// This operation is not reported as modifying the device.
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
        /// This function writes 0xAA into page 28, then reads the ROM ID, manufacturer ID and page protection status.
        /// </summary>
        public void Run()
        {
            // TempBuffer32Bytes is shared with other operations and can still hold certificate
            // bytes. Clearing it first means page 28 receives 0xAA followed by 31 zero bytes and
            // nothing left over.
            Array.Clear(_i2CDs2Data.TempBuffer32Bytes, 0, 32);
            _i2CDs2Data.TempBuffer32Bytes[0] = 0xAA;
            // The write comes before the read below, so the IDs are taken from page 28 as it
            // stands after this write.
            _i2CDs2Data.WriteData(_i2CDs2Data.TempBuffer32Bytes, 28, _parms.DelaytRm, true);

            #region Read page 28
            byte[] ReadData;
            // Same layout as in DrarivelDs2CollectDeviceInfo: manufacturer ID in bytes 22 and 23,
            // ROM ID in bytes 24 to 31. The read must return at least 32 bytes.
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
                // Read after the page 28 write, so the cache reflects the device at the end of
                // this step. DrarivelDs2GenKeyGetSig checks its certificate pages against this
                // cache, not against the device.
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
}
