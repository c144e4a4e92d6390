/*
 * Tests the device operations that need no appliance, each against a simulated chip reached
 * through a simulated I2C port. Chip builds a chip for an address and family, and Connect creates
 * the algorithm, attaches the port, runs Init and then power-up, so later operations find the chip
 * selected and powered. Tests run memory-region operations by name, or the post-region operations
 * and the second post-region set by index, then inspect the chip's Pages and Protection arrays
 * directly. Where a test locks a page on the chip first, it runs the second set's first operation,
 * which reads device info, before the operation under test.
 */
using System.Linq;
using System.Security.Cryptography;
using AlgoI2CBasic;
using DataIO.Viper.DriverInterface.Device;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using Xunit;

namespace AlgoDrarivelDs2xxx.Tests
{
    /// <summary>
    /// The device jobs that need no Secure Appliance, through the operations as Init joins them, on the chip stand-in.
    /// </summary>
    public class ChipOperationTests
    {
        /// <summary>
        /// Manufacturer ID that every simulated chip built here reports; the device-info test
        /// expects it back, and other test classes and the refusing chip reuse it.
        /// </summary>
        public static readonly byte[] ManufacturerId = { 0x00, 0x80 };

        /// <summary>
        /// The 8-byte ROM ID varies only in its first byte, the family code, which the device-info
        /// test compares with RomId[0]; the other seven bytes are fixed filler.
        /// </summary>
        public static SimulatedDs2Chip Chip(byte address, byte family)
        {
            return new SimulatedDs2Chip(address, new byte[] { family, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x9A }, ManufacturerId);
        }

        /// <summary>
        /// Public so other test classes reuse it. The port is attached before Init and power-up
        /// runs last, so the returned algorithm talks to a chip that is already selected and
        /// powered. Tests pass job process 0 for plain page work, 2 for the provisioning operations
        /// and 3 for the checking run.
        /// </summary>
        public static DrarivelDs2Algo Connect(string algorithm, int jobProcess, SimulatedDs2Chip chip)
        {
            DrarivelDs2Algo algo = AlgorithmSetupTests.Create(algorithm, jobProcess);
            algo.I2CApi = new SimulatedI2CPort(chip);
            algo.Init();
            algo.PowerUp.Run();
            return algo;
        }

        /// <summary>
        /// Finds the region's operation by its name. Single makes the test fail if no operation or
        /// more than one operation has that name, and the cast throws if the operation lacks the
        /// requested interface.
        /// </summary>
        private static T Operation<T>(IMemoryRegion region, string name)
        {
            return (T)region.Operations.Single(operation => operation.Name == name);
        }

        /// <summary>
        /// A page counts as blank when every byte is 0xFF, which is the erased state these tests
        /// expect; an empty array also counts as blank.
        /// </summary>
        private static bool IsBlank(byte[] page)
        {
            return page.All(b => b == 0xFF);
        }

        /// <summary>
        /// Columns are algorithm, chip address, family code and the expected failure flag. A row
        /// passes only when both address and family match what the algorithm accepts. The generic
        /// name in the third row accepts address 0x76 with family 0x4C, a pair that fails for the
        /// 0x76 chip's own algorithm. Address 0 means no chip is present at all.
        /// </summary>
        [Theory]
        [InlineData("DS28C36", 0x36, 0x4C, false)]
        [InlineData("DS2476", 0x76, 0x4E, false)]
        [InlineData("DS2", 0x76, 0x4C, false)]
        [InlineData("DS28C36", 0x36, 0x4E, true)]
        [InlineData("DS2476", 0x76, 0x4C, true)]
        [InlineData("DS28C36", 0x00, 0x4C, true)]
        [InlineData("DS2476", 0x00, 0x4E, true)]
        public void EmptySocketTestPassesOnlyForTheAlgorithmsChip(string algorithm, byte address, byte family, bool fails)
        {
            DrarivelDs2Algo algo = AlgorithmSetupTests.Create(algorithm);
            // A port without a chip stands for an empty socket, so the empty-socket test must
            // fail.
            algo.I2CApi = new SimulatedI2CPort(address == 0 ? null : Chip(address, family));
            algo.Init();

            // DoEmptySocketTest returns true when it fails, so its result is compared directly
            // with the fails column.
            Assert.Equal(fails, algo.DoEmptySocketTest());
        }

