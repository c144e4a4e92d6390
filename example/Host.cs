// The host's part: what the device programmer does with an algorithm, here with the chip and the
// Secure Appliance stand-ins. Loads the algorithm class a job file names, applies its settings and
// runs host actions in order on the same chip and appliance.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using AlgoI2C;
using AlgoI2CBasic;
using DataIO.Viper.DriverInterface.Device;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json.Linq;
using ViperExceptions;

namespace AlgoDrarivelDs2xxx.Example
{
    /// <summary>
    /// Runs the actions of one job file: blank, program, verify, read, job=N.
    /// </summary>
    public class Host
    {
        private readonly JObject _job;
        private readonly SentriXSecureAppliance _appliance;
        private readonly TextWriter _output;
        /// <summary>
        /// Starts from the job file's JobProcess (0 when absent), can be changed by a job=N action,
        /// and is given to every algorithm created afterwards.
        /// </summary>
        private int _jobProcess;
        /// <summary>
        /// Name of the step now running, kept so the catch in Run can say where a failure happened.
        /// </summary>
        private string _step;

        /// <summary>
        /// Puts the job file's chip (none: an empty socket) into the socket and connects the appliance's product.
        /// </summary>
        public Host(JObject job, string productFile, TextWriter output)
        {
            _job = job;
            _output = output;
            _appliance = new SentriXSecureAppliance(productFile);
            _jobProcess = (int?)job["JobProcess"] ?? 0;
            JObject chip = job["Chip"] as JObject;
            // Address is parsed as hex (for example "50" gives 0x50, that is 80), and RomId and
            // ManufacturerId are hex byte strings. Without a Chip object the port gets null, which
            // is the empty socket.
            Port = new SimulatedI2CPort(chip == null ? null : new SimulatedDs2Chip(Convert.ToByte((string)chip["Address"], 16), Convert.FromHexString((string)chip["RomId"]), Convert.FromHexString((string)chip["ManufacturerId"])));
        }

        /// <summary>
        /// The programmer's I2C port with the chip in the socket.
        /// </summary>
        public SimulatedI2CPort Port { get; }

        public static int Main(string[] args)
        {
            // At least a job file, a product file and one action are needed; a usage error exits
            // with 2.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <job.json> <product.json> <action>...   actions: blank, program, verify, read, job=N");
                return 2;
            }
            var host = new Host(JObject.Parse(File.ReadAllText(args[0])), args[1], Console.Out);
            bool passed = true;
            // `&=` still evaluates Run, so every action runs even after one fails, and the exit
            // code is 1 if any failed.
            foreach (string action in args.Skip(2))
            {
                passed &= host.Run(action);
            }
            return passed ? 0 : 1;
        }

