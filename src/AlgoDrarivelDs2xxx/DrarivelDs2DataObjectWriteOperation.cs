using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using AlgoI2CPhy;
using ViperExceptions;

namespace AlgoDrarivelDs2xxx
{
    /// <summary>
    /// functional place for write operation
    /// </summary>
    [Serializable()]
    public class DrarivelDs2DataObjectWriteOperation : IConsumeDataV3
    {
        private Ds2000Parameters _parms;
        private IAlgoI2CApi _api;
        private readonly DrarivelDs2Data _i2CDrarivelDs2Data; // this is the class that has the generated keys

        /// <summary>
        /// Logger object for this class
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private readonly DrarivelDs2DataObjectOperation _dataObj;

        public DrarivelDs2DataObjectWriteOperation(IAlgoI2CApi api, Ds2000Parameters parameters, DrarivelDs2Data i2CDrarivelDs2Data, DrarivelDs2DataObjectOperation dataObj)
        {
            _parms = parameters;
            _api = api;
            _i2CDrarivelDs2Data = i2CDrarivelDs2Data;
            _dataObj = dataObj;
        }

        /// <summary>
        /// Slice size follows PageSize from the parameters, as in the read and verify operations.
        /// </summary>
        public long SliceSize => _parms.PageSize;


        /// <summary>
        /// Writes the region's page, not the slice offset, using the write delay DelaytWm rather
        /// than the read delay. Only the first 32 bytes of slice.Data are sent; a shorter buffer
        /// makes WriteData throw InvalidScript.
        /// </summary>
        public void BeginWrite(IMultiSlice slice)
        {
            if (_parms.IsDebug)
                Console.WriteLine(@"   DUT{0} - WriteOperation at Obj {4} - BeginWrite: Pages of Data:{1}, Offset:0x{2:X} - BufferSize:0x{3:X} ", _parms.DutId, slice.NumberOfSlices, slice.SliceOffset, slice.Data.Length , _dataObj.PageNumber);

            byte pageNumber = _dataObj.PageNumber;


            // failDevice keeps its default of true, so WriteData itself throws with
            // CurrentErrorCode on any status other than 0xAA.
            byte retValue = _i2CDrarivelDs2Data.WriteData(slice.Data, pageNumber, _parms.DelaytWm);
            if (retValue != 0xAA)
            {
                throw new ViperException(ErrorCodes.KeyGenerationFailure, $" Failed to Write EEPROM page {pageNumber} - Status: {retValue:X2} " );
            }
            if (_parms.IsDebug)
                Console.WriteLine(@"   DUT{0} - WriteOperation at Obj {1} done - Result = 0x{2:X2}", _parms.DutId, pageNumber, retValue );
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
            // The framework lists this operation as "Program", and ModifiesDevice true marks it as
            // one that changes the device.
            get { return "Program"; }
        }

        /// <summary>
        /// Gets a value indicating whether the operation modifies the device (used for sampling)
        /// </summary>
        public bool ModifiesDevice
        {
            get { return true; }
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