        [Fact]
        public void ContinuityUsesTheExploratoryPinsAndHasNoTest()
        {
            DrarivelDs2Algo algo = AlgorithmSetupTests.Create("DS28C36");

            // Continuity is checked on the four exploratory pins, in this order, and the
            // continuity test returns false.
            Assert.Equal(new[] { "EX2", "EX3", "EX4", "EX5" }, algo.ContinuityPins.Select(pin => pin.PinName));
            Assert.False(algo.DoContinuityTest());
        }

        [Fact]
        public void PowerUpSelectsTheChipAndPowerDownSwitchesItOff()
        {
            DrarivelDs2Algo algo = Connect("DS28C36", 0, Chip(0x36, 0x4C));
            var port = (SimulatedI2CPort)algo.I2CApi;

            // After Connect the port holds the chip's address, 3.3 V on both VCC and VIO, and the
            // fast clock; the tuples compare all four values at once.
            Assert.Equal((0x36, 3.3f, 3.3f, AlgoI2CPhy.I2CClock.Fast), (port.DeviceSelectAddress, port.VccVoltage, port.VioVoltage, port.ClockSpeed));
            algo.PowerDown.Run();
            Assert.Equal((0f, 0f), (port.VccVoltage, port.VioVoltage));
        }

        [Fact]
        public void PageIsWrittenVerifiedAndReadBack()
        {
            SimulatedDs2Chip chip = Chip(0x36, 0x4C);
            DrarivelDs2Algo algo = Connect("DS28C36", 0, chip);
            // Region index 3 maps to chip page 3, as the Pages[3] assertion shows; the data 0..31
            // fills one whole 32-byte page.
            IMemoryRegion region = algo.MemoryRegions[3];
            byte[] data = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
            var read = new byte[32];

            // Program writes, Verify compares the chip against the same data without throwing, and
            // Read fills the buffer, so one pass covers all three operations.
            Operation<IConsumeDataV3>(region, "Program").BeginWrite(new MultiSlice(data));
            Operation<IConsumeDataV3>(region, "Verify").BeginWrite(new MultiSlice(data));
            Operation<IProduceDataV3>(region, "Read").Read(new MultiSlice(read));

            Assert.Equal(data, chip.Pages[3]);
            Assert.Equal(data, read);
        }

        [Fact]
        public void VerifyOfOtherDataAndAccessToProtectedPagesThrow()
        {
            SimulatedDs2Chip chip = Chip(0x36, 0x4C);
            DrarivelDs2Algo algo = Connect("DS28C36", 0, chip);
            byte[] data = new byte[32];
            // Page 4 gets 0x02 and page 5 gets 0x01; the expected messages show that the first
            // refuses writes and the second refuses reads.
            chip.Protection[4] = 0x02;
            chip.Protection[5] = 0x01;

            // Zeros do not match the blank page 3, so Verify throws.
            var mismatch = Assert.Throws<ViperException>(() => Operation<IConsumeDataV3>(algo.MemoryRegions[3], "Verify").BeginWrite(new MultiSlice(data)));
            var writeProtected = Assert.Throws<ViperException>(() => Operation<IConsumeDataV3>(algo.MemoryRegions[4], "Program").BeginWrite(new MultiSlice(data)));
            var readProtected = Assert.Throws<ViperException>(() => Operation<IProduceDataV3>(algo.MemoryRegions[5], "Read").Read(new MultiSlice(data)));

            Assert.Contains("Data in page 3 does not match", mismatch.Message);
            Assert.Contains("Write Data Error at page: 4", writeProtected.Message);
            Assert.Contains("Read Data Error at page: 5", readProtected.Message);
            // The refused write left page 4 erased.
            Assert.True(IsBlank(chip.Pages[4]));
        }

