/*
 * Defines a driver class for one I2C secure element on top of DrarivelDs2Algo, plus an attribute
 * type. The constructor fixes device identity, page geometry, timing values and job defaults. Init
 * copies those settings into a Ds2000Parameters object and builds the operation lists: power-up,
 * one pre-region step, sixteen page regions each holding write, read and verify operations,
 * per-page protection steps, a second post-region set of programming, HMAC, key, counter and
 * device-info steps, and power-down. Put can later change the job process. CollectDeviceInfo turns
 * the values held in DrarivelDs2Data into a JSON string.
 */
using AlgoFoundation;
using AlgoI2C;
using AlgoI2CPhy;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.Generic;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace AlgoDrarivelDs2xxx.DS2476
{
    public class OptionDescriptionAttribute : Attribute
    {
        public OptionDescriptionAttribute(string description)
        {
        }

        public OptionDescriptionAttribute(string name, string description) : this(description)
        {
        }
    }

    [Serializable]
    public class DrarivelDs2476Algo : DrarivelDs2Algo
    {
        #region Dut Validation Method
        /// <summary>
        /// Returns true when any bus transfer or content check fails. Each step only sets the flag,
        /// so later steps still run and PowerDown is reached on every path that does not throw. It
        /// uses PowerUp, PowerDown and DelaytRm, so Init must have run first.
        /// </summary>
        public override Boolean DoEmptySocketTest()
        {
            Boolean failed = false;

            // Turn on power
            PowerUp.Run();

            // write to chip
            Byte[] writeBuffer = new Byte[35];
            // Only the first four bytes are set. The other 31 stay zero from array creation, and
            // all 35 are sent because the array length is passed as the count.
            writeBuffer[0] = 0x96;
            writeBuffer[1] = 0x21;
            writeBuffer[2] = 0x1C;
            writeBuffer[3] = 0xAA;
            if (I2CApi.WriteFifoData(0, writeBuffer, (uint)writeBuffer.Length, DelaytRm, 0).Fail) failed = true;

            // read from chip
            I2CApiResponseFifo response = I2CApi.ReadFifoData(0, 2, 0, 0);
            if (response.Fail) failed = true;
            // The second byte of the two-byte read must equal the value placed at index 3 of the
            // write, so this check passes only when that value comes back.
            if (response.ResponseData[1] != 0xAA) failed = true;

            // Read the ROM-ID
            byte[] tx = new byte[] {0x69, 0x01, 0x1C, };
            // The count of 3 must match the length of tx, or the transfer would cover a different
            // span.
            if (I2CApi.WriteFifoData(0, tx, 3, DelaytRm, 0).Fail) failed = true;
            I2CApiResponseFifo response2 = I2CApi.ReadFifoData(0, 34, 0, 0);
            if (response2.Fail) failed = true;
            // Offset 26 lies inside the 34 bytes requested; shrinking that read below 27 would
            // make this index invalid.
            if (response2.ResponseData[26] != 0x4E) failed = true;

            // Turn power off
            PowerDown.Run();

            // True here means the socket test failed, not that it succeeded.
            return failed;
        }
        #endregion


        #region Constructors

        /// <summary>
        /// Sets every field that Init later reads. Because Init copies these values into Ds2Para,
        /// changes made after Init do not reach the operations.
        /// </summary>
        public DrarivelDs2476Algo()
        {
            ReleaseStatus = DriverReleaseStatus.Production;
            // Overwrite values from AlgoBase
            Name = "Maxim Secure Element";
            AlgoTypeVersion = 2;

            // Fill the remaining fields
            Version = 0;
            AlgoFlavor = 0;
            DeviceId = 0x6281;
            MemorySize = "8 kbit";
            Manufacturer = ManufacturerList.Maxim;
            Keywords = "Provisioning Maxim Secure Elements";
            DeviceMenuName = "DS2476";
            DevicePackage = "DFN6";
            AdapterListString = "320101";


            CertificateSize = 64;
            DataObjectCount = 16;
            NumUserPages = 1;
            PageSize = 32;
            ChipId = new byte[] {0x76};
            IoVoltage = I2CVoltage.POne;
            PartNamesString = "DS2476";
            // Derived from the four values assigned above, so it must come after them; changing
            // any of them later leaves DriverId stale.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            DriverFeature = "Certificate Creation with Key A, HMAC A & B, Key B & C, 16 data object";

            FootNotes = "This support allows you to setup an DS28C36 device.\r\n" +
                        "The Algo will request product information from the Secure Appliance (SA).\r\n\r\n" +
                        "You can enable this feature in Job Process Selection, here are the choices:\r\n"+
                        "- Security Certificate Provisioning and Verification:\r\n" +
                        "  The Algo will generate a new Key pair in A - Page 16/17 & 22.\r\n" +
                        "  The Algorithm will extract the Public Key and device information and have the SA generate a certificate. \r\n" +
                        "  This certificate will be programmed into 2 pages which are defined in the product definition.\r\n" +
                        "  This support will also allow the setup of HMAC A & B and the programming of Key B and C. \r\n" +
                        "The SA will request all needed information during product definition.  Within the job\r\n" +
                        "  HMAC A, HMAC B, Key B and Key C can be individual disabled, also it's protection.\r\n" +
                        "  Except the Key C will be protected if the Authority Public Key is injected.\r\n\r\n" +
                        "In the verification step all enabled keys are getting read and compared. The Certificate is \r\n" +
                        "  sent to the SA for verification.\r\n" +
                        "- Security Certificate Verification only:\r\n" +
                        "  The Algorithm will perform all verification steps as described above. \r\n" +
                        "- EEPROM programming only: This will allow you to write to the pages 0 to 15 without \r\n" +
                        "  touching any of the security features of the device.\r\n\r\n" +
                        "You will need to provide the following information if you select one of the first two selections.\r\n" +
                        "This is need to connect to the SA and select a specific product:\r\n" +
                        "- OEM Id\r\n" +
                        "- Product Id";

            // Voids default settings
            ClockSpeed = I2CClock.Fast;
            // These four timings are copied into Ds2Para by Init. DelaytRm is also passed directly
            // to the raw transfers in DoEmptySocketTest.
            DelaytRm = 1500;
            DelaytWm = 16000;
            DelaytGkp = 120000;
            DelaytCmp = 5000;

            // Backdoor options
            PinResourceFilter = new string [] { "EX2&SKIP", "EX3&SKIP", "EX4&SKIP", "EX5&SKIP" };

            // The data holder gets a reference to this driver now, but its bus handle and
            // certificate size arrive only in DrarivelDs2Data.Init.
            DrarivelDs2Data = new DrarivelDs2Data(this);

            // Defaults
            JobProcessEnum = JobProgVerifyProcessDs2.SecureProgrammingVerify;
            JobBceProcessEnumSls32 = JobBceProcessDs2.None;
        }

        #endregion


        #region Init Algo Components
        /// <summary>
        /// Builds all operation objects from the fields set by the constructor. Every operation
        /// receives the same I2CApi, Ds2Para and DrarivelDs2Data, which is how they share device
        /// data.
        /// </summary>
        public override void Init()
        {
            // Runs before any operation is constructed, so each one is handed an already
            // initialised data holder.
            DrarivelDs2Data.Init(I2CApi, CertificateSize);

            #region Set AdapterIds and PartNames
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            #endregion

            #region Data Slots
            DataSlot = new List<DrarivelDs2DataObjectOperation>();
            // The fields are read here once; ints and enums are copied by value, so later edits to
            // the driver fields are not seen through Ds2Para.
            Ds2Para = new Ds2000Parameters
                          {
                              PageSize = this.PageSize,
                              ClockSpeed = this.ClockSpeed,
                              InitTimeoutMs = this.InitTimeoutMs,
                              BusyTimeoutMs = this.BusyTimeoutMs,
                              IoVoltage = this.IoVoltage,
                              ChipId = this.ChipId,
                              NumUserPages = this.NumUserPages,
                              DutId = this.DutId,
                              JobProcess = Convert.ToInt32(JobProcessEnum),
                              DataObjectCount = this.DataObjectCount,
                              CertificateSize = this.CertificateSize,
                              DelaytRm = this.DelaytRm,
                              DelaytWm = this.DelaytWm,
                              DelaytGkp = this.DelaytGkp,
                              DelaytCmp = this.DelaytCmp
                          };

            // Before Region Operations
            PowerUp = new DrarivelDs2PowerUpOperation(I2CApi, Ds2Para);
            PreRegionOperations.Add(new DrarivelDs28C36GetParameterFromSecureAppliance(I2CApi, Ds2Para, DrarivelDs2Data));

            // Set Data Algo Bound and Single Slice Operation Mode.
            IDictionary<string, string> optionsList = new Dictionary<string, string>();
            // One dictionary instance is passed to every slot, so a change to it would affect all
            // pages at once.
            optionsList.Add("IsDataAlgoBound", "true");

            // *** THIS PART IS NEEDED TO PROGRAM EACH PAGE FROM THE READ-BACK DATA
            optionsList.Add("RunConsumeOperationSerial", "true");

            // With DataObjectCount at 16, this makes slots "Page 0" to "Page 15" with byte indices
            // 0 to 15. The (Byte) cast would wrap for counts above 256.
            for (int i = 0; i <= DataObjectCount - 1; i++)
            {
                DataSlot.Add(new DrarivelDs2DataObjectOperation(String.Format("Page {0}", i), NumUserPages, this.PageSize, 0, 0xff, PageSize, false, 0, optionsList, (Byte) i));
                // DataSlot[i] is valid because the list starts empty and gains exactly one slot
                // per pass, so the newest slot is at index i.
                MemoryRegions.Add(DataSlot[i]);
                // Each slot gets its write, read and verify operations in that order.
                DataSlot[i].Operations.Add(new DrarivelDs2DataObjectWriteOperation(I2CApi, Ds2Para, DrarivelDs2Data, DataSlot[i]));
                DataSlot[i].Operations.Add(new DrarivelDs2DataObjectReadOperation(I2CApi, Ds2Para, DrarivelDs2Data, DataSlot[i]));
                DataSlot[i].Operations.Add(new DrarivelDs2DataObjectVerifyOperation(I2CApi, Ds2Para, DrarivelDs2Data, DataSlot[i]));
                // One protection operation per slot goes into PostRegionOperations, in slot order,
                // each bound to its own slot.
                PostRegionOperations.Add(new DrarivelDs2SetPageProtection(I2CApi, Ds2Para, DrarivelDs2Data, DataSlot[i]));
            }

            // After Region Operations
            PostRegionOperationsSet2.Add(new DrarivelDs2476EnterProgMode(I2CApi, Ds2Para, DrarivelDs2Data));
            // Single care - Hmac-A
            PostRegionOperationsSet2.Add(new DrarivelDs2HmacHandlingA(I2CApi, Ds2Para, DrarivelDs2Data));
            // Single care - Hmac-B
            PostRegionOperationsSet2.Add(new DrarivelDs2HmacHandlingB(I2CApi, Ds2Para, DrarivelDs2Data));
            // Single care - Gen SecKeyA & GetSig
            PostRegionOperationsSet2.Add(new DrarivelDs2GenKeyGetSig(I2CApi, Ds2Para, DrarivelDs2Data));
            // Single care - Write Key B
            PostRegionOperationsSet2.Add(new DrarivelDs2KeyB(I2CApi, Ds2Para, DrarivelDs2Data));
            // Single care - Write Key C
            PostRegionOperationsSet2.Add(new DrarivelDs2KeyC(I2CApi, Ds2Para, DrarivelDs2Data));
            // Single care - Decrement Counter
            PostRegionOperationsSet2.Add(new DrarivelDs2DecrementCounter(I2CApi, Ds2Para, DrarivelDs2Data));
            // Single care - Collect PublicKey and Certificate
            PostRegionOperationsSet2.Add(new DrarivelDs2CollectDeviceInfo(I2CApi, Ds2Para, DrarivelDs2Data));

            // PowerDown is assigned only here, so DoEmptySocketTest can call it only after Init.
            PowerDown = new DrarivelDs2PowerDownOperation(I2CApi, Ds2Para);

            #endregion
        }
        #endregion


        #region Validate
        /// <summary>
        /// Passes all four operation lists to the base check. Init adds nothing to
        /// PreRegionOperationsSet2, but it is still included.
        /// </summary>
        public override Boolean Validate(ref Collection<DriverValidationError> errors)
        {
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2,
                                      PostRegionOperations, PostRegionOperationsSet2);
        }
        #endregion

        #region Put (From Backend options)
        /// <summary>
        /// Only two exact, case-sensitive command strings are accepted. Any other input, including
        /// null, returns "unknown command" and changes nothing.
        /// </summary>
        public override string Put(string cmd)
        {
            BasicI2CAlgo.Logger.Info("Dut {0}: AlgoEmmc --> Put(string cmd) is called with: '{1}'", DutId, cmd);
            string ret = "unknown command";
            if (cmd == "algo_read" || cmd == "algo_lfm")
            {
                // Writes 255 directly into Ds2Para, replacing the value Init converted from
                // JobProcessEnum. Ds2Para must already exist, so this depends on Init.
                Ds2Para.JobProcess = 255;
                ret = "ok";
            }
            return ret;
        }
        #endregion

        #region CollectDeviceInfo Method For Secure Appliance
        public override string CollectDeviceInfo()
        {
            // Anonymous types give the JSON property names, so renaming a member here changes the
            // request format.
            var ptn = new { Rn = DrarivelDs2Data.ConvertByteToString(DrarivelDs2Data.RomId) };
            var cert = new { Cert = DrarivelDs2Data.ConvertByteToString(DrarivelDs2Data.CertificateA), ProtectionData = DrarivelDs2Data.ConvertByteToString(DrarivelDs2Data.ProtectionData), PubKeyA = DrarivelDs2Data.ConvertByteToString(DrarivelDs2Data.PublicKeyA), PubKeyB = DrarivelDs2Data.ConvertByteToString(DrarivelDs2Data.PublicKeyB), PubKeyC = DrarivelDs2Data.ConvertByteToString(DrarivelDs2Data.PublicKeyC) };
            var JsonRequest = new { DevIO = 2, Param = ptn, Cert = cert };

            // Newtonsoft serialises the nested objects into a shape like
            // {"DevIO":2,"Param":{"Rn":…},"Cert":{"Cert":…,"ProtectionData":…,"PubKeyA":…,"PubKeyB":…,"PubKeyC":…}},
            // with each value taken from ConvertByteToString.
            return Newtonsoft.Json.JsonConvert.SerializeObject(JsonRequest);
        }
        #endregion
    }
}
