/*
 * Tests the operations that need the appliance: the algorithm gets product data through its
 * ProvideChipData delegate from an appliance built from the example product JSON. Appliance writes
 * a product object to a temporary file, constructs from that path and deletes the file. Connect
 * reuses the chip-test Connect and then wires the delegate. RunKeyA runs product properties,
 * device info and then the key A and certificate operation in that order; job process 2 writes,
 * while 3 checks an already programmed chip.
 */
using System;
using System.IO;
using System.Linq;
using AlgoI2C;
using DataIO.Viper.DriverInterface.Device;
using Newtonsoft.Json.Linq;
using ViperExceptions;
using Xunit;

namespace AlgoDrarivelDs2xxx.Tests
{
    /// <summary>
    /// Product properties and key A's certificate, through the algorithm's operations, the chip stand-in and the appliance stand-in.
    /// </summary>
    public class SecureApplianceTests
    {
        /// <summary>
        /// Parsed once and shared by all tests; a test that changes values works on a DeepClone.
        /// </summary>
        private static readonly JObject Product = JObject.Parse(File.ReadAllText("example/product.json"));

        private static SentriXSecureAppliance Appliance(JObject product)
        {
            // The file is deleted straight after construction and the appliance is still used
            // afterwards, so the constructor must read the product data right away.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, product.ToString());
            var appliance = new SentriXSecureAppliance(file);
            File.Delete(file);
            return appliance;
        }

        private static DrarivelDs2Algo Connect(int jobProcess, SimulatedDs2Chip chip, SentriXSecureAppliance appliance)
        {
            DrarivelDs2Algo algo = ChipOperationTests.Connect("DS28C36", jobProcess, chip);
            // The delegate is set after Init and power-up, which do not use it; only the
            // operations run later call it.
            algo.ProvideChipData = appliance.ProvideChipData;
            return algo;
        }

        /// <summary>
        /// Product properties, device info, then key A and its certificate.
        /// </summary>
        private static DrarivelDs2Algo RunKeyA(int jobProcess, SimulatedDs2Chip chip, SentriXSecureAppliance appliance)
        {
            DrarivelDs2Algo algo = Connect(jobProcess, chip, appliance);
            algo.PreRegionOperations[0].Run();
            algo.PostRegionOperationsSet2[0].Run();
            // The key A operation is looked up by type, and the test fails unless exactly one
            // operation has that type.
            algo.PostRegionOperationsSet2.OfType<DrarivelDs2GenKeyGetSig>().Single().Run();
            return algo;
        }

        private static byte[] Hex(string property)
        {
            // Decodes a product property from hex; Convert.FromHexString throws on odd length or
            // non-hex characters.
            return Convert.FromHexString((string)Product[property]);
        }

        [Fact]
        public void ProductPropertiesFillTheDataObject()
        {
            DrarivelDs2Algo algo = Connect(2, ChipOperationTests.Chip(0x36, 0x4C), Appliance(Product));

            algo.PreRegionOperations[0].Run();

            DrarivelDs2Data data = algo.DrarivelDs2Data;
            Assert.True(data.Script9Initialized);
            Assert.Equal((0, 1), (data.SigPage1st, data.SigPage2nd));
            Assert.Equal((1, 2, 1, 2), (data.KeyUsageB, data.KeyUsageC, data.HmacUsageA, data.HmacUsageB));
            Assert.Equal((4, 4), (data.SecretMemoryPageA, data.SecretMemoryPageB));
            Assert.Equal(Hex("Signing"), data.OemSigKey);
            Assert.Equal(Hex("KeyC"), data.KeyC);
            Assert.Equal(new[] { Hex("SecretA"), Hex("SecretAPartial"), Hex("SecretB"), Hex("SecretBPartial") }, new[] { data.SecretA, data.SecretPartialA, data.SecretB, data.SecretPartialB });
            // The counter comes from the product file as these four bytes.
            Assert.Equal(new byte[] { 0xA0, 0x86, 0x01, 0x00 }, data.DecrementCounter);
        }

