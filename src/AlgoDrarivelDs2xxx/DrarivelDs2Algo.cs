using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using AlgoFoundation;
using AlgoI2C;
using AlgoI2CPhy;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;
using Newtonsoft.Json;
using ViperExceptions;
namespace AlgoDrarivelDs2xxx
{
	/// <summary>
	///   Secure Element For Secure Boot type Provisioning 
	/// </summary>
	[Serializable]
	public class DrarivelDs2Algo : BasicI2CAlgo
	{   /// <summary>
		/// Bce job that runs as the method InterposerBce() 
		/// 
		/// </summary>

		public enum JobBceProcessDs2
		{
			/// <summary>
			///   Leaving None as Default idle means empty flow
			///   e.g. no security programming
			/// </summary>
			[Description("Skip reset operation")] None = 0,
			/// <summary>
			///  Reset the Cert Data and OEM CErt access Bit 
			/// </summary>
			[Description("Reset the OEM Certificate to default pattern")] Erase,
		}

		/// <summary>
		/// JobProcess
		/// </summary>
		public enum JobProgVerifyProcessDs2
		{
			/// <summary>
			///   Leaving None as Default idle means empty flow
			///   e.g. no security programming
			/// </summary>
			[Description("Skip Security Provisioning - Data object programming only")] DataProgramming = 0,

			/// <summary>
			///  including the certificate creation
			/// </summary>
			[Description("Security Certificate Provisioning and Verification ")] SecureProgrammingVerify = 2,

			/// <summary>
			///  including the certificate creation in verify mode
			/// </summary>
			[Description("Security Certificate Verification only ")] SecureVerifyOnly = 3,
		}

		#region public method
		
		/// <summary>
		///   Obtains information from the device about the algorithm's status.
		/// </summary>
		/// <returns>Algorithms result.</returns>
		public override bool DoContinuityTest()
		{
			//  No additional Test Commands Supported
			return false;
		}
		/// <summary>
		///   Performs an force I2C Ack test.
		/// </summary>
		/// <returns>True if fail</returns>
		public override bool DoEmptySocketTest()
		{
			// True means the test failed. Every failing step only sets this flag and none returns
			// early, so power-down below is always reached.
			bool fail = false;

			// power up
			PowerUp.Run();

			// This three-byte command is sent at FIFO offset 0. Its length must stay equal to the
			// count of 3 passed to WriteFifoData.
			byte[] emptySocketTest     = { 0x69, 0x01, 0x1C };
			I2CApiResponseFifo response;

			// DelaytRm (1000 by default) is the wait passed with this write.
			if (I2CApi.WriteFifoData(0, emptySocketTest, 3, DelaytRm, 0).Fail)
			{
				fail = true;
			}

			// Reads 34 bytes back; the check below looks at byte 26 of this reply.
			response = I2CApi.ReadFifoData(0, 34, 0, 0);

			if(response.Fail)
				fail = true;

			// Any value other than 0x4C at this position marks the test failed, even when both
			// transfers reported success.
			if (response.ResponseData[26] != 0x4C)
				fail = true;

			// Runs on every path, so a failed test does not leave the device powered.
			PowerDown.Run();

			return fail;
		}
		/// <summary>
		/// Is security programming enabled?
		/// </summary>
		/// <returns>True if it unable to get status</returns>
		public override bool IsSecurityProgrammingEnabled()
		{
			//  Used only to base things on Job Process. 
			return (Convert.ToInt32(this.JobProcessEnum) == Convert.ToInt32(JobProgVerifyProcessDs2.SecureProgrammingVerify)
				|| Convert.ToInt32(this.JobProcessEnum) == Convert.ToInt32(JobProgVerifyProcessDs2.SecureVerifyOnly)
				|| Convert.ToInt32(this.JobProcessEnum) == 10
				|| Convert.ToInt32(this.JobProcessEnum) == 11
				);
		}
		#endregion