        /// <summary>
        /// Runs one action on a new algorithm instance; false when it fails.
        /// </summary>
        public bool Run(string action)
        {
            // job=N only changes the job process for the actions that follow; it prints nothing
            // and counts as passed.
            if (action.StartsWith("job="))
            {
                _jobProcess = int.Parse(action.Substring(4));
                return true;
            }

            _output.WriteLine("== {0} (job process {1})", action, _jobProcess);
            // The class is found by simple type name among all types in the algorithm's assembly.
            // A new instance per action means that only the socket's chip and the appliance carry
            // state from one action to the next.
            var algo = (DrarivelDs2Algo)Activator.CreateInstance(typeof(DrarivelDs2Algo).Assembly.GetTypes().Single(type => type.Name == (string)_job["Algorithm"]));
            algo.JobProcessEnum = (DrarivelDs2Algo.JobProgVerifyProcessDs2)_jobProcess;
            algo.I2CApi = Port;
            // The appliance supplies chip data only to algorithms with security programming
            // enabled.
            if (algo.IsSecurityProgrammingEnabled())
            {
                algo.ProvideChipData = _appliance.ProvideChipData;
            }

            try
            {
                // "Init" also covers ApplySettings and Validate, so a failure in either is
                // reported under this name.
                _step = "Init";
                algo.Init();
                ApplySettings(algo);
                var errors = new Collection<DriverValidationError>();
                // A true result means errors were collected; they are printed and the action fails
                // without touching the chip further.
                if (algo.Validate(ref errors))
                {
                    errors.ToList().ForEach(error => _output.WriteLine("  Validation error: {0}", error.Message));
                    return false;
                }

                switch (action)
                {
                    case "blank":
                        // Both tests report true on failure. Blank ends here, without powering up
                        // or running any region.
                        bool continuityFailed = algo.DoContinuityTest();
                        bool emptySocketFailed = algo.DoEmptySocketTest();
                        _output.WriteLine("  Continuity test: {0}", continuityFailed ? "fail" : "pass");
                        _output.WriteLine("  Empty socket test: {0}", emptySocketFailed ? "fail" : "pass");
                        return !continuityFailed && !emptySocketFailed;
                    case "read":
                        // Read prints the Put result and then goes on through the same power-up
                        // and region sequence as program and verify.
                        _output.WriteLine("  Put(algo_read): {0}", algo.Put("algo_read"));
                        break;
                    case "program":
                    case "verify":
                        break;
                    default:
                        _output.WriteLine("  unknown action");
                        return false;
                }

                // The order is power-up, both pre-region sets, every region, both post-region
                // sets, then power-down. An exception in any step jumps to the catch, so
                // power-down is skipped after a failure.
                Step(algo.PowerUp);
                RunAll(algo.PreRegionOperations);
                RunAll(algo.PreRegionOperationsSet2);
                foreach (IMemoryRegion region in algo.MemoryRegions)
                {
                    RunRegion(action, region);
                }
                if (action != "read")
                {
                    RunAll(algo.PostRegionOperations);
                    RunAll(algo.PostRegionOperationsSet2);
                }
                Step(algo.PowerDown);
                if (action != "read")
                {
                    // Device info is printed only for program and verify.
                    _output.WriteLine("CollectDeviceInfo: {0}", algo.CollectDeviceInfo());
                }
                return true;
            }
            catch (Exception e)
            {
                // A ViperException is reported by its ErrorCode, and any other exception by its
                // type name.
                _output.WriteLine("  {0}: FAILED: {1}: {2}", _step, (e as ViperException)?.ErrorCode.ToString() ?? e.GetType().Name, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets the job file's settings: region or operation name, then property name and value.
        /// </summary>
        private void ApplySettings(DrarivelDs2Algo algo)
        {
            // Collects every region, each region's operations and the four pre/post lists into one
            // list, so a setting can target any of them by name.
            List<object> targets = algo.MemoryRegions.Concat<object>(algo.MemoryRegions.SelectMany(region => region.Operations))
                .Concat(algo.PreRegionOperations).Concat(algo.PreRegionOperationsSet2).Concat(algo.PostRegionOperations).Concat(algo.PostRegionOperationsSet2).ToList();
            // A job without Settings applies nothing.
            foreach (JProperty target in ((JObject)_job["Settings"] ?? new JObject()).Properties())
            {
                // All items whose name matches are set, so one entry can change several regions or
                // operations that share that name.
                foreach (object item in targets.Where(item => ((item as IMemoryRegion)?.Name ?? ((IOperation)item).Name) == target.Name))
                {
                    foreach (JProperty setting in ((JObject)target.Value).Properties())
                    {
                        // The property is looked up by its exact name through reflection, and the
                        // JSON value is converted to that property's type.
                        var property = item.GetType().GetProperty(setting.Name);
                        property.SetValue(item, setting.Value.ToObject(property.PropertyType));
                    }
                }
            }
        }

        /// <summary>
        /// Program and verify take the job file's data of the region; read prints the region's data.
        /// </summary>
        private void RunRegion(string action, IMemoryRegion region)
        {
            // The region's data comes from Pages by region name as a hex string. It is null when
            // Pages or that region's entry is missing.
            string data = (string)_job["Pages"]?[region.Name];
            foreach (IOperation operation in region.Operations.Where(operation => operation.Enabled))
            {
                _step = region.Name + " " + operation.Name;
                // `&&` binds tighter than `||`: program feeds the data to every data-consuming
                // operation, while verify feeds it only to the operation named Verify. With no
                // data for the region, consumers are skipped silently.
                if (operation is IConsumeDataV3 consumer && data != null && (action == "program" || action == "verify" && operation.Name == "Verify"))
                {
                    consumer.BeginWrite(new MultiSlice(Convert.FromHexString(data)));
                    _output.WriteLine("  {0}: ok", _step);
                }
                else if (operation is IProduceDataV3 producer && action == "read")
                {
                    // The buffer is sized by the producer's SliceSize, filled by Read and printed
                    // as upper-case hex.
                    var slice = new MultiSlice(new byte[producer.SliceSize]);
                    producer.Read(slice);
                    _output.WriteLine("  {0}: {1}", region.Name, Convert.ToHexString(slice.Data));
                }
            }
        }

        private void RunAll(List<IRun> operations)
        {
            // Steps run in list order through Step, and the first exception stops the rest.
            operations.ForEach(Step);
        }

        private void Step(IRun operation)
        {
            _step = operation.Name;
            // A disabled step is reported and skipped, and it does not count as a failure.
            if (!operation.Enabled)
            {
                _output.WriteLine("  {0}: disabled", _step);
                return;
            }
            operation.Run();
            _output.WriteLine("  {0}: ok", _step);
        }
    }
}
