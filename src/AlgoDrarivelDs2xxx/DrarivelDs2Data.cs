/*
 * Keeps per-device working buffers for a DS2xxx-style I2C device and runs the device's
 * command/response exchanges over an IAlgoI2CApi FIFO. Init must run first: it stores the API and
 * the certificate size and allocates every buffer, and Reset zeroes only part of them. Most
 * commands write a request made of a command byte, a parameter-count byte and the parameters, then
 * read a short response whose byte 1 is the device result. Transport failures, wrong response
 * lengths and some bad status bytes raise ViperException, with the code chosen per command. The
 * rest are helpers: a CRC-style byte step, hex formatting and hex logging.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using AlgoI2CPhy;
using AlgoFoundation;
using DataIO.Logger;
using Newtonsoft.Json;
using System.Linq;
using ViperExceptions;
using AlgoI2CBasic;

namespace AlgoDrarivelDs2xxx
{
    /// <summary>
    /// This class was created to hold often used binary data for specific DS2XXX Drivers
    /// </summary>
    public class DrarivelDs2Data : MarshalByRefObject
    {
        public DrarivelDs2Algo Ref;

        /// <summary>
        /// Logger object for this class
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        public uint ScriptDeviceContext;
        /// <summary>
        /// All arrays and the API handle stay null until Init is called, so Reset and every device
        /// command depend on Init having run first.
        /// </summary>
        public DrarivelDs2Data(DrarivelDs2Algo classRef)
        {
            IsInitialized = false;
            Script9Initialized = false;
            Ref = classRef;
        }
        public bool Script9Initialized { get; set; }
        public byte[] ScriptProductProperties { get; set; } // we need to store and Verify the Product Properties
        public ErrorCodes CurrentErrorCode { get; set; }
        public bool IsInitialized { get; set; }
        public byte[] OemSigKey { get; set; }
        public byte SigPage1st { get; set; }
        public byte SigPage2nd { get; set; }
        public byte KeyUsageB { get; set; }
        public byte KeyUsageC { get; set; }
        public byte[] KeyC { get; set; }
        public byte HmacUsageA { get; set; }
        public byte[] SecretA { get; set; }
        public byte[] SecretPartialA { get; set; }
        public byte SecretMemoryPageA { get; set; }
        public byte HmacUsageB { get; set; }
        public byte[] SecretB { get; set; }
        public byte[] SecretPartialB { get; set; }
        public byte SecretMemoryPageB { get; set; }
        public byte[] DecrementCounter { get; set; }
        public byte[] PublicKeyA { get; set; }
        public byte[] PublicKeyB { get; set; }
        public byte[] PublicKeyC { get; set; }
        public byte[] RomId { get; set; }
        public byte[] ManufacturerId { get; set; }
        public byte[] CertificateA { get; set; }
        public byte[] ProtectionData { get; set; }
        public byte[] UidData { get; set; }
        public byte[] RndData { get; set; }
        public byte[] SigData { get; set; }
        public byte SecurityEventCounter { get; set; }

        public byte[] VendorCertData { get; set; }
        public byte[] VendorCertMetaData { get; set; }
        public byte[] OemCertData { get; set; }
        public byte[] OemCertMetaData { get; set; }
        public byte[] TempCertData { get; set; }

        public byte[] FinalOemCertData { get; set; }


        public byte[] TempBuffer32Bytes { get; set; }
        public byte[] TempBuffer64Bytes { get; set; }
        private int _certSize;

        /// <summary>
        /// Initializes various DS2xxx specific arrays after API is known.
        /// </summary>
        /// <param name="api"></param>
        /// <param name="certSize"></param>
        public void Init(IAlgoI2CApi api, int certSize)
        {
            // Kept so that Reset clears the four certificate buffers with the same length Init
            // gave them. A negative certSize makes the array allocations below throw
            // OverflowException.
            _certSize = certSize;
            IsInitialized = true;
            _api = api;
            // This is the code thrown when WriteData or ReadData get a status other than 0xAA, so
            // a caller can set it beforehand to report a different failure for the step in
            // progress.
            CurrentErrorCode = ErrorCodes.InvalidScript;
            OemSigKey = new byte[64];
            KeyC = new byte[64];   
            SecretA = new byte[32];
            SecretPartialA = new byte[32];
            SecretB = new byte[32];
            SecretPartialB = new byte[32];
            DecrementCounter = new byte[4];   
            PublicKeyA = new byte[64];
            PublicKeyB = new byte[64];
            PublicKeyC = new byte[64];
            RomId = new byte[8];
            ManufacturerId = new byte[ 2 ];
            CertificateA = new byte[64];
            ProtectionData = new byte[32];
            UidData = new byte[25];
            RndData = new byte[16];
            SigData = new byte[64];
            VendorCertData = new byte[_certSize];
            OemCertData = new byte[_certSize];
            TempCertData = new byte[_certSize];
            FinalOemCertData = new byte[_certSize];
            TempBuffer32Bytes = new byte[32];
            TempBuffer64Bytes = new byte[64];
        }

        /// <summary>
        /// Clears the arrays that can be read from in the script.
        /// </summary>
        public void Reset()
        {
            // The clear lengths are fixed to the sizes Init allocates, so replacing one of these
            // properties with a shorter array makes Array.Clear throw. OemSigKey, KeyC, the
            // secrets, SecretPartialA/B and DecrementCounter are not cleared here.
            Array.Clear(PublicKeyA, 0, 64);
            Array.Clear(PublicKeyB, 0, 64);
            Array.Clear(PublicKeyC, 0, 64);
            Array.Clear(RomId, 0, 8);
            Array.Clear(ManufacturerId, 0, 2);
            Array.Clear(CertificateA, 0, 64);
            Array.Clear(ProtectionData, 0, 32);
            Array.Clear(UidData, 0, 25);
            Array.Clear(RndData, 0, 16);
            Array.Clear(SigData, 0, 64);
            Array.Clear(VendorCertData, 0, _certSize);
            Array.Clear(OemCertData, 0, _certSize);
            Array.Clear(TempCertData, 0, _certSize);
            Array.Clear(FinalOemCertData, 0, _certSize);
            Array.Clear(TempBuffer32Bytes, 0, 32);
            Array.Clear(TempBuffer64Bytes, 0, 64);
        }

        /// <summary>
        /// Sends a 35-byte frame: 0x96, 0x21 (33 = the page byte plus 32 data bytes), the page,
        /// then data[0..31]. Bytes past 32 are never sent. The status byte from the response is
        /// returned.
        /// </summary>
        public byte WriteData(byte[] data, byte pageNumber, uint delay, bool failDevice = true)
        {
            // frist do some basid data checking
            if (data.Length < 32)
            {
                // This check runs before any bus traffic, so a short buffer leaves the device
                // untouched.
                throw new ViperException(ErrorCodes.InvalidScript, $"Data buffer to small - Length:{data.Length} - expected size needs to be at least 32Bytes");
            }

            // we can prepare this outside of the device
            int Length = 32 + 3;
            byte[] request = new byte[Length];
            request[0] = 0x96;
            request[1] = 0x21;
            request[2] = pageNumber;
            Array.Copy(data, 0, request, 3, 32);

            // Write the data to the device
            I2CApiResponseFifo res;
            res = _api.WriteFifoData(0, request, (uint)Length, delay); //Write command length must match length in array
            if (res.Fail)
            {
                throw new ViperException(ErrorCodes.InvalidScript, $"Device Error at page {pageNumber}: {res.ResponseData} - {res.ResponseString}");
            }

            // read the data back from the slave device
            res = _api.ReadFifoData(0, 2);
            // The response must be exactly two bytes, and byte 1 is the status.
            if (res.Fail || res.ResponseData.Length != 2)
            {
                throw new ViperException(ErrorCodes.InvalidScript, $"Write Data Error - Read Fifo Failed {pageNumber}: {res.ResponseData} - {res.ResponseString}");
            }

            // The non-short-circuit & evaluates both sides. When failDevice is false, a status
            // other than 0xAA is returned to the caller instead of thrown.
            if (!(res.ResponseData[1] == 0xAA) & failDevice)
            {
                throw new ViperException(CurrentErrorCode, $"Write Data Error at page: {pageNumber} - Unexpected Status: {res.ResponseData[1]} ");
            }
            return (res.ResponseData[1]);
        }

        /// <summary>
        /// The frame is 0x87, a length byte and the data. The length byte holds data.Length modulo
        /// 256, so 40 bytes gives 0x28. Nothing is read back, and the method returns 0 whenever the
        /// write succeeds.
        /// </summary>
        public byte WriteBuffer(byte[] data)
        {
            byte[] request = new byte[2 + data.Length];
            request[0] = 0x87;
            request[1] = (byte)data.Length;
            Array.Copy(data, 0, request, 2, data.Length);

            // Write the data to the device
            if (_api.WriteFifoData(0, request, (uint)request.Length, 0, 0).Fail) //Write command length must match length in array
            {
                throw new ViperException(ErrorCodes.InvalidScript, "Write Buffer Error - the device did not take the buffer");
            }

            return 0;
        }

        /// <summary>
        /// Sends 0x69, 0x01 and the page, then expects 34 bytes back: byte 1 is the status and
        /// bytes 2 to 33 are the page contents. Byte 0 is not checked. If any check throws, data
        /// stays null.
        /// </summary>
        public byte ReadData(out byte[] data, byte pageNumber, uint delay)
        {
            data = null;
            // start with command to begin read
            byte[] request = { 0x69, 0x01, pageNumber };
            // Write the data to the device

            I2CApiResponseFifo res = _api.WriteFifoData(0, request, 3, delay); //Write command length must match length in array
            if (res.Fail)
            {
                throw new ViperException(ErrorCodes.InvalidScript, $"Read Data Command Error at page {pageNumber}: {res.ResponseData} - {res.ResponseString}");
            }

            // now read the data back from the slave device
            res = _api.ReadFifoData(0, 34);
            if (res.Fail)
            {
                throw new ViperException(ErrorCodes.InvalidScript, $"Read Data Error - Read Fifo Failed {pageNumber}: {res.ResponseData} - {res.ResponseString}");
            }

            if (res.ResponseData.Length != 34)
            {
                throw new ViperException(ErrorCodes.InvalidScript, $"Read Data Error - Unexpected Length {pageNumber}: {res.ResponseData} - {res.ResponseString}");
            }
            if (res.ResponseData[1] != 0xAA)
            {
                throw new ViperException(CurrentErrorCode, $"Read Data Error at page: {pageNumber} - Unexpected Status: {res.ResponseData[1]} ");
            }

            // Only the 32 payload bytes are returned, without the two leading response bytes.
            data = new byte[32];
            Array.Copy(res.ResponseData, 2, data, 0, 32);

            return (res.ResponseData[1]);
        }

        /// <summary>
        /// Sends the single byte 0x5A, but the result of that write is not checked. It then reads
        /// length + 1 bytes and hands back the whole response, leading byte included, so a caller
        /// asking for 32 gets a 33-byte array. The method returns 0 on success.
        /// </summary>
        public byte ReadBuffer(out byte[] data, uint length)
        {
            byte[] request = new byte[1];
            request[0] = 0x5A;

            // Write the data to the device
            _api.WriteFifoData(0, request, 1, 0, 0);

            // now read the data back from the slave device
            I2CApiResponseFifo res = _api.ReadFifoData(0, length + 1);
            if (res.Fail)
            {
                throw new ViperException(ErrorCodes.InvalidScript, $"Read Buffer Error - Read Fifo Failed: {res.ResponseData} - {res.ResponseString}");
            }
            data = res.ResponseData;

            return 0;
        }

        /// <summary>
        /// Sends 0xAA, 0x01 and the page, then returns byte 1 of the two-byte response unchecked.
        /// Judging that protection byte is left to the caller.
        /// </summary>
        public byte ReadPageProtection(byte pageNumber, uint delay)
        {
            // start with command to begin read
            byte[] request = { 0xAA, 0x01, pageNumber };
            // Write the data to the device

            I2CApiResponseFifo res = _api.WriteFifoData(0, request, 3, delay); //Write command length must match length in array
            if (res.Fail)
            {
                throw new ViperException(ErrorCodes.InvalidScript, $"Read Page Protection Error at page {pageNumber}: {res.ResponseData} - {res.ResponseString}");
            }

            // now read the data back from the slave device
            res = _api.ReadFifoData(0, 2);
            if (res.Fail)
            {
                throw new ViperException(ErrorCodes.InvalidScript, $"Read Page Protection Error - Read Fifo Failed {pageNumber}: {res.ResponseData} - {res.ResponseString}");
            }

            if (res.ResponseData.Length != 2)
            {
                throw new ViperException(ErrorCodes.InvalidScript, $"Read Page Protection Error - Unexpected Length {pageNumber}: {res.ResponseData} - {res.ResponseString}");
            }

            return res.ResponseData[1];
        }

        /// <summary>
        /// Sends 0xC3, 0x02, the page and the parameter. Byte 1 of the reply is returned without
        /// being compared to 0xAA, unlike WriteData.
        /// </summary>
        public byte SetPageProtection(byte pageNumber, byte parameter, uint delay)
        {
            // start with command to begin read
            byte[] request = { 0xC3, 0x02, pageNumber, parameter };
            // Write the data to the device

            I2CApiResponseFifo res = _api.WriteFifoData(0, request, 4, delay); //Write command length must match length in array
            if (res.Fail)
            {
                throw new ViperException(ErrorCodes.InvalidScript, $"Set Page Protection Error at page {pageNumber}: {res.ResponseData} - {res.ResponseString}");
            }

            // now read the data back from the slave device
            res = _api.ReadFifoData(0, 2);
            if (res.Fail)
            {
                throw new ViperException(ErrorCodes.InvalidScript, $"Set Page Protection Error - Read Fifo Failed {pageNumber}: {res.ResponseData} - {res.ResponseString}");
            }

            if (res.ResponseData.Length != 2)
            {
                throw new ViperException(ErrorCodes.InvalidScript, $"Read Page Protection Error - Unexpected Length {pageNumber}: {res.ResponseData} - {res.ResponseString}");
            }

            return res.ResponseData[1];
        }

        /// <summary>
        /// Sends 0xCB, 0x01 and keyParameter, and passes the same delay to the read as well as the
        /// write. The device result comes back through retValue, while the return value is 0
        /// whenever no exception is thrown.
        /// </summary>
        public byte CreateKeyPair(out byte retValue , byte keyParameter, uint delay)
        {
            // start with command to begin read
            byte[] request = { 0xCB, 0x01, keyParameter };

            // Write the command to create the key pair
            I2CApiResponseFifo res;
            res = _api.WriteFifoData(0, request, 3, delay); //Write command length must match length in array
            if (res.Fail)
            {
                throw new ViperException(ErrorCodes.KeyGenerationFailure, $" Unable to create Key Pair {keyParameter}: {res.ResponseData} - {res.ResponseString}" );
            }

            // now read the response from the slave device
            res = _api.ReadFifoData(0, 2, 0, delay); // maybe we should not need the delay here
            if (res.Fail || res.ResponseData.Length !=2)
            {
                throw new ViperException(ErrorCodes.KeyGenerationFailure, $" Unable to get status after creating Key Pair Parameter{keyParameter}: Return.Length:{res.ResponseData.Length} - {res.ResponseString}"  );
            }
            // Byte 0 is the count of result bytes that follow, and exactly one is accepted.
            if (res.ResponseData[0]  != 1)
            {
                throw new ViperException(ErrorCodes.KeyGenerationFailure, $" Invalid Response data format - Length is not '1' - Length {res.ResponseData[0]}" );
            }
            retValue =res.ResponseData[1];
            return 0; // Indicate success
        }

        /// <summary>
        /// Sends 0xD2, 0x01 and count, but always reads 34 bytes. It then copies count bytes
        /// starting at index 1 and returns byte 0. With the default of 32, bytes 1 to 32 are
        /// copied. A count of more than 33, or a shorter reply, makes Array.Copy throw.
        /// </summary>
        public byte GetRngFromChip(out byte[] data, uint delay, byte count = 32)
        {
            data = null;
            // start with command to read random numbers
            byte[] request = { 0xD2, 0x01, count };

            // Write the data to the device
            I2CApiResponseFifo res;
            res = _api.WriteFifoData(0, request, 3, delay); //Write command length must match length in array
            if (res.Fail)
            {
                throw new ViperException(ErrorCodes.RngError, $"Device RNG Read D2 Error at page {count}: {res.ResponseData} - {res.ResponseString}");
            }

            // now read the data back from the slave device
            res = _api.ReadFifoData(0, 34);
            if (res.Fail)
            {
                throw new ViperException(ErrorCodes.RngError, $"Device RNG RD D2 Error {count}: {res.ResponseData} - {res.ResponseString}");
            }

            data = new byte[count];
            Array.Copy(res.ResponseData,1,data,0,count);
            return res.ResponseData[0];
        }

        public byte GenerateSecret(out byte[] data, byte secret, byte auxPage, uint delay)
        {

            // The fourth byte is always 0. A nonzero secret adds 0x50 to the auxPage byte, so
            // auxPage 0x02 becomes 0x52. The byte addition wraps, so 0xC0 becomes 0x10.
            byte[] request = { 0x3C, 0x02, auxPage, 0 };
            if( secret != 0 )
                request[ 2 ] += 0x50;

            // Write the data to the device
            I2CApiResponseFifo res;
            res = _api.WriteFifoData(0, request, 4, delay); //Write command length must match length in array
            if (res.Fail)
            {
                throw new ViperException(ErrorCodes.ProtectionDataGeneratorFailure, $"Device Secret Comput/Lock Error {ConvertByteToString(request)}: {res.ResponseData} - {res.ResponseString}");
            }

            // now read the data back from the slave device
            res = _api.ReadFifoData(0, 2);
            if (res.Fail)
            {
                throw new ViperException(ErrorCodes.ProtectionDataGeneratorFailure, $"Device Error at Buffer {auxPage}: {res.ResponseData} - {res.ResponseString}");
            }

            // The whole raw response is handed back, and byte 1 is returned as the status.
            data = res.ResponseData;
            return data[1];
        }


        /// <summary>
        /// Folds one byte into a 16-bit running value. It is equivalent to d = (seed^c)&amp;0xFF; d
        /// ^= (d&lt;&lt;4)&amp;0xFF; result = (d&lt;&lt;8) ^ (d&lt;&lt;3) ^ (d&gt;&gt;4) ^
        /// (seed&gt;&gt;8). For example, seed 0xFFFF and c 0x00 give d = 0x0F and a result of
        /// 0x0F87. The result is not masked, so a seed above 0xFFFF carries its upper bits into the
        /// result.
        /// </summary>
        public uint CalcFast(uint seed, byte c)
        {
            uint newData = (seed ^ c)&0xFF;  // & low byte

            uint temp = (newData & 0x0F);
            uint shiftTemp = (temp << 4) ^ newData;

            uint retValue = shiftTemp >> 4;

            return (((((shiftTemp << 1) ^ retValue) << 4) ^ temp) << 3) ^ retValue ^ (seed >> 8);
        }

        public byte CheckErrorRegister()
        {
            // for now we just return 0 - I see no reason why we need this one
            return 0;
        }

        /// <summary>
        /// Returns the digest as uppercase hex pairs joined by dashes, such as "AB-01-...". The
        /// algorithm instance stays owned by the caller.
        /// </summary>
        public string ComputeHash(byte[] inputBytes, HashAlgorithm algorithm)
        {
            return BitConverter.ToString(algorithm.ComputeHash(inputBytes));
        }

        /// <summary>
        /// Like TranslateMetaData and TranslateErrorCode below, this returns an empty string for
        /// every input.
        /// </summary>
        public string TranslateAccessState(byte inputBytes)
        {
            return "";
        }

        public string TranslateMetaData(byte inputBytes)
        {
            return "";
        }

        public string TranslateErrorCode(byte inputBytes)
        {
            return "";
        }

        /// <summary>
        /// Assigned only by Init. Every device command dereferences it.
        /// </summary>
        private IAlgoI2CApi _api;



        /// <summary>
        /// Writes each byte as a space followed by two uppercase hex digits, so {0x3C, 0x02}
        /// becomes " 3C 02" with a leading space. GenerateSecret uses it in its error message.
        /// </summary>
        public string ConvertByteToString(byte[] buffer)
        {
            StringBuilder stringData = new StringBuilder();
            foreach (byte a in buffer)
            {
                stringData.Append(string.Format(" {0:X2}", a));
            }
            return stringData.ToString();
        }

        /// <summary>
        /// Logs the bytes as hex in lines of 32 bytes each, with startText prefixed only to the
        /// first line. For 40 bytes, the first line is startText plus 32 bytes and the second line
        /// holds the last 8.
        /// </summary>
        public void WriteBufferToLogFile(string startText, byte[] buffer)
        {
            var count = 0;

            StringBuilder stringData = new StringBuilder();
            stringData.Append(startText);
            if (buffer != null)
            {
                foreach (byte a in buffer)
                {
                    stringData.Append(string.Format("{0:X2} ", a));
                    count++;
                    if (count % 32 == 0)
                    {
                        Logger.Info(stringData.ToString());
                        stringData = new StringBuilder();
                    }
                }
            }
            // This flushes a partial last line. It skips the flush when the count is an exact
            // multiple of 32, including a null or empty buffer, so startText alone is never
            // logged.
            if (count % 32 != 0)
            {
                Logger.Info(stringData.ToString());
            }
        }

        /// <summary>
        /// byteCnt 0 selects the least significant byte, so value 0x12345678 with byteCnt 1 gives
        /// 0x56. C# masks a long shift count to its low 6 bits, so byteCnt 8 shifts by 0 and
        /// returns byte 0 again.
        /// </summary>
        public byte GetByte(long value, long byteCnt)
        {
            return (byte)((value >> (int)(8 * byteCnt)) & 0xFF);
        }
    }
}