		/// <summary>
		///   This is the default constructor that may be used to assign all public
		///   static properties.
		/// </summary>
		public DrarivelDs2Algo()
		{
			// These fields identify the algorithm to the framework; DriverId below is derived from
			// four of them.
			FamilyFlag = DriverFamilyFlag.AnalogSecElements;
			ReleaseStatus = DriverReleaseStatus.Alpha;
			Name = "Maxim Secure Element";   // Name of the Algorithm  / Should match to the driver name in the Keywords
			AlgoTypeVersion = 0;           // Algo Type version i.e. Algo file format
			Version = 1;
			AlgoFlavor = 0;                // this vairables are combined for the driver id
			DeviceId = 0x6281;                         // this vairables are combined for the driver id
			//  Memory Size description are here 
			MemorySize = "idnk kbit !!!";         // Size of the device - not currently used by Viper 
			Manufacturer = ManufacturerList.Maxim;  //  Refers to the manufacturer list json

			// -----------  OTHER FIELDS FOR IDENTIFYING THE ALGO SERIES -----------------
            //   wild cards by adding a percent sign % i.e "KEY%%%%%%%%  Katana A0" this would load all Katana Driver
			//   which starts with the word KEY - will be ignored but are possible 
			Keywords = "Provisioning Maxim Secure Elements"; //  Must match to the keywords for the CSP.
			DeviceMenuName   = "DS2476";           // DO NOT ENTER A NUMBER for the Device Menu Name - this is for to display to the user in the VPM
			DevicePackage    = "DFN6";   // Any char or string without white space - this is for to display to the user in the VPM
			AdapterListString  = "320101";       // list of adapter, used for the VPM, but fall outside of the normal
			CertificateSize = 4;  // Dimensioned to an initial value... Can be set larger.
			DataObjectCount = 32;  //  Count of the number of data objects. 
			NumUserPages = 100;  // Total number of Data Memory Pages  
			PageSize = 1;       // can write as little as one byte 
			// Holds a single byte, 0x76, which Init() copies into Ds2Para.ChipId.
			ChipId = new byte[] { 0x76 };           // The two bytes chip select address define what I2C device is selected
			IoVoltage = I2CVoltage.Lv3_3;
			PartNamesString = "DS2476";      // List of all good parts , useful for VPM
			// Must stay after DeviceId, Version, AlgoTypeVersion and AlgoFlavor are assigned;
			// changing any of the four changes the driver id.
			DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
			DriverFeature = "Certificate Creation, 32 Arbitrary data object";
			FootNotes = " Add footnotes here !!! ";
			//  Default Timeout for the DS2476 for the various delays. 
			//  Changed from viper DUT configuration from I2C Parameters 
			//  See AlgoI2C.Complimentary I2C Parameters.  
			DelaytRm = 1000; // Default is user application waits this time Normal ( 1 millisec ) 
			// The HMAC Generate step waits 2*DelaytWm + DelaytCmp, which is 2*15000 + 3000 = 33000
			// with these defaults.
			DelaytWm = 15000;        // This is required for DS2465 only  ( 15 millisec  for 64 bit ) 
			DelaytGkp = 120000;        // This is required for DS2465 only  ( 120 millisec  for reverse ecdsa ) 
			DelaytCmp = 3000;        // This is required for DS2465 only  ( 3.6 millisec  for Verify full ( authwr+pwrpage ) 

			ClockSpeed = I2CClock.StandardMode;

			// Skips the same EX2 to EX5 pins that ContinuityPins returns.
			PinResourceFilter = new[] { "EX2&SKIP", "EX3&SKIP", "EX4&SKIP", "EX5&SKIP" };    // default adapter pin setup 
			//  Simple object to hold extra data between the operations.
			DrarivelDs2Data = new DrarivelDs2Data(this);
			// With this default IsSecurityProgrammingEnabled returns true until the job is
			// reconfigured.
			JobProcessEnum = JobProgVerifyProcessDs2.SecureProgrammingVerify;
			// Goes through the alias property, so this actually sets the base JobBceProcessEnum.
			JobBceProcessEnumSls32 = JobBceProcessDs2.None;
			AlgoVersioning = new AlgoVersioning();
			// Two entries; they share one stem and differ only in the .stm and .sts extension.
			FileNameList = new string[2];
			FileNameList[0] = @"\MaximDS28C36_V1pt0-0a53cd45bb0d463d1523c8172b248abe4d1f47b650c25616cb86b1f43b61c154.stm";
			FileNameList[1] = @"\MaximDS28C36_V1pt0-0a53cd45bb0d463d1523c8172b248abe4d1f47b650c25616cb86b1f43b61c154.sts";
		}