        [Fact]
        public void PageProtectionFlagsReachTheChip()
        {
            SimulatedDs2Chip chip = Chip(0x36, 0x4C);
            DrarivelDs2Algo algo = Connect("DS28C36", 0, chip);
            algo.DataSlot[2].EnableWriteProtection = true;
            algo.DataSlot[2].EnableEcw = true;
            algo.DataSlot[2].EnableEch = true;
            algo.DataSlot[7].EnableReadProtection = true;
            algo.DataSlot[7].EnableEpromEmulation = true;
            algo.DataSlot[7].EnableAph = true;
            algo.DataSlot[7].EnableEph = true;

            // The post-region operations run page by page, and each one applies the DataSlot
            // protection flags of its page.
            algo.PostRegionOperations.ForEach(operation => operation.Run());

            // Each expected byte combines the flags set for that page; changing which flags a slot
            // sets changes these values.
            Assert.Equal(0xC2, chip.Protection[2]);
            Assert.Equal(0x1D, chip.Protection[7]);
            // Only the two configured pages get any protection; every other page stays at 0.
            Assert.Equal(2, chip.Protection.Count(protection => protection != 0));
        }

        [Fact]
        public void PageProtectionOfAPageAlreadyProtectedThrows()
        {
            SimulatedDs2Chip chip = Chip(0x76, 0x4E);
            DrarivelDs2Algo algo = Connect("DS2476", 0, chip);
            // The page is locked on the chip before device info runs, so the protection data that
            // is read already contains this lock.
            chip.Protection[6] = 0x01;
            algo.PostRegionOperationsSet2[0].Run();
            algo.DataSlot[6].EnableWriteProtection = true;

            // Post-region operation 6 is page 6's protection step, which refuses to protect a page
            // that is already locked.
            var error = Assert.Throws<ViperException>(() => algo.PostRegionOperations[6].Run());

            Assert.Equal(ErrorCodes.SiliconError, error.ErrorCode);
            // The existing lock byte is left unchanged by the failed attempt.
            Assert.Equal(0x01, chip.Protection[6]);
        }

        [Theory]
        [InlineData("DS28C36", 0x36, 0x4C)]
        [InlineData("DS2476", 0x76, 0x4E)]
        public void DeviceInfoReadsRomIdManufacturerIdAndProtection(string algorithm, byte address, byte family)
        {
            SimulatedDs2Chip chip = Chip(address, family);
            // Non-zero protection on two pages makes the ProtectionData comparison cover more than
            // an all-zero array.
            chip.Protection[25] = 0x02;
            chip.Protection[31] = 0x41;
            DrarivelDs2Algo algo = Connect(algorithm, 0, chip);

            algo.PostRegionOperationsSet2[0].Run();

            // The ROM ID is read from the last 8 bytes of the 32-byte page 28 (Skip(24)).
            Assert.Equal(chip.Pages[28].Skip(24), algo.DrarivelDs2Data.RomId);
            Assert.Equal(family, algo.DrarivelDs2Data.RomId[0]);
            Assert.Equal(ManufacturerId, algo.DrarivelDs2Data.ManufacturerId);
            Assert.Equal(chip.Protection, algo.DrarivelDs2Data.ProtectionData);
            // The first byte of page 28 is expected to be 0xAA for the 0x76 chip's algorithm and
            // 0xFF for the other.
            Assert.Equal(algorithm == "DS2476" ? 0xAA : 0xFF, chip.Pages[28][0]);
        }

        /// <summary>
        /// Operation 1 fills secret A on page 25 and operation 2 fills secret B on page 26; the
        /// usage values 0, 1 and 2 each choose a different way to fill the secret.
        /// </summary>
        [Theory]
        [InlineData(1, 25, 0)]
        [InlineData(1, 25, 1)]
        [InlineData(1, 25, 2)]
        [InlineData(2, 26, 0)]
        [InlineData(2, 26, 1)]
        [InlineData(2, 26, 2)]
        public void HmacSecretIsFilledByItsUsageAndWriteProtected(int operation, int secretPage, byte usage)
        {
            SimulatedDs2Chip chip = Chip(0x36, 0x4C);
            DrarivelDs2Algo algo = Connect("DS28C36", 2, chip);
            DrarivelDs2Data data = algo.DrarivelDs2Data;
            byte[] secret = Enumerable.Repeat((byte)0x5A, 32).ToArray();
            byte[] partial = Enumerable.Repeat((byte)0xC3, 32).ToArray();
            data.HmacUsageA = data.HmacUsageB = usage;
            data.SecretA = data.SecretB = secret;
            data.SecretPartialA = data.SecretPartialB = partial;
            // Both secrets name page 3. With the B selector this gives 0x53 & 0x1F = 19, so secret
            // B's hash uses page 19 while secret A's uses page 3.
            data.SecretMemoryPageA = data.SecretMemoryPageB = 3;
            // the chip computes from the page "param & 0x1F"; secret B's selector 0x50 is added to the page number
            byte[] auxPage = chip.Pages[secretPage == 25 ? 3 : 0x53 & 0x1F];

            algo.PostRegionOperationsSet2[operation].Run();

            if (usage == 0)
            {
                // Usage 0 lets the chip produce the secret: the page must be filled, but not with
                // the supplied secret.
                Assert.False(IsBlank(chip.Pages[secretPage]) || chip.Pages[secretPage].SequenceEqual(secret));
            }
            else
            {
                // Usage 1 expects SHA-256 of the 32-byte partial secret followed by the 32-byte
                // auxiliary page; usage 2 expects the supplied secret written as is.
                Assert.Equal(usage == 1 ? SHA256.HashData(partial.Concat(auxPage).ToArray()) : secret, chip.Pages[secretPage]);
            }
            // Only the selected secret page is touched; the other one stays blank.
            Assert.True(IsBlank(chip.Pages[secretPage == 25 ? 26 : 25]));
            // The secret page is write-protected with 0x02 whatever the usage.
            Assert.Equal(0x02, chip.Protection[secretPage]);
        }

