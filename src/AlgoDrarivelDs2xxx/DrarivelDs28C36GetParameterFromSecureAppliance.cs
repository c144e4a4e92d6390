/*
 * Fetches provisioning values from a connected secure appliance and stores them in the shared
 * DrarivelDs2Data object that later operations use. DrarivelDs2Algo.Init queues it ahead of the
 * device-info and key-generation operations, which are built with the same data object. The
 * constructor only keeps references, and Run does the work only when JobProcess is
 * KEYPAIR_GEN_SIGNATURE or VERIFY_SIGNATURE. Run sends a "get_properties" script call through the
 * data object's Ref and decodes the reply. It then reads a fixed set of fifteen keys from the
 * reply's "kwargs" map into fields, throwing ViperException on a null reply, a missing key or a
 * wrong length. After a successful pass sets Script9Initialized, later runs skip the fetch while
 * that flag stays true; the remaining interface members return fixed values.
 */
using System;
using AlgoFoundation;
using AlgoI2C;
using AlgoI2CPhy;
using DataIO.Logger;

using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using System.Collections.ObjectModel;
namespace AlgoDrarivelDs2xxx
{
    /// <summary>
    ///   Call Script 9 which defines the Static Data for the Provisioning algorithm.
    ///   The Static Data like private keys and secrets is retrived from the connected
    ///   appliance using i2cBridge.invokeProvideChipData call.
    /// </summary>
    public class DrarivelDs28C36GetParameterFromSecureAppliance : IRun
    {
        #region Public Properties
        /// <summary>
        ///   Optional state of operation
        /// </summary>
        public bool Optional { get { return false; } }

        /// <summary>
        ///   Enabled state of operation.
        /// </summary>
        public bool Enabled
        {
            // Enabled always reads true, and the setter discards whatever is assigned to it,
            // including the constructor's assignment.
            get { return true; }
            set { }
        }

        /// <summary>
        ///   Name of operation.
        /// </summary>
        public string Name { get { return "Maxim DS28C36 Get Parameter from Secure Appliance"; } }

		/// <summary>
		///   Does the operation modify the DUT?
		/// </summary>
		public bool ModifiesDevice { get { return false; } }

		/// <summary>
		///   Method for constructing operation
		/// </summary>
		/// <param name="api">I2C API</param>
		/// <param name="parameters">Device Parameters</param>
		/// <param name="i2CDs2Data">Device Data</param>
		public DrarivelDs28C36GetParameterFromSecureAppliance(IAlgoI2CApi api, Ds2000Parameters parameters, DrarivelDs2Data i2CDs2Data)
        {
            _api   = api;
            _parms = parameters;
            // The data object is a class instance held by reference, so the values Run writes into
            // it are seen by every other operation built with the same instance.
            _i2CDs2Data = i2CDs2Data;
            Enabled = true;
        }

