/*
 * Builds the base algorithm and its DS28C36 and DS2476 subclasses, mostly with Init run, and
 * checks what they expose without any chip. No test here sets I2CApi or ProvideChipData. The tests
 * cover identity, the operation chains Init builds, Validate's page-protection rules, Put's
 * commands and which job processes enable security programming.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoDrarivelDs2xxx.DS2476;
using AlgoDrarivelDs2xxx.DS28C36;
using DataIO.Viper.DriverInterface.Driver;
using Xunit;

namespace AlgoDrarivelDs2xxx.Tests
{
    /// <summary>
    /// The jobs that need no chip: identity, Init, Validate, Put and the job process.
    /// </summary>
    public class AlgorithmSetupTests
    {
        /// <summary>
        /// Any name other than "DS28C36" or "DS2476" gives the base DrarivelDs2Algo. The job
        /// process is cast to the enum unchecked, and the default 2 is what the Put test later
        /// reads back from Ds2Para.JobProcess.
        /// </summary>
        public static DrarivelDs2Algo Create(string algorithm, int jobProcess = 2)
        {
            DrarivelDs2Algo algo = algorithm == "DS28C36" ? new DrarivelDs28C36Algo() : algorithm == "DS2476" ? new DrarivelDs2476Algo() : new DrarivelDs2Algo();
            algo.JobProcessEnum = (DrarivelDs2Algo.JobProgVerifyProcessDs2)jobProcess;
            return algo;
        }

        /// <summary>
        /// Init runs once on a fresh instance, so each test starts from the chains that Init alone
        /// builds.
        /// </summary>
        private static DrarivelDs2Algo CreateInitialized(string algorithm, int jobProcess = 2)
        {
            DrarivelDs2Algo algo = Create(algorithm, jobProcess);
            algo.Init();
            return algo;
        }

        /// <summary>
        /// Chains are compared by runtime class name, so an operation in a chain shows under its
        /// own class name rather than a base's.
        /// </summary>
        private static string[] TypeNames(IEnumerable<object> operations)
        {
            return operations.Select(operation => operation.GetType().Name).ToArray();
        }

        [Fact]
        public void EachAlgorithmHasItsIdentityAndItsOwnDriverId()
        {
            // The base algorithm reports the DS2476 menu and part names but Alpha status. Distinct
            // driver ids need at least one of the four packed numbers to differ: flavors 1 and 2
            // with the rest equal give ids that differ only in the lowest byte.
            DrarivelDs2Algo[] algos = { CreateInitialized("DS2"), CreateInitialized("DS28C36"), CreateInitialized("DS2476") };

            Assert.Equal(new[] { "DS2476", "DS28C36", "DS2476" }, algos.Select(algo => algo.DeviceMenuName));
            Assert.Equal(new[] { "DS2476", "DS28C36", "DS2476" }, algos.Select(algo => algo.PartNames.Single()));
            Assert.All(algos, algo => Assert.Equal("320101", algo.AdapterIds.Single()));
            Assert.All(algos, algo => Assert.Equal("Maxim Secure Element", algo.Name));
            Assert.Equal(new[] { DriverReleaseStatus.Alpha, DriverReleaseStatus.Production, DriverReleaseStatus.Production }, algos.Select(algo => algo.ReleaseStatus));
            Assert.Equal(3, algos.Select(algo => algo.DriverId).Distinct().Count());
        }

        [Theory]
        [InlineData("DS28C36", "DrarivelDs2CollectDeviceInfo")]
        [InlineData("DS2476", "DrarivelDs2476EnterProgMode")]
        public void InitJoinsSixteenPagesAndThePostRegionChain(string algorithm, string deviceInfoOperation)
        {
            DrarivelDs2Algo algo = CreateInitialized(algorithm);

            // Both subclasses build the same chains, except for the first operation of Set2.
            Assert.Equal(new[] { "DrarivelDs28C36GetParameterFromSecureAppliance" }, TypeNames(algo.PreRegionOperations));
            Assert.Equal(Enumerable.Range(0, 16).Select(page => "Page " + page), algo.MemoryRegions.Select(region => region.Name));
            Assert.All(algo.MemoryRegions, region => Assert.Equal(new[] { "Program", "Read", "Verify" }, region.Operations.Select(operation => operation.Name)));
            // One protection operation per data page 0 to 15, in page order.
            Assert.Equal(Enumerable.Range(0, 16).Select(page => "Set page protection Page: " + page), algo.PostRegionOperations.Select(operation => operation.Name));
            Assert.Equal(new[] { deviceInfoOperation, "DrarivelDs2HmacHandlingA", "DrarivelDs2HmacHandlingB", "DrarivelDs2GenKeyGetSig", "DrarivelDs2KeyB", "DrarivelDs2KeyC", "DrarivelDs2DecrementCounter", "DrarivelDs2CollectDeviceInfo" },
                TypeNames(algo.PostRegionOperationsSet2));
        }

        [Fact]
        public void InitOfTheDs2AlgorithmJoinsItsPreRegionChain()
        {
            DrarivelDs2Algo algo = CreateInitialized("DS2");

            // The base algorithm runs device info and key generation before any region, and it has
            // no regions at all.
            Assert.Equal(new[] { "DrarivelDs28C36GetParameterFromSecureAppliance", "DrarivelDs2CollectDeviceInfo", "DrarivelDs2GenKeyGetSig" }, TypeNames(algo.PreRegionOperations));
            Assert.Empty(algo.MemoryRegions);
            Assert.NotNull(algo.PowerUp);
            Assert.NotNull(algo.PowerDown);
        }

        [Theory]
        [InlineData(false, true, false, false, "ECH is enabled while ECW is not enabled")]
        [InlineData(true, false, true, false, "APH is enabled while ECW is also enabled")]
        [InlineData(true, false, false, true, "EPH is enabled while ECW is also enabled")]
        [InlineData(true, true, false, false, null)]
        public void ValidateReportsInvalidPageProtectionCombinations(bool ecw, bool ech, bool aph, bool eph, string error)
        {
            DrarivelDs2Algo algo = CreateInitialized("DS28C36");
            // Page 5 is used so the page number in the message can be checked.
            DrarivelDs2DataObjectOperation page = algo.DataSlot[5];
            page.EnableEcw = ecw;
            page.EnableEch = ech;
            page.EnableAph = aph;
            page.EnableEph = eph;
            var errors = new Collection<DriverValidationError>();

            // Validate returns true when it reports a problem. ECW with ECH is the allowed case
            // and reports nothing.
            Assert.Equal(error != null, algo.Validate(ref errors));
            Assert.Equal(error == null ? new string[0] : new[] { "Invalid Protection Configuration on Page 5 - " + error + "." }, errors.Select(e => e.Message));
        }

        [Theory]
        [InlineData("DS2")]
        [InlineData("DS28C36")]
        [InlineData("DS2476")]
        public void PutSwitchesToReadOnlyForAlgoReadAndAlgoLfm(string algorithm)
        {
            DrarivelDs2Algo algo = CreateInitialized(algorithm);

            // An unknown command leaves the job process unchanged.
            Assert.Equal("unknown command", algo.Put("algo_erase"));
            Assert.Equal(2, algo.Ds2Para.JobProcess);
            Assert.Equal("ok", algo.Put("algo_lfm"));
            Assert.Equal(255, algo.Ds2Para.JobProcess);
            // A new instance is needed here because algo_lfm has already switched the first one to
            // 255.
            Assert.Equal("ok", CreateInitialized(algorithm).Put("algo_read"));
        }

        [Theory]
        [InlineData(0, false)]
        [InlineData(2, true)]
        [InlineData(3, true)]
        public void SecurityProgrammingIsEnabledForJobsTwoAndThree(int jobProcess, bool enabled)
        {
            // Create skips Init, so the flag is read straight from JobProcessEnum: jobs 2 and 3
            // are enabled, and 0 is not.
            Assert.Equal(enabled, Create("DS28C36", jobProcess).IsSecurityProgrammingEnabled());
        }
    }
}
