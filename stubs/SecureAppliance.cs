// Stand-in for the SentriX Secure Appliance, a server that cannot be had here. It answers the
// guardian script calls of the algorithm: get_properties from a product definition file, and
// program / verify of key A's certificate, signed and checked with its own P-256 key.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace AlgoI2C
{
    /// <summary>
    /// Secure Appliance replacement: one product definition and one signing key.
    /// </summary>
    public class SentriXSecureAppliance
    {
        private readonly JObject _product;
        private readonly ECDsa _signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        private uint _deviceContext;

        /// <summary>
        /// Loads the product definition (the properties that get_properties gives).
        /// </summary>
        public SentriXSecureAppliance(string productDefinitionFile)
        {
            _product = JObject.Parse(File.ReadAllText(productDefinitionFile));
        }

        /// <summary>
        /// Answers a script call as BasicI2CAlgo.InvokeProvideChipData hands it on.
        /// </summary>
        public byte[] ProvideChipData(int dutId, string callType, string flags, byte[] request)
        {
            if (callType != "guardian-script-call")
            {
                return null;
            }

            JObject call = JObject.Parse(Encoding.UTF8.GetString(request));
            byte[][] args = call["args"].Select(arg => Convert.FromHexString((string)arg)).ToArray();
            JObject reply = new JObject();
            switch ((string)call["method"])
            {
                case "get_properties":
                    reply["kwargs"] = _product;
                    break;
                case "program": // ROM ID, manufacturer ID, public key A
                    reply[SentriXScriptRpcFormat.DeviceContextKey] = ++_deviceContext;
                    reply["kwargs"] = new JObject { ["Signature"] = Convert.ToHexString(_signingKey.SignData(args.SelectMany(a => a).ToArray(), HashAlgorithmName.SHA256)) };
                    break;
                case "verify": // ROM ID, manufacturer ID, public key A, signature
                    byte[] signed = args.Take(3).SelectMany(a => a).ToArray();
                    reply["kwargs"] = new JObject { ["Verified"] = _signingKey.VerifyData(signed, args[3], HashAlgorithmName.SHA256) };
                    break;
                default:
                    reply["err_no"] = 1;
                    reply["err_msg"] = "unknown script method " + call["method"];
                    break;
            }
            return Encoding.UTF8.GetBytes(reply.ToString());
        }
    }
}