        /// <summary>
        /// Chip whose ROM ID is all zero bytes and which answers one command with a failure reply;
        /// every other command behaves as in the normal simulated chip.
        /// </summary>
        private class ChipRefusingComputeSecret : SimulatedDs2Chip
        {
            public ChipRefusingComputeSecret() : base(0x36, new byte[8], ManufacturerId)
            {
            }

            public override byte[] Execute(byte[] command)
            {
                // Command 0x3C gets a two-byte reply whose second byte, 0x55, the expected error
                // message echoes.
                return command[0] == 0x3C ? new byte[] { 1, 0x55 } : base.Execute(command);
            }
        }

        [Theory]
        [InlineData(1, 25)]
        [InlineData(2, 26)]
        public void RefusedSecretGenerationThrowsAndLeavesThePageUnprotected(int operation, int secretPage)
        {
            SimulatedDs2Chip chip = new ChipRefusingComputeSecret();
            DrarivelDs2Algo algo = Connect("DS28C36", 2, chip);
            // Usage 1 for both secrets makes the operation go through the refused command.
            algo.DrarivelDs2Data.HmacUsageA = algo.DrarivelDs2Data.HmacUsageB = 1;

            var error = Assert.Throws<ViperException>(() => algo.PostRegionOperationsSet2[operation].Run());

            Assert.Equal(ErrorCodes.HardwareError, error.ErrorCode);
            Assert.Contains("Status:0x55", error.Message);
            // The secret page stays unprotected, so protection is only applied after the secret
            // has been created.
            Assert.Equal(0, chip.Protection[secretPage]);
        }

        /// <summary>
        /// Operation 4 handles key B, whose public key is on pages 18–19, and operation 5 handles
        /// key C on pages 20–21; usage 2 is only tried for key C.
        /// </summary>
        [Theory]
        [InlineData(4, 18, 0x01)]
        [InlineData(4, 18, 0x00)]
        [InlineData(5, 20, 0x01)]
        [InlineData(5, 20, 0x02)]
        [InlineData(5, 20, 0x00)]
        public void KeyIsFilledByItsUsageAndWriteProtected(int operation, int keyPage, byte usage)
        {
            SimulatedDs2Chip chip = Chip(0x36, 0x4C);
            DrarivelDs2Algo algo = Connect("DS28C36", 2, chip);
            DrarivelDs2Data data = algo.DrarivelDs2Data;
            data.KeyUsageB = data.KeyUsageC = usage;
            // KeyC holds 64 bytes, 0..63, the size of a public key spread over two pages.
            data.KeyC = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray();
            // Page that receives each key's private part.
            int privatePage = keyPage == 18 ? 23 : 24;

            algo.PostRegionOperationsSet2[operation].Run();

            // The public key is the 64 bytes of the key page followed by the next page.
            byte[] publicKey = chip.Pages[keyPage].Concat(chip.Pages[keyPage + 1]).ToArray();
            Assert.False(IsBlank(chip.Pages[keyPage]) || IsBlank(chip.Pages[keyPage + 1]));
            if (usage != 0)
            {
                // Usage 2 writes KeyC as supplied; usage 1 must match the public key that the
                // operation stored back into the data object.
                Assert.Equal(usage == 2 ? data.KeyC : keyPage == 18 ? data.PublicKeyB : data.PublicKeyC, publicKey);
            }
            // The private page stays blank only for usage 2, where the key is supplied rather than
            // created on the chip.
            Assert.Equal(usage == 2, IsBlank(chip.Pages[privatePage]));
            // A supplied key's page is locked with 0x23, while other usages get 0x02.
            Assert.Equal(usage == 2 ? 0x23 : 0x02, chip.Protection[keyPage]);
        }