		#region public field
		/// <summary>
		///   Device Parameters
		/// </summary>
		public Ds2000Parameters Ds2Para { get; set; }
		/// <summary>
		///   Smallest amount possible
		///   The smallest unit to transfer to the device. 
		///   0.5K for A7 
		///   8 byte for Katana 
		/// </summary>
		[Configurable("Smallest Possible amount of bytes that can be programmed",
			ConfigurationAccess.NotVisible,
			"Can be as small a one Byte.")]
		// this can be the same as bufferSize 
		public long PageSize { get; set; }
		/// <summary>
		///   Delay time that the application code should waits when the 
		///   device signals a page done RM  ( 1 ms )
		///   Important to note that the NVM timing constants like PROG instruction time is 
		///   different between tm revisions ( 0.5 , 5 ms for 264 bits) 
		/// </summary>
		public uint DelaytRm { get; set; }
		/// <summary>
		///   Delay time that the application code should waits when the 
		///   device signals a page done WM  ( 15 ms )
		///   Important to note that the NVM timing constants like PROG instruction time is 
		///   different between tm revisions ( 0.5 , 5 ms for 264 bits) 
		/// </summary>
		public uint DelaytWm { get; set; }
		/// <summary>
		///  120ms  required to  generate ECDSA Signatures at room temperature 
		/// </summary>
		public uint DelaytGkp { get; set; }
		/// <summary>
		///  3.5 ms required to  load the certificate and PWRPG ( write authentication) 
		/// </summary>
		public uint DelaytCmp { get; set; }
		/// <summary>
		/// Size of reverse certificate in bytes.  For DS2476, this is a fixed value.  
		/// 
		/// Set via Config 
		/// </summary>
		public int CertificateSize { get; set; }
		/// <summary>
		///   Count of the Data Objects on the device. 
		/// </summary>

		public long DataObjectCount { get; set; }
		/// <summary>
		///   DS2476 Data Object
		/// </summary>
		public DrarivelDs2Data DrarivelDs2Data { get; set; }
		/// <summary>
		///   Bce job that run as the method InterposerBce()
		/// </summary>
		public Enum JobBceProcessEnumSls32
		{
			// Has no storage of its own; reads and writes go straight to JobBceProcessEnum.
			get { return this.JobBceProcessEnum; }
			set { this.JobBceProcessEnum = value; }
		}

		/// <summary>
		///   Pins connected or available 
		/// </summary>
		public List<IPinResource> ContinuityPins
		{
			// Builds a new list on every get. List.Find returns null for a name that is not
			// present, so an entry is null when the interposer lacks that pin.
			get
			{
				//  Exploratory Pins 2 - 5.  
				return new List<IPinResource>
				{
					InterposerPinResources.Find(p => p.PinName == "EX2"),
					InterposerPinResources.Find(p => p.PinName == "EX3"),
					InterposerPinResources.Find(p => p.PinName == "EX4"),
					InterposerPinResources.Find(p => p.PinName == "EX5")
				};
			}
		}

		/// <summary>
		///   OTP Data Object Operation Data
		/// </summary>
		public List<DrarivelDs2DataObjectOperation> DataSlot { get; set; }


		#endregion

		/// <summary>Will intialize the algo with the correct list and operations</summary>
		public override void Init()
		{   //  -------  user fields to use  -----------------------
			// Prepares the shared data object with the configured CertificateSize before the
			// operations below receive it.
			DrarivelDs2Data.Init(I2CApi, CertificateSize);
			AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
			PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
			//  This is the realization of the class Ds2000Parameters
			Ds2Para = new Ds2000Parameters
			{ //   Arguments for the job process
				PageSize = PageSize,
				//   Arguments which are ok to use with default values

				ClockSpeed = ClockSpeed,
				InitTimeoutMs = InitTimeoutMs,
				BusyTimeoutMs = BusyTimeoutMs,
				IoVoltage = IoVoltage,
				ChipId = ChipId,
				NumUserPages = NumUserPages,
				DutId = DutId,
                JobProcess = Convert.ToInt32(JobProcessEnum),
                //  This is from Algo
                DataObjectCount = DataObjectCount,
                CertificateSize = CertificateSize,
				DelaytRm = DelaytRm,
				DelaytWm = DelaytWm,
				DelaytGkp = DelaytGkp,
				DelaytCmp = DelaytCmp,
			};
            
			// Ds2Para is a snapshot: values such as JobProcess are copied here. Later changes
			// reach the operations only by writing Ds2Para itself, as Put() does.
			PowerUp = new DrarivelDs2PowerUpOperation(I2CApi, Ds2Para);

			// All three operations receive the same Ds2Para and DrarivelDs2Data instances.
			PreRegionOperations.Add(new DrarivelDs28C36GetParameterFromSecureAppliance(I2CApi, Ds2Para, DrarivelDs2Data));
			//Function to collect DS2476 parameters
			PreRegionOperations.Add(new DrarivelDs2CollectDeviceInfo(I2CApi, Ds2Para,DrarivelDs2Data));

            PreRegionOperations.Add(new DrarivelDs2GenKeyGetSig(I2CApi, Ds2Para, DrarivelDs2Data));
            
			// Power down after the secure programming completed

			PowerDown = new DrarivelDs2PowerDownOperation(I2CApi, Ds2Para);
		}

