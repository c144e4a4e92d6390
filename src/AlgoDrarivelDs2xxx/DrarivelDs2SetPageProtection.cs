using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoI2C;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoDrarivelDs2xxx
{
	/// <summary>
	///   Set page protection operation
	/// </summary>
	public class DrarivelDs2SetPageProtection: IRun
	{
		#region Public Properties

		/// <summary>
		///   Optional state of operation
		/// </summary>
		public bool Optional { get { return true; } }

		/// <summary>
		///   Enabled state of operation.
		/// </summary>
		public bool Enabled { get; set; }

		/// <summary>
		///   Name of operation.
		/// </summary>
		public string Name
		{
			get { return _name; }
		}

		/// <summary>
		///   Does the operation modify the DUT?
		/// </summary>
		public bool ModifiesDevice { get { return true; } }

		#endregion

		#region Public Methods

		/// <summary>
		///   Method for constructing operation
		/// </summary>
		/// <param name="api">I2C API</param>
		/// <param name="parameters">Device Parameters</param>
		/// <param name="i2CDs2Data">Data object</param>
		/// <param name="dataObj">Data object operation</param>
		public DrarivelDs2SetPageProtection(
			IAlgoI2CApi api,
			Ds2000Parameters parameters,
			DrarivelDs2Data i2CDs2Data ,
			DrarivelDs2DataObjectOperation dataObj)
		{
			_parms = parameters;
			_api = api;
			_i2CDs2Data = i2CDs2Data;
			_dataObj = dataObj;
			// New operations start enabled.
			Enabled = true;
			// The name is fixed here, so later changes to PageNumber are not reflected in it.
			_name = String.Format("Set page protection Page: {0}", _dataObj.PageNumber);
		}

		/// <summary>
		///   Run Code
		/// </summary>
		public void Run()
		{
			// Each enabled flag ORs in its own bit on top of zero; for example, read and write
			// protection together give 0x03, and adding ECW gives 0x83.
			byte page_protection = 0x00;
			if (_dataObj.EnableReadProtection)
			{
				page_protection = (byte)(page_protection | 0x01);
			}

			if (_dataObj.EnableWriteProtection)
			{
				page_protection = (byte)(page_protection | 0x02);
			}

			if (_dataObj.EnableEpromEmulation)
			{
				page_protection = (byte)(page_protection | 0x04);
			}
		
			if (_dataObj.EnableAph)
			{
				page_protection = (byte)(page_protection | 0x08);
			}

			if (_dataObj.EnableEph)
			{
				page_protection = (byte)(page_protection | 0x10);
			}

			if (_dataObj.EnableEch)
			{
				page_protection = (byte)(page_protection | 0x40);
			}
			
			if (_dataObj.EnableEcw)
			{
				page_protection = (byte)(page_protection | 0x80);
			}

			// When every flag is off the byte stays zero, so nothing is checked or written and Run
			// returns quietly.
			if (page_protection != 0)
			{ 
				//  Only execute when there is some protection to set. 
				if (_i2CDs2Data.ProtectionData[_dataObj.PageNumber] != 00)
				{
					//  Already got some protection. 
					throw new ViperException(
						ErrorCodes.SiliconError, 
						string.Format("Unable to set page protection on page {0} - Some protection is already set. From Chip: 0x{1:X2} - New protection 0x{2:X2} ", 
							_dataObj.PageNumber,
							_i2CDs2Data.ProtectionData[_dataObj.PageNumber],
							page_protection)
						);
				}
                
				// This is reached only when the stored protection byte for the page is zero, so an
				// existing setting is never combined with or overwritten by the new one.
				Logger.Info("Setting Page Protection for page {0} - value 0x{1:X2} " , _dataObj.PageNumber, page_protection);
				// DelaytWm is passed through as the delay for the protection write.
				var ack = _i2CDs2Data.SetPageProtection(_dataObj.PageNumber, page_protection, _parms.DelaytWm);
				// Any status other than 0xAA from the write counts as a failure, and the status is
				// reported in the message.
				if (ack != 0xAA)
				{
					throw new ViperException(
						ErrorCodes.SiliconError, 
						string.Format("Failed to set protection on page {0} - Status:0x{1:X2} " , _dataObj.PageNumber, ack)
						);
				}
			} 
		}

		/// <summary>
		///   Validates operation settings.
		/// </summary>
		/// <param name="errors">Any error messages</param>
		/// <returns>True if there is a validation problem</returns>
		public bool Validate(Collection<DriverValidationError> errors)
		{
			// All three checks run, so every conflict on the page is added to errors rather than
			// only the first.
			bool hasErrors = false;
			//  ECW, EPH & APH can not be used while ECH is active. 
			if ((_dataObj.EnableEcw == false) && (_dataObj.EnableEch == true))
			{
				errors.Add(new DriverValidationError(1,
					string.Format("Invalid Protection Configuration on Page {0} - ECH is enabled while ECW is not enabled.", _dataObj.PageNumber)));
				hasErrors = true;
			}

			// Each rule pairs ECW with one other flag, so one flag set can fail more than one
			// rule.
			if ((_dataObj.EnableEcw == true) && (_dataObj.EnableAph == true))
			{
				errors.Add(new DriverValidationError(1,
					string.Format("Invalid Protection Configuration on Page {0} - APH is enabled while ECW is also enabled.", _dataObj.PageNumber)));
				hasErrors = true;
			}

			if ((_dataObj.EnableEcw == true) && (_dataObj.EnableEph == true))
			{
				errors.Add(new DriverValidationError(1,
					string.Format("Invalid Protection Configuration on Page {0} - EPH is enabled while ECW is also enabled.", _dataObj.PageNumber)));
				hasErrors = true;
			}

			return hasErrors;

		}

		/// <summary>
		///   Runs validation and creates structured test output.
		/// </summary>
		public bool Test(Collection<DriverValidationError> errors)
		{
			//  No Automatic Test available. 
			return false;
		}

		/// <summary>
		///   Ignored
		/// </summary>
		public string Put(string cmd)
		{
			return null;
		}

		/// <summary>
		///   Ignored
		/// </summary>
		public string Get(string msg)
		{
			return null;
		}

		/// <summary>
		///   Ignored
		/// </summary>
		public byte[] PutData(byte[] data)
		{
			return new byte[0];
		}

		/// <summary>
		///   Ignored
		/// </summary>
		public byte[] GetData(byte[] data)
		{
			return new byte[0];
		}

		/// <summary>
		///   This operation needs to be run from the serial operation queue.
		/// </summary>
		public bool RunSerial { get { return true; } }

		#endregion


		#region Protected Fields

		/// <summary>
		///   Logger
		/// </summary>
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

		#endregion

		#region Private Fileds
		/// <summary>
		///   Device Parameters
		/// </summary>
		private Ds2000Parameters _parms;

		/// <summary>
		///  I2C API
		/// </summary>
		private IAlgoI2CApi _api;

		/// <summary>
		///   Device Data Object
		/// </summary>
		private readonly DrarivelDs2Data _i2CDs2Data;

		/// <summary>
		///   Data Object
		/// </summary>
		private readonly DrarivelDs2DataObjectOperation _dataObj;

		/// <summary>
		///   Name string
		/// </summary>
		private readonly string _name;


		#endregion
	}
}