        [Fact]
        public void InjectedKeyCIsProtectedEvenWithoutSetProtection()
        {
            SimulatedDs2Chip chip = Chip(0x36, 0x4C);
            DrarivelDs2Algo algo = Connect("DS28C36", 2, chip);
            algo.DrarivelDs2Data.KeyUsageC = 0x02;
            algo.DrarivelDs2Data.KeyUsageB = 0x01;
            var keyB = (DrarivelDs2KeyB)algo.PostRegionOperationsSet2[4];
            var keyC = (DrarivelDs2KeyC)algo.PostRegionOperationsSet2[5];
            // Protection is turned off on both operations to show that key C's lock does not
            // depend on this flag.
            keyB.SetProtection = keyC.SetProtection = false;

            keyB.Run();
            keyC.Run();

            // Key B, created on the chip, stays unlocked without SetProtection.
            Assert.Equal(0x00, chip.Protection[18]);
            // The supplied key C is still locked with 0x23.
            Assert.Equal(0x23, chip.Protection[20]);
        }

        [Theory]
        [InlineData(1, 25)]
        [InlineData(2, 26)]
        [InlineData(4, 18)]
        [InlineData(5, 20)]
        public void SecretOrKeyOnAnAlreadyLockedPageThrows(int operation, int page)
        {
            SimulatedDs2Chip chip = Chip(0x36, 0x4C);
            DrarivelDs2Algo algo = Connect("DS28C36", 2, chip);
            // The target page is locked before device info runs, so the algorithm sees the lock.
            chip.Protection[page] = 0x02;
            algo.PostRegionOperationsSet2[0].Run();

            var error = Assert.Throws<ViperException>(() => algo.PostRegionOperationsSet2[operation].Run());

            Assert.Equal(ErrorCodes.HardwareError, error.ErrorCode);
            Assert.Contains("already locked", error.Message);
            // The page is still blank, so the lock check happens before anything is written.
            Assert.True(IsBlank(chip.Pages[page]));
        }

        [Fact]
        public void DecrementCounterIsSetOnceAndChecked()
        {
            SimulatedDs2Chip chip = Chip(0x36, 0x4C);
            DrarivelDs2Algo algo = Connect("DS28C36", 2, chip);
            algo.DrarivelDs2Data.DecrementCounter = new byte[] { 0x10, 0x27, 0x00, 0x00 };
            // The same operation object is reused at the end to show that a second write is
            // refused.
            IRun counter = algo.PostRegionOperationsSet2[6];

            counter.Run();
            // Page 27 is expected to hold the first two counter bytes followed by 30 zero bytes,
            // 32 bytes in all.
            Assert.Equal(new byte[] { 0x10, 0x27 }.Concat(new byte[30]), chip.Pages[27]);

            // A second algorithm on the same chip with job process 3 checks the counter instead of
            // writing it: the same value passes, and a different first byte throws
            // DataCompareFailed.
            DrarivelDs2Algo check = Connect("DS28C36", 3, chip);
            check.DrarivelDs2Data.DecrementCounter = new byte[] { 0x10, 0x27, 0x00, 0x00 };
            check.PostRegionOperationsSet2[6].Run();
            check.DrarivelDs2Data.DecrementCounter = new byte[] { 0x11, 0x27, 0x00, 0x00 };
            Assert.Equal(ErrorCodes.DataCompareFailed, Assert.Throws<ViperException>(() => check.PostRegionOperationsSet2[6].Run()).ErrorCode);

            // Running the write again on a chip whose counter is already set throws a hardware
            // error.
            var again = Assert.Throws<ViperException>(() => counter.Run());
            Assert.Equal(ErrorCodes.HardwareError, again.ErrorCode);
            Assert.Contains("counter is already set", again.Message);
        }
    }
}
