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
    /// Reads one data-object page into the slice buffer. The region's page number picks the page,
    /// not the slice offset.
    /// </summary>
    [Serializable()]
    public class DrarivelDs2DataObjectReadOperation : IProduceDataV3
    {
        private Ds2000Parameters _parms;
        private IAlgoI2CApi _api;
        private DrarivelDs2DataObjectOperation _dataObj;
        private DrarivelDs2Data _i2CDrarivelDs2Data; // this is the class that has the generated keys

        public void EndRange()
        {
            /* Not implemented for this driver */
        }

        /// <summary>
        /// One slice is one device page, sized by PageSize from the parameters.
        /// </summary>
        public long SliceSize => _parms.PageSize;


        public DrarivelDs2DataObjectReadOperation(IAlgoI2CApi api, Ds2000Parameters parameters, DrarivelDs2Data i2CDrarivelDs2Data, DrarivelDs2DataObjectOperation dataObj)
        {
            _api = api;
            _parms = parameters;
            _i2CDrarivelDs2Data = i2CDrarivelDs2Data;
            _dataObj = dataObj;
        }


        /// <summary>
        /// Always reads the single 32-byte page of the region, whatever NumberOfSlices or
        /// SliceOffset say. Only the first 32 bytes of dataSlice.Data are filled and the rest keeps
        /// its content; Data must hold at least 32 bytes or the copy throws.
        /// </summary>
        public void Read(IMultiSlice dataSlice)
        {
            Console.WriteLine(@"   DUT{0} - Read Operation - Size:0x{1:X}, Offset:0x{2:X} - BufferSize:0x{3:X} ", _parms.DutId, dataSlice.NumberOfSlices, dataSlice.SliceOffset, dataSlice.Data.Length);


            // We will now process the Read per memory page - to call a read at larger blocks as the MEM Map is currently not supported by the firmware - we will only read pages
            byte result = _i2CDrarivelDs2Data.ReadData(out var data, _dataObj.PageNumber, _parms.DelaytRm);
            // ReadData already throws with CurrentErrorCode on any status other than 0xAA. This
            // check reports such a status as InvalidState.
            if( result != 0xAA )
            {
                throw new ViperException(ErrorCodes.InvalidState, " Device did not return a pass. Result from device = " + $"0x{result:X2} "  );
            }

            Array.Copy(data, 0, dataSlice.Data, 0, data.Length);
        }


        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            /* Not implemented for this driver */
        }

        public void EndRange(int[] rangeCrc)
        {
            /* Not implemented for this driver */
        }

        #region IOperation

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
            get { return "Read"; }
        }

        /// <summary>
        /// Gets a value indicating whether the operation modifies the device (used for sampling)
        /// </summary>
        public bool ModifiesDevice
        {
            get { return false; }
        }

        /// <summary>
        /// Validates the operation using the device.
        /// </summary>
        /// <param name="errors">A collection used to store any validations errors that may be generated.</param>
        /// <returns>true if the operation passes, else false.
        /// </returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            /* Not implemented for this driver */
            return false;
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
