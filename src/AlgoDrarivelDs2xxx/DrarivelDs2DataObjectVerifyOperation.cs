using System;
using System.Collections.ObjectModel;
using System.Linq;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using AlgoI2CPhy;
using ViperExceptions;

namespace AlgoDrarivelDs2xxx
{
    /// <summary>
    /// Verifies one data-object page by reading it back and comparing it with the expected image.
    /// Nothing is written to the device, even though the entry point is BeginWrite.
    /// </summary>
    [Serializable()]
    public class DrarivelDs2DataObjectVerifyOperation : IConsumeDataV3
    {
        private Ds2000Parameters _parms;
        private IAlgoI2CApi _api;
        private DrarivelDs2DataObjectOperation _dataObj;
        private DrarivelDs2Data _i2CDrarivelDs2Data; // this is the class that has the generated keys

        /// <summary>
        /// Logger object for this class
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();


        public DrarivelDs2DataObjectVerifyOperation(IAlgoI2CApi api, Ds2000Parameters parameters, DrarivelDs2Data i2CDrarivelDs2Data, DrarivelDs2DataObjectOperation dataObj)
        {
            _parms = parameters;
            _api = api;
            _i2CDrarivelDs2Data = i2CDrarivelDs2Data;
            _dataObj = dataObj;
        }

        public long SliceSize => _parms.PageSize;


        /// <summary>
        /// The expected data arrives as the slice to be written. Only its first 32 bytes are
        /// compared and any remainder is ignored, so the slice must hold at least 32 bytes.
        /// </summary>
        public void BeginWrite(IMultiSlice slice)
        {
            if (_parms.IsDebug)
                Console.WriteLine(@"   DUT{0} - Verify Operation at Obj {4} - BeginWrite: Pages of data:{1}, Offset:0x{2:X} - BufferSize:0x{3:X} ", _parms.DutId, slice.NumberOfSlices, slice.SliceOffset, slice.Data.Length, _dataObj.PageNumber );


            // Check for some minimum length
            if (slice.Data.Length < 32)
            {
                throw new ViperException(ErrorCodes.InvalidScript, $"Data buffer to small - Length:{slice.Data.Length} - expected size needs to be at least 32Bytes");
            }



            byte pageNumber = _dataObj.PageNumber;

            // This is the private data object part 
            byte result = _i2CDrarivelDs2Data.ReadData(out var buffer, pageNumber, _parms.DelaytRm);

            // The same 0xAA status rule as the read operation applies; a failed read never reaches
            // the comparison.
            if (result != 0xAA)
            {
                throw new ViperException(ErrorCodes.InvalidState," Device did not return a pass. Result from device = " + $"0x{result:X2} "  );
            }

            // We need to compare the first 32Bytes of the slice.data to buffer - the rest we ignore for page 0& page 1 are ignored. 
            Array.Copy(slice.Data, 0, _i2CDrarivelDs2Data.TempBuffer32Bytes, 0, 32);
            // The expected bytes are staged in the shared TempBuffer32Bytes, so Init must have run
            // and earlier content there is overwritten. SequenceEqual also needs buffer to be
            // exactly 32 bytes, which ReadData always returns.
            if (!_i2CDrarivelDs2Data.TempBuffer32Bytes.SequenceEqual(buffer))
            {
                // On a mismatch both buffers are logged as hex before throwing, so the differing
                // bytes show in the log.
                _i2CDrarivelDs2Data.WriteBufferToLogFile($" **** Dut {_parms.DutId}: Device Data: ", buffer);
                _i2CDrarivelDs2Data.WriteBufferToLogFile($" **** Dut {_parms.DutId}: Exp.   Data: ", _i2CDrarivelDs2Data.TempBuffer32Bytes);
                throw new ViperException(ErrorCodes.InvalidState, " Data in page " + pageNumber + " does not match the expected value. " );
            }

            if (_parms.IsDebug)
                Logger.Info($" **** Dut {_parms.DutId}: Data in page - Comparison passed ");
        }

        public void EndWrite(IMultiSlice slice)
        {
            /* Not implemented for this driver */
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            /* Not implemented for this driver */
        }

        public void EndRange(int[] rangeCrc)
        {
            /* Not implemented for this driver */
        }
        public void EndRange()
        {
            /* Not implemented for this driver */
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            /* Not implemented for this driver */
            return false;
        }


        #region IOperation Members

        /// <summary>
        /// Gets the optional flag indicating whether the operation is optional.
        /// </summary>
        public bool Optional
        {
            get { return true; }
        }

        private bool _enabled = true;
        /// <summary>
        /// Gets or sets the enabled flag, indicating whether the operation is currently enabled.
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        /// <summary>
        /// Gets he name of the operation.
        /// </summary>
        public string Name
        {
            get { return "Verify"; }
        }

        /// <summary>
        /// Gets a value indicating whether the operation modifies the device (used for sampling)
        /// </summary>
        public bool ModifiesDevice
        {
            // Verifying only reads the device, hence false.
            get { return false; }
        }

        /// <summary>
        /// Test the operation using the device.
        /// </summary>
        /// <param name="errors">Validation errors that may be detected.</param>
        /// <returns>true if the operation passes, else false.</returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            /* Not implemented for this driver */
            return false;
        }

        /// <summary>
        /// Returns operation information.
        /// </summary>
        /// <param name="msg">A key requesting specific operation information.</param>
        /// <returns>Null if the message is unrecognized, else the requested information.</returns>
        public string Get(string msg)
        {
            /* Not implemented for this driver */
            return null;
        }

        /// <summary>
        /// Processes an operation command.
        /// </summary>
        /// <param name="cmd">The command being processed.</param>
        /// <returns>Null if the command is unrecognized, else an empty string.</returns>
        public string Put(string cmd)
        {
            /* Not implemented for this driver */
            return null;
        }
        #endregion
    }
}