		/// <summary>
		/// Validate user intent or settings. Base on Viper Suggestion Validate method
		/// for operation and its ref object. Mainly check for valid data combination.
		/// </summary>
		/// <returns>True if errors are found</returns>
		public override bool Validate(ref Collection<DriverValidationError> errors)
		{
			// Place all validations here 
			return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2,
				PostRegionOperations, PostRegionOperationsSet2);
		}

		//Note the Put and Get method are more design to handle a single string quiry and a 
		// single string respons , may be a string that contains a serialized json data object 
		/// <summary>
		///   puts the string cmd to the algo 
		/// </summary>
		/// <param name="cmd">data to Algo</param>
		/// <returns>The return value should be ok or else</returns>
		public override string Put(string cmd)
		{
			Logger.Info("Dut {0}: AlgoEmmc --> Put(string cmd) is called with: '{1}'", DutId, cmd);
			string error = "unknown command";


			// Only these two commands are accepted; anything else returns "unknown command" and
			// changes nothing.
			if (cmd == "algo_read" || cmd == "algo_lfm")
			{
				// Ds2Para exists only after Init(). Because it is shared, every operation built
				// there sees the new value.
				Ds2Para.JobProcess = 255; //   flag to ignore everything ! 
				error = "ok";
			}

			return error;
		}
		/// <summary>
        ///  Customer Data sent from framework, needs to conform to the following json structure
        ///  addresses renamed and reversed....  DS2476 has a bit different addresses.. 
		/// 
		/// Parameters
		/// ----------
		/// 	
		///  "err_msg": "NO ERROR",
        /// 	"err_no": "0",
        /// 	"kwargs": {
        /// 	"MemoryMapCustomer":[]
        /// 	"rfu":[],
        /// 	"SleepState":0,
        /// 	"IdleState":0
        ///	
       ///	}
		///  "MemoryMapCustomer"  0x00 - 0x3d + 8 byte with options 
        /// </summary>
		/// <returns>part ID </returns>
		public override string CollectDeviceInfo()
		{

			//  Get Data from Ds2476
			byte[] responseVCData = DrarivelDs2Data.VendorCertData ?? new byte[1];
			// A null certificate field is replaced by a one-byte array, so the converter never
			// receives null.
			byte[] responseOEMCData = DrarivelDs2Data.CertificateA  ?? new byte[1];

			var kwargsCustomer = new DSCollectionCustomerFormat<string> (DrarivelDs2Data.ConvertByteToString(DrarivelDs2Data.RomId));
			var kwargsDebug    = new DSCollectionDebugFormat<string,string>(DrarivelDs2Data.ConvertByteToString(responseVCData), DrarivelDs2Data.ConvertByteToString(responseOEMCData));

			// The error number is fixed at 2 on every call, whatever data was collected.
			const int err_no = 2;
            // Serialized with the Newtonsoft defaults into the single string the framework
            // expects.
            var data = new DebugJsonDoc<int, DSCollectionCustomerFormat<string>, DSCollectionDebugFormat<string, string>>(err_no, kwargsCustomer,kwargsDebug );
            //  kwargs approach  
			var jsonFormattedFuseData = JsonConvert.SerializeObject(data);

			return (jsonFormattedFuseData);
		}
	}

	/// <summary>
	///   Attribute for declaring a description of an option as it should
	///   apear in the atlas test plan.
	/// </summary>
	public class OptionDescriptionAttribute : Attribute
	{
		/// <summary>
		///   Attribute for declaring a description of an option as it should
		///   apear in the atlas test plan.
		/// </summary>
		/// <param name="description"></param>
		public OptionDescriptionAttribute(string description)
		{
		}

		/// <summary>
		///   Attribute for declaring a description of an option as it should
		///   apear in the atlas test plan.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="description"></param>
		public OptionDescriptionAttribute(string name, string description)
			: this(description)
		{
		}
	}
}
