// Stand-in for the framework's SentriX script RPC formatting: a Secure Appliance script call as JSON,
// and its reply parsed back. Written from the algorithm's calls, not the maker's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlgoI2C
{
    /// <summary>
    /// Formats script calls to the Secure Appliance and parses its replies.
    /// </summary>
    public class SentriXScriptRpcFormat
    {
        /// <summary>
        /// Key of the device context in a reply.
        /// </summary>
        public const string DeviceContextKey = "device_context";

        private uint _deviceContext;

        /// <summary>
        /// JSON of a call: the script method and its arguments (none when null).
        /// </summary>
        public byte[] FormatScriptCallArgs(string method, object[] args)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { method, args = args ?? new object[0] }));
        }

        /// <summary>
        /// The flags of a call, with the device context it belongs to.
        /// </summary>
        public string FormatScriptCallFlags(bool openContext, bool closeContext, bool countDevice, uint deviceContext)
        {
            return JsonConvert.SerializeObject(new { openContext, closeContext, countDevice, deviceContext });
        }

        /// <summary>
        /// The reply as a dictionary: nested objects as dictionaries, values as string, long or bool.
        /// </summary>
        public Dictionary<string, object> FormatScriptResponse(byte[] response)
        {
            Dictionary<string, object> reply = ToDictionary(JObject.Parse(Encoding.UTF8.GetString(response)));
            object context;
            _deviceContext = reply.TryGetValue(DeviceContextKey, out context) ? Convert.ToUInt32(context) : 0;
            return reply;
        }

        /// <summary>
        /// The device context of the last reply.
        /// </summary>
        public uint GetDeviceContext()
        {
            return _deviceContext;
        }

        public byte[] ConvertHexStringToByteArray(string hex, bool reverse)
        {
            byte[] bytes = Convert.FromHexString(hex);
            if (reverse)
            {
                Array.Reverse(bytes);
            }
            return bytes;
        }

        public string ConvertByteArrayToHexString(byte[] bytes)
        {
            return Convert.ToHexString(bytes);
        }

        private static Dictionary<string, object> ToDictionary(JObject json)
        {
            return json.Properties().ToDictionary(p => p.Name, p => p.Value is JObject nested ? ToDictionary(nested) : p.Value.ToObject<object>());
        }
    }
}