        [Theory]
        [InlineData("KeyC", 32, "C Key & Usage unexpected Size - Expected 64 Bytes - Length = 32")]
        [InlineData("SecretA", 31, "Secret A: Unexpected Size - Expected 32 Bytes - Length = 31")]
        [InlineData("SecretBMemoryPage", -1, "Secret B Memory Page does not exist!")]
        public void ProductValueMissingOrOfTheWrongSizeIsRefused(string property, int size, string message)
        {
            // Works on a clone so the shared Product stays untouched for other tests.
            JObject product = (JObject)Product.DeepClone();
            if (size < 0)
            {
                product.Remove(property);
            }
            else
            {
                // 2 × size 'A' characters decode to size bytes, so size 32 gives 64 characters and
                // 32 bytes, and the size check rejects it.
                product[property] = new string('A', 2 * size);
            }
            DrarivelDs2Algo algo = Connect(2, ChipOperationTests.Chip(0x36, 0x4C), Appliance(product));

            var error = Assert.Throws<ViperException>(() => algo.PreRegionOperations[0].Run());

            // Refused product values are expected to carry the I2CBusTimeout error code.
            Assert.Equal(ErrorCodes.I2CBusTimeout, error.ErrorCode);
            Assert.Contains(message, error.Message);
        }

        [Fact]
        public void ProductPropertiesWithoutApplianceFail()
        {
            // Without ProvideChipData, reading the product properties fails with a silicon error.
            DrarivelDs2Algo algo = ChipOperationTests.Connect("DS28C36", 2, ChipOperationTests.Chip(0x36, 0x4C));

            var error = Assert.Throws<ViperException>(() => algo.PreRegionOperations[0].Run());

            Assert.Equal(ErrorCodes.SiliconError, error.ErrorCode);
        }

        [Fact]
        public void KeyACertificateIsWrittenProtectedAndVerified()
        {
            SimulatedDs2Chip chip = ChipOperationTests.Chip(0x36, 0x4C);
            SentriXSecureAppliance appliance = Appliance(Product);

            DrarivelDs2Data data = RunKeyA(2, chip, appliance).DrarivelDs2Data;

            // Public key A is read back from pages 16–17, and the private part has filled page 22.
            Assert.Equal(chip.Pages[16].Concat(chip.Pages[17]), data.PublicKeyA);
            Assert.False(chip.Pages[22].All(b => b == 0xFF));
            // The certificate fills pages 0–1 and both pages are locked with 0x02.
            Assert.Equal(data.CertificateA, chip.Pages[0].Concat(chip.Pages[1]));
            Assert.Equal((0x02, 0x02), (chip.Protection[0], chip.Protection[1]));

            // A checking run on the same chip passes against the stored certificate.
            RunKeyA(3, chip, appliance);

            // Flipping one bit of page 1 byte 7 corrupts the certificate, so the next check fails
            // with TestNumberFailed.
            chip.Pages[1][7] ^= 0x01;
            var error = Assert.Throws<ViperException>(() => RunKeyA(3, chip, appliance));
            Assert.Equal(ErrorCodes.TestNumberFailed, error.ErrorCode);
        }

        [Fact]
        public void KeyAStopsBeforeWritingWhenASignaturePageIsLocked()
        {
            SimulatedDs2Chip chip = ChipOperationTests.Chip(0x36, 0x4C);
            // Locking signature page 1 beforehand makes the operation stop before it writes
            // anything.
            chip.Protection[1] = 0x02;

            var error = Assert.Throws<ViperException>(() => RunKeyA(2, chip, Appliance(Product)));

            Assert.Equal(ErrorCodes.CommentWriterFailure, error.ErrorCode);
            Assert.Contains("Page 1 is already locked", error.Message);
            // No key, private-part or certificate page was written, so the lock check runs before
            // key A is created.
            Assert.All(new[] { 0, 1, 16, 17, 22 }, page => Assert.True(chip.Pages[page].All(b => b == 0xFF)));
        }
    }
}
