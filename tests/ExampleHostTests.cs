/*
 * Runs whole actions through the example Host, which loads a job JSON and the product JSON from
 * the example folder and writes its log into a StringWriter. Each test builds a host, calls Run
 * with action strings such as "program", "read", "verify" or "job=3", then inspects the chip
 * behind host.Port and the JSON on the last "CollectDeviceInfo: " log line. Spaced formats chip
 * bytes in the same " XX" form the logged device info uses, so expected strings come straight from
 * chip pages.
 */
using System.IO;
using System.Linq;
using AlgoDrarivelDs2xxx.Example;
using DataIO.Viper.DriverInterface.Device;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlgoDrarivelDs2xxx.Tests
{
    /// <summary>
    /// Whole actions through the example, the host's part that joins the algorithm, the chip and the appliance.
    /// </summary>
    public class ExampleHostTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test sees only its own log.
        /// </summary>
        private readonly StringWriter _output = new StringWriter();

        /// <summary>
        /// When settings are given they replace the job's whole "Settings" object, which lets a
        /// test inject a bad configuration.
        /// </summary>
        private Host Host(string jobFile, string settings = null)
        {
            JObject job = JObject.Parse(File.ReadAllText("example/" + jobFile));
            if (settings != null)
            {
                job["Settings"] = JObject.Parse(settings);
            }
            return new Host(job, "example/product.json", _output);
        }

        private JObject DeviceInfo()
        {
            // Takes the last matching line, so a later device-info report replaces an earlier one;
            // Substring(19) skips the 19-character prefix "CollectDeviceInfo: ". Last throws if no
            // such line was logged.
            return JObject.Parse(_output.ToString().Split('\n').Last(line => line.StartsWith("CollectDeviceInfo: ")).Substring(19));
        }

        private static string Spaced(params byte[][] pages)
        {
            // Each byte becomes a space and two uppercase hex digits, and pages are joined in
            // order, so {0x0A, 0xFF} gives " 0A FF".
            return string.Concat(pages.SelectMany(page => page).Select(b => $" {b:X2}"));
        }

        [Fact]
        public void Ds28C36IsProvisionedThenVerified()
        {
            Host host = Host("ds28c36.json");

            // The log is passed as the assertion message so that a failing run shows what the host
            // printed.
            Assert.True(host.Run("program"), _output.ToString());

            SimulatedDs2Chip chip = host.Port.Chip;
            JObject info = DeviceInfo();
            Assert.Equal(Spaced(chip.Pages[28].Skip(24).ToArray()), (string)info["Param"]["Rn"]);
            Assert.Equal(Spaced(chip.Pages[16], chip.Pages[17]), (string)info["Cert"]["PubKeyA"]);
            Assert.Equal(Spaced(chip.Pages[18], chip.Pages[19]), (string)info["Cert"]["PubKeyB"]);
            Assert.Equal(Spaced(chip.Pages[0], chip.Pages[1]), (string)info["Cert"]["Cert"]);
            Assert.Equal(Spaced(chip.Protection), (string)info["Cert"]["ProtectionData"]);
            Assert.Equal(new byte[] { 0x02, 0x02, 0x00, 0x02 }, chip.Protection.Take(4));
            // Secret A and key B are locked, secret B is not, and the supplied key C gets 0x23.
            Assert.Equal((0x02, 0x00, 0x02, 0x23), (chip.Protection[25], chip.Protection[26], chip.Protection[18], chip.Protection[20]));

            // The checking job then verifies the programmed chip, and no step may log FAILED.
            Assert.True(host.Run("job=3"));
            Assert.True(host.Run("verify"), _output.ToString());
            Assert.DoesNotContain("FAILED", _output.ToString());
        }

        [Fact]
        public void Ds2AlgorithmWritesAndVerifiesTheCertificateAndReportsIt()
        {
            Host host = Host("ds2.json");

            Assert.True(host.Run("program"), _output.ToString());

            SimulatedDs2Chip chip = host.Port.Chip;
            JObject info = DeviceInfo();
            Assert.Equal(Spaced(chip.Pages[28].Skip(24).ToArray()), (string)info["kwargs"]["MemoryMapCustomer"]);
            Assert.Equal(Spaced(chip.Pages[0], chip.Pages[1]), (string)info["debug"]["OemCert"]);
            // Pages 0 and 1 must differ, so the certificate's two halves were not written from the
            // same 32 bytes.
            Assert.NotEqual(chip.Pages[0], chip.Pages[1]);
            Assert.Equal((0x02, 0x02), (chip.Protection[0], chip.Protection[1]));
        }

        [Fact]
        public void Ds2476PagesAreProgrammedThenRead()
        {
            Host host = Host("ds2476.json");

            Assert.True(host.Run("program"), _output.ToString());
            Assert.True(host.Run("read"), _output.ToString());

            string[] lines = _output.ToString().Split('\n').Select(line => line.Trim()).ToArray();
            // The job file's Pages object maps page names to hex values, and after "read" each one
            // must appear as a "name: value" log line.
            JObject pages = JObject.Parse(File.ReadAllText("example/ds2476.json"))["Pages"].Value<JObject>();
            Assert.All(pages.Properties(), page => Assert.Contains(page.Name + ": " + page.Value, lines));
            // Page 2 is not listed in the job and reads back as 64 F characters, that is 32 bytes
            // of 0xFF.
            Assert.Contains("Page 2: " + new string('F', 64), lines);
            Assert.Equal(0x06, host.Port.Chip.Protection[5]);
            Assert.Equal(Spaced(host.Port.Chip.Pages[28].Skip(24).ToArray()), (string)DeviceInfo()["Param"]["Rn"]);
            Assert.Equal(Spaced(host.Port.Chip.Protection), (string)DeviceInfo()["Cert"]["ProtectionData"]);
        }

        [Fact]
        public void InvalidProtectionIsReportedAndNothingIsWritten()
        {
            // Enabling ECH on page 2 without ECW is refused by validation.
            Host host = Host("ds28c36.json", "{ 'Page 2': { 'EnableEch': true } }");

            Assert.False(host.Run("program"));

            Assert.Contains("Validation error: Invalid Protection Configuration on Page 2 - ECH is enabled while ECW is not enabled.", _output.ToString());
            // Validation happens before any write: the first 28 pages stay erased and no
            // protection byte is set.
            Assert.All(host.Port.Chip.Pages.Take(28), page => Assert.All(page, b => Assert.Equal(0xFF, b)));
            Assert.All(host.Port.Chip.Protection, protection => Assert.Equal(0, protection));
        }

        [Fact]
        public void VerifyOfABlankChipEndsWithExitCodeOne()
        {
            // Main takes the job file, the product file and then the actions; verifying a fresh,
            // blank chip returns exit code 1.
            Assert.Equal(1, AlgoDrarivelDs2xxx.Example.Host.Main(new[] { "example/ds28c36.json", "example/product.json", "job=3", "verify" }));
        }
    }
}