        /// <summary>
        ///   Run Code
        /// </summary>
        public void Run()
        {
            // Reset runs on every call and before the job-process check, so it also runs for job
            // processes that fetch nothing.
            _i2CDs2Data.Reset();

            // GUARDIAN  Script call to get the Data from the security application
            if ((_parms.JobProcess == JobProcess.KEYPAIR_GEN_SIGNATURE) || (_parms.JobProcess == JobProcess.VERIFY_SIGNATURE))
            {

                // Script9Initialized is set only at the very end, after all fifteen keys have
                // parsed. Any exception therefore leaves it false, and the next Run repeats the
                // whole appliance call.
                if (!_i2CDs2Data.Script9Initialized)
                {
                    
                    AlgoI2C.SentriXScriptRpcFormat scForm = new AlgoI2C.SentriXScriptRpcFormat();
                    // The request asks the script for "get_properties" with no arguments, and the
                    // next line logs the resulting bytes in hex.
                    byte[] jsonByteArray = scForm.FormatScriptCallArgs("get_properties", null);
                    
                    Console.WriteLine("jsonByteArray: {0}", BitConverter.ToString(jsonByteArray));
                    // The flag string is built from three false options and 0xffff exactly as
                    // passed here. It is logged and then sent along with the call.
                    string scriptFlags = scForm.FormatScriptCallFlags(false, false, false, 0xffff); // need
                    Console.WriteLine("scriptFlags: {0}", scriptFlags);
                    // The raw reply is stored on the shared data object before it is checked, so a
                    // reply that later fails parsing still stays there.
                    _i2CDs2Data.ScriptProductProperties = _i2CDs2Data.Ref.InvokeProvideChipData(
                        _parms.DutId,
                        "guardian-script-call",
                        scriptFlags,
                        jsonByteArray);

                    // A null reply counts as a device failure and is reported with SiliconError
                    // and the DUT id.
                    if (_i2CDs2Data.ScriptProductProperties == null)
                    {
                        throw new ViperException(
                            ErrorCodes.SiliconError,
                            string.Format("Dut {0}: Failed reading Product Properties ", _parms.DutId)
                            );
                    }

                    // FormatScriptResponse turns the raw reply into a key-value map, which is then
                    // searched for "kwargs".
                    var json = scForm.FormatScriptResponse(_i2CDs2Data.ScriptProductProperties);
                    object kwargs = null;

                    // The reply must contain a "kwargs" entry; without it the run stops with
                    // I2CBusTimeout, the same code used for every missing or malformed value
                    // below.
                    if (!json.TryGetValue("kwargs", out kwargs))
                        throw new ViperException(ErrorCodes.I2CBusTimeout, " kwargs does not exist. Error! ");
                    else
                        Console.WriteLine(" kwargs exist. ");

                    // The cast needs kwargs to be exactly a Dictionary<string, object>; any other
                    // type throws InvalidCastException rather than ViperException.
                    var dict = (System.Collections.Generic.Dictionary<string, Object>)kwargs;

                    // Keys are handled in this fixed order and each one is mandatory. The first
                    // missing key throws after the keys before it have already been written into
                    // the data object.
                    foreach (string keyStr in new[] { "Signing", "Signature1stPage", "Signature2ndPage", "KeyBUsage", "KeyCUsage", "KeyC",
                        "SecretAUsage", "SecretA", "SecretAPartial", "SecretAMemoryPage", "SecretBUsage", "SecretB", "SecretBPartial",
                        "SecretBMemoryPage", "DecrementOnlyCounter" })
                    {
                        object val;
                        switch (keyStr)
                        {
                            case "Signing":
                                // A Signing value that is present but null is allowed and
                                // zero-fills OemSigKey. A string is converted with
                                // ConvertHexStringToByteArray and its first 64 bytes are copied,
                                // so the converted array must hold at least 64 bytes or Array.Copy
                                // throws ArgumentException.
                                if (dict.TryGetValue(keyStr, out val))
                                {
                                    // Casting with (string)val needs the value to be a string or
                                    // null; any other type throws InvalidCastException.
                                    if ((string)val != null)
                                        Array.Copy(scForm.ConvertHexStringToByteArray((string)val, false), 0, _i2CDs2Data.OemSigKey, 0, 64);

                                    else
                                    {
                                        Console.WriteLine(" Signing is null ");
                                        Array.Copy(new byte[64], 0, _i2CDs2Data.OemSigKey, 0, 64);
                                    }
                                }
                                else
                                {
                                    throw new ViperException(ErrorCodes.I2CBusTimeout, "  Signing does not exist! ");
                                }
                                break;
							case "Signature1stPage":
								if (dict.TryGetValue(keyStr, out val))
								{
									// Convert.ToInt32 accepts numbers or numeric strings and gives
									// 0 for null. The byte cast, in the default unchecked context,
									// keeps only the low 8 bits, so 300 would be stored as 44.
									_i2CDs2Data.SigPage1st = (byte) Convert.ToInt32(val);
								}
								else
								{
									throw new ViperException(ErrorCodes.I2CBusTimeout, 
										" Signature 1st Page does not exist! ");
								}
								break;
							case "Signature2ndPage":
								if (dict.TryGetValue(keyStr, out val))
								{
									_i2CDs2Data.SigPage2nd = (byte) Convert.ToInt32(val);
								}
								else
								{
									throw new ViperException(ErrorCodes.I2CBusTimeout, 
										" Signature 2nd Page does not exist! ");
								}
								break;
							case "KeyBUsage":
								if (dict.TryGetValue(keyStr, out val))
								{
									_i2CDs2Data.KeyUsageB = (byte)Convert.ToInt32(val);
								}
								else
								{
									throw new ViperException(ErrorCodes.I2CBusTimeout,  "  KeyB Usage does not exist! ");
								}
								break;
							case "KeyCUsage":
								if (dict.TryGetValue(keyStr, out val))
								{
									_i2CDs2Data.KeyUsageC = (byte)Convert.ToInt32(val);
								}
								else
								{
									throw new ViperException(ErrorCodes.I2CBusTimeout, "  KeyC Usage does not exist! ");
								}
								break;
							case "KeyC":
                                if (dict.TryGetValue(keyStr, out val))
                                {
                                    if ((string)val != null)
                                    {
										var tmp = scForm.ConvertHexStringToByteArray((string)val, false);
										// KeyC has no null fallback, unlike Signing. A null value,
										// a missing key or a converted length other than 64 each
										// throws, so a partial key never reaches KeyC.
										if (tmp.Length == 64)
											Array.Copy(tmp, 0, _i2CDs2Data.KeyC, 0, 64);
										else
											throw new ViperException(ErrorCodes.I2CBusTimeout, 
												$"  C Key & Usage unexpected Size - Expected 64 Bytes - Length = {tmp.Length} ");
									}
                                    else
                                    {
                                        throw new ViperException(ErrorCodes.I2CBusTimeout, "  C Key & Usage is null ! ");
                                    }
                                }
                                else
                                {
                                    throw new ViperException(ErrorCodes.I2CBusTimeout, "  C Key & Usage does not exist! ");
                                }
                                break;
							case "SecretAUsage":
                                if (dict.TryGetValue(keyStr, out val))
                                {
									_i2CDs2Data.HmacUsageA = (byte)Convert.ToInt32(val);
                                }
                                else
                                {
                                    throw new ViperException(ErrorCodes.I2CBusTimeout, " Secret A usage does not exist! ");
                                }
								break;
							case "SecretA":
                                if (dict.TryGetValue(keyStr, out val))
                                {
                                    if ((string)val != null)
                                    {
										var tmp = scForm.ConvertHexStringToByteArray((string)val, false);
										// SecretA, SecretB and both partial values follow the same
										// pattern as KeyC, but with an exact length of 32 bytes.
										if (tmp.Length == 32)
											Array.Copy(tmp, 0, _i2CDs2Data.SecretA, 0, 32);
										else
											throw new ViperException(ErrorCodes.I2CBusTimeout, 
												$" Secret A: Unexpected Size - Expected 32 Bytes - Length = {tmp.Length} ");
									}
                                    else
                                    {
                                        throw new ViperException(ErrorCodes.I2CBusTimeout, "  Secret A is null ! ");
                                    }
                                }
                                else
                                {
                                    throw new ViperException(ErrorCodes.I2CBusTimeout, "  Secret A does not exist! ");
                                }
								break;
							case "SecretAPartial":
								if (dict.TryGetValue(keyStr, out val))
								{
									if ((string)val != null)
									{
										var tmp = scForm.ConvertHexStringToByteArray((string)val, false);
										if (tmp.Length == 32)
											Array.Copy(tmp, 0, _i2CDs2Data.SecretPartialA, 0, 32);
										else
											throw new ViperException(ErrorCodes.I2CBusTimeout, 
												$" Secret A Partial: Unexpected Size - Expected 32 Bytes - Length = {tmp.Length} ");
									}
									else
									{
										throw new ViperException(ErrorCodes.I2CBusTimeout, "  Secret A Partial is null ! ");
									}
								}
								else
								{
									throw new ViperException(ErrorCodes.I2CBusTimeout, "  Secret A Partial does not exist! ");
								}
								break;
							case "SecretAMemoryPage":
								if (dict.TryGetValue(keyStr, out val))
								{
									_i2CDs2Data.SecretMemoryPageA = (byte) Convert.ToInt32(val);
								}
								else
								{
									throw new ViperException(ErrorCodes.I2CBusTimeout, 
										" Secret A Memory Page does not exist! ");
								}
								break;
							case "SecretBUsage":
                                if (dict.TryGetValue(keyStr, out val))
                                {
									_i2CDs2Data.HmacUsageB = (byte)Convert.ToInt32(val);
								}
                                else
                                {
                                    throw new ViperException(ErrorCodes.I2CBusTimeout, " Secret B usage does not exist! ");
                                }
								break;
							case "SecretB":
                                if (dict.TryGetValue(keyStr, out val))
                                {
                                    if ((string)val != null)
									{
										var tmp = scForm.ConvertHexStringToByteArray((string)val, false);
										if (tmp.Length == 32)
											Array.Copy(tmp, 0, _i2CDs2Data.SecretB, 0, 32);
										else
											throw new ViperException(ErrorCodes.I2CBusTimeout, 
												$" Secret B: Unexpected Size - Expected 32 Bytes - Length = {tmp.Length} ");
									}
									else
                                    {
                                        throw new ViperException(ErrorCodes.I2CBusTimeout, "  Secret B is null ! ");
                                    }
                                }
                                else
                                {
                                    throw new ViperException(ErrorCodes.I2CBusTimeout, "  Secret B does not exist! ");
                                }
								break;
							case "SecretBPartial":
								if (dict.TryGetValue(keyStr, out val))
								{
									if ((string)val != null)
									{
										var tmp = scForm.ConvertHexStringToByteArray((string)val, false);
										if (tmp.Length == 32)
											Array.Copy(tmp, 0, _i2CDs2Data.SecretPartialB, 0, 32);
										else
											throw new ViperException(ErrorCodes.I2CBusTimeout, 
												$" Secret B Partial: Unexpected Size - Expected 32 Bytes - Length = {tmp.Length} ");
									}
									else
									{
										throw new ViperException(ErrorCodes.I2CBusTimeout, "  Secret B Partial is null ! ");
									}
								}
								else
								{
									throw new ViperException(ErrorCodes.I2CBusTimeout, "  Secret B Partial does not exist! ");
								}
								break;
							case "SecretBMemoryPage":
								if (dict.TryGetValue(keyStr, out val))
								{
									_i2CDs2Data.SecretMemoryPageB = (byte) Convert.ToInt32(val);
								}
								else
								{
									throw new ViperException(ErrorCodes.I2CBusTimeout, 
										" Secret B Memory Page does not exist! ");
								}
								break;
							case "DecrementOnlyCounter":
								if (dict.TryGetValue(keyStr, out val))
								{
									// Values beyond the int range make Convert.ToInt32 throw
									// OverflowException. The int is split by GetByte into four
									// bytes at indexes 0 to 3, since sizeof(byte) is 1, and
									// GetByte decides the byte order.
									int counterValue = Convert.ToInt32(val);
									_i2CDs2Data.DecrementCounter[0] = _i2CDs2Data.GetByte(counterValue, sizeof(byte) * 0);
									_i2CDs2Data.DecrementCounter[1] = _i2CDs2Data.GetByte(counterValue, sizeof(byte) * 1);
									_i2CDs2Data.DecrementCounter[2] = _i2CDs2Data.GetByte(counterValue, sizeof(byte) * 2);
									_i2CDs2Data.DecrementCounter[3] = _i2CDs2Data.GetByte(counterValue, sizeof(byte) * 3);
								}
								else
								{
									throw new ViperException(ErrorCodes.I2CBusTimeout, 
										" Decrement Counter does not exist! ");
								}
								break;

                            // This case is reached only if a key is added to the list above
                            // without a matching case, and such a key is then skipped without
                            // error.
                            default:
                                break;
                        }
                    }
                    // This is set only after every key has been copied, marking the data object as
                    // holding a complete set of appliance values.
                    _i2CDs2Data.Script9Initialized = true;

                }
                else
                    Console.WriteLine(" *** Script 9  already initialized *** ");
            }
            
            return;
        }

        /// <summary>
        ///   Validates operation settings.
        /// </summary>
        /// <param name="errors">Any error messages</param>
        /// <returns>True if there is a validation problem</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Returning false reports no validation problems, because this operation checks no
            // settings.
            return false;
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
        public string Put(String cmd)
        {
            // Put and Get return null, and PutData and GetData return empty arrays, because the
            // operation takes no commands.
            return null;
        }

        /// <summary>
        ///   Ignored
        /// </summary>
        public string Get(String msg)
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
        /// Run reads JobProcess and DutId from these parameters.
        /// </summary>
        private Ds2000Parameters _parms;
        private IAlgoI2CApi _api;
        /// <summary>
        /// Readonly reference to the shared data object; Run reads its Ref and Script9Initialized
        /// and writes every fetched value into it.
        /// </summary>
        private readonly DrarivelDs2Data _i2CDs2Data;

        #endregion
    }
}
