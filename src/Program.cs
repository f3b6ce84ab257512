/*
 * Runs a command-line simulation and statistical model checking tool from argument parsing to
 * result output. Main loads the plugin assemblies, parses the arguments into a ModesParams object
 * and hands it to Run. Run picks an input toolchain, loads the model with progress shown on the
 * console and Ctrl+C mapped to cancellation, then calls AnalyseModel. AnalyseModel parses the
 * experiments, configures the analysis engine and runs the analysis. Run prints the results and
 * can also write them to a file. ModesParams holds every option, checks values as they change, and
 * supports copying and serialization.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using Modest.CommandLine;
using Modest.Modularity;
using Modest.Simulation;

namespace Modest.Executables.Modes
{
    internal sealed class Program
    {
        /// <summary>
        ///   <para>Performs simulation and statistical model checking, offering deep support for nondeterminism in Modest models.</para>
        /// </summary>
        private static void Main(string[] args)
        {
            // load supported input, analysis and simulation formalisms
            Components.Instance.LoadPlugin("Modest.Language.dll");
            // Plugins are loaded before any component lookup, because the toolchains and the
            // analysis engine below are found by identifier through Components.Instance.
            Components.Instance.LoadPlugin("Modest.Automaton.dll");
            Components.Instance.LoadPlugin("Modest.Exploration.dll");
            Components.Instance.LoadPlugin("Modest.Simulation.dll");
            Components.Instance.LoadPlugin("Modest.GuardedCommands.dll");
            Components.Instance.LoadPlugin("Modest.Uppaal.dll");

            // The Program instance has no fields of its own; it only exists so that the instance
            // methods Run and AnalyseModel can be called.
            var tool = new Program();
            var parameters = new ModesParams();
            // The parser is built from the ModesParams type, so the set of accepted options comes
            // from the Parameter attributes on that class's properties.
            var parser = new CommandLineParser(typeof(ModesParams));

            try
            {
                // Parsing writes the option values into the existing parameters object through its
                // property setters, so the setters' checks run as each option is read.
                parser.Parse(parameters, args);
            }
            catch (CommandLineParser.ParsingException e)
            {
                // A malformed command line is reported with the parser's own message followed by
                // the hint to use --help, and the program ends without running anything.
                UsageError(e.Message);
                return;
            }

            // Help is checked before Run, so --help prints usage even when other options hold
            // invalid values that Run would reject. It still only works when the command line as a
            // whole parses without an exception.
            if (parameters.ShowHelp)
            {
                parser.PrintUsageInformation();
                return;
            }

            try
            {
                // Only MissingComponentException is caught here. Any other exception from loading
                // or analysis propagates out of Main.
                tool.Run(parameters);
            }
            catch (MissingComponentException e)
            {
                // The installation hint uses the executable's name without its extension. For
                // example, a name of "modes.exe" gives "check your modes installation".
                Console.Error.WriteLine("Error: Could not load component, check your {0} installation.", Path.GetFileNameWithoutExtension(CommandLineHelper.ExecutableName));
                Console.Error.WriteLine("       Missing component is {0}.", e.ComponentId);
            }
        }

        [Conditional("DEBUG")]
        private static void DebugReadKey()
        {
            Console.WriteLine("Press any key to continue.");
            Console.ReadKey();
        }

        /// <summary>
        /// Writes the message and the --help hint to standard error. It is used both for parse
        /// failures in Main and for a non-empty Error in Run.
        /// </summary>
        private static void UsageError(string message)
        {
            Console.Error.WriteLine(message);
            Console.Error.WriteLine("Use " + CommandLineHelper.ExecutableName + " --help to show usage information.");
        }

        private void Run(ModesParams parameters)
        {
            // This one console handler receives every diagnostic from model loading, experiment
            // parsing and analysis.
            IErrorHandler errors = ConsoleOutputHandler.Instance;

            // A non-empty Error ends the run before any component is looked up or any file is
            // opened. It is printed together with the usage hint.
            if (!string.IsNullOrEmpty(parameters.Error))
            {
                UsageError(parameters.Error);
                return;
            }

            // ReSharper disable once ConditionIsAlwaysTrueOrFalse, PartialTypeWithSinglePart
            if (parameters.IsSlave)
            {
                Console.Error.WriteLine("Slave mode for distributed simulation is not yet implemented.");
                return;
            }

            IInputToolchain inputToolchain;
            // An empty Guid means no --input option was given, so the input toolchain is chosen
            // from the input file names; without input files, selection reports the error. A
            // null result from either branch ends the run.
            if (parameters.InputFormalism == Guid.Empty || parameters.InputFiles == null)
                inputToolchain = CommandLineHelper.SelectInputToolchain(parameters.InputFiles);
            else
                inputToolchain = (IInputToolchain)Components.Instance.GetRequired(parameters.InputFormalism);

            if (inputToolchain == null)
                return;
            
            // Cancellation is cooperative. The token travels inside the operation state into
            // loading and analysis, and those steps are expected to observe it.
            var cts = new CancellationTokenSource();
            Console.CancelKeyPress += (sender, e) =>
                {
                    cts.Cancel();
                    // Setting e.Cancel to true keeps the process alive after Ctrl+C. The token is
                    // cancelled instead, so the run can stop and still reach MarkCompleted and any
                    // output.
                    e.Cancel = true;
                };
            // One root progress state is shared by the whole run. The status text is set before
            // the state is bound to the console, so the console shows it as soon as binding
            // begins.
            var operationState = new OperationState(cts.Token, 500);
            operationState.Status = "Initialising...";
            // Bind produces sub-states that are accessed by index. Index 0 is given to model
            // loading and index 1 to the analysis, so both steps report progress into the same
            // root state.
            var stepOperationState = operationState.Bind(3, 97);
            // The console binding follows the root state until MarkCompleted is called below.
            CommandLineHelper.BindToConsole(operationState);

            // The input toolchain supplies its own default input parameters. Command-line options
            // are not merged into them before Load.
            IParameterObject inputParams = inputToolchain.GetDefaultInputParameters();
            IModel model = null;
            // ReSharper disable once AccessToModifiedClosure
            CommandLineHelper.UsingInputStreams(parameters.InputFiles,
                                                streams => model = inputToolchain.Load(inputParams, streams, parameters.InputFiles.Select(p => Path.GetFileName(p)), stepOperationState[0], errors));
            if (model == null)
                return;

            // Analysis gets only the second progress sub-state. Its progress therefore fills the
            // part of the root state that the binding assigned to index 1.
            IAnalysisResults results = AnalyseModel(model, parameters, stepOperationState[1], errors);
            if (results != null)
            {
                // Progress is forced to full and the status set to "Done." only on success. On
                // failure the last reported progress stays visible.
                operationState.Progress = 1f;
                operationState.Status = "Done.";
            }
            // MarkCompleted runs whether or not analysis produced results, so the console binding
            // always finishes before the early return or the output below.
            operationState.MarkCompleted();

            if (results == null)
                return;

            // Results go to the console first. A failure when writing the output file afterwards
            // does not affect what was already printed.
            ConsoleOutputHandler.Instance.WriteResults(results);

            if (parameters.OutputFile == null)
                return;

            // FileInfo caches file system state, and the file may have been created or removed
            // since the option was parsed. Refresh makes sure Open works from current information.
            parameters.OutputFile.Refresh();
            // With the overwrite option, FileMode.Create truncates an existing file. Without it,
            // CreateNew throws if the file already exists, and the catch below reports that as a
            // write error instead of replacing the file.
            var mode = parameters.OverwriteTraceFile ? FileMode.Create : FileMode.CreateNew;

            try
            {
                // FileShare.None keeps other processes from opening the file while the results are
                // written.
                using (var fileStream = parameters.OutputFile.Open(mode, FileAccess.Write, FileShare.None))
                {
                    // The writer is disposed before the file stream, which flushes the buffered
                    // UTF-8 text into the file before it is closed. Encoding.UTF8 also emits a
                    // byte order mark at the start.
                    using (var streamWriter = new StreamWriter(fileStream, Encoding.UTF8))
                        results.WriteResults(new StreamWriterTextStream(streamWriter));
                }
            }
            catch (Exception e)
            {
                // Every exception from opening or writing is reduced to its message on standard
                // error. The program then ends normally, because results were already shown on the
                // console.
                Console.Error.WriteLine("Error writing results to file: " + e.Message);
            }
        }

        /// <summary>
        /// Returns null when the experiments cannot be parsed, and otherwise whatever the
        /// toolchain's Analyze returns. The same identifier is used for the toolchain lookup and
        /// for tagging experiment errors, so messages are attributed to that component.
        /// </summary>
        private IAnalysisResults AnalyseModel(IModel model, ModesParams parameters, OperationState operationState, IErrorHandler errors)
        {
            var simAnalysisTool = new Guid("32d8f9b5-81f2-40c5-a724-609f846440cb");
            // GetRequired is used for the toolchain and for the engine. A missing component ends
            // up in Main's MissingComponentException handler rather than returning null here.
            var analysisToolchain = (IAnalysisToolchain)Components.Instance.GetRequired(simAnalysisTool);
            // Experiment strings are parsed with the invariant culture, so "D=3.0" reads as three
            // on any system locale. Parse errors point to the model's original document. The
            // toolchain derives the experiment parameter definitions from both the options and the
            // loaded model, so the model must be loaded first.
            var experiments = Experiment.Parse(analysisToolchain.GetExperimentParameters(parameters, model), parameters.Experiments, CultureInfo.InvariantCulture, errors.GetLocationErrorHandler(new DocumentLocation(model.OriginalDocument), simAnalysisTool));

            // A null result means the experiment definitions were rejected. The errors were
            // already reported, so nothing further is printed here.
            if (experiments == null)
                return null;

            // The engine is not chosen by an option. It is the one the analysis toolchain names
            // through its AnalysisEngine identifier.
            var analysisEngine = (IAnalysisEngine)Components.Instance.GetRequired(analysisToolchain.AnalysisEngine);
            // These settings are stored on the engine by string key before Analyze is called, so
            // the analysis runs with them. Each key is paired with the ModesParams property of the
            // same name. Renaming a key on only one side breaks that pairing.
            analysisEngine.EngineParameters.SetValue("ThreadCount", parameters.ThreadCount);
            analysisEngine.EngineParameters.SetValue("CollectDiagnostics", parameters.CollectDiagnostics);
            analysisEngine.EngineParameters.SetValue("RNGType", parameters.RNGType);
            analysisEngine.EngineParameters.SetValue("MaxRunLength", parameters.MaxRunLength);
            analysisEngine.EngineParameters.SetValue("MaxCycleLength", parameters.MaxCycleLength);
            analysisEngine.EngineParameters.SetValue("MaxLookahead", parameters.MaxLookahead);
            analysisEngine.EngineParameters.SetValue("IgnoreBound", parameters.IgnoreBound);
            analysisEngine.EngineParameters.SetValue("BufferSize", parameters.BufferSize);

            return analysisToolchain.Analyze(parameters, model, experiments, operationState, errors);
        }

        /// <summary>
        /// Options and their validation for this tool. Each property with a Parameter attribute
        /// becomes a command-line option. Setters raise OnPropertyChanged only when the value
        /// actually changes, and that override stores an error message per property through the
        /// indexer or clears it. The properties marked new re-declare base settings so that this
        /// tool's option names, descriptions and defaults apply, while the values stay in the base
        /// class.
        /// </summary>
        [DefaultProperty("InputFile")]
        [Description("Performs simulation and statistical model checking with sound treatment of nondeterminism.")]
        private class ModesParams : SimulationAnalysisToolchain.AnalysisParams
        {
            private string[] inputFiles;
            private Guid inputFormalism;
            private bool showHelp;
            private int threadCount;
            private bool collectDiagnostics;
            private string[] experiments;
            private RNGType rngType;

            /// <summary>
            /// These field defaults apply without any setter running, so they are never checked by
            /// OnPropertyChanged. They must stay within the ranges that OnPropertyChanged enforces.
            /// </summary>
            private int maxRunLength = 10000;
            private int maxCycleLength = 1;
            private int maxLookahead = 16;
            private int ignoreBound = 64;

            private bool isSlave;
            private string slaveIP = string.Empty;
            private int slavePort = 31417;

            private FileInfo outputFile;
            /// <summary>
            /// At least one buffered batch is required. OnPropertyChanged rejects zero and negative
            /// sizes.
            /// </summary>
            private int bufferSize = 16;

            /// <summary>
            /// Leaves every field at its declared default. The parser fills this instance from the
            /// command line in Main.
            /// </summary>
            public ModesParams() {}

            /// <summary>
            /// Copying relies on the base copy constructor for the base settings and on Load for
            /// the fields declared in this class.
            /// </summary>
            public ModesParams(ModesParams other)
                : base(other)
            {
                // Load assigns through the property setters, so the copied values go through the
                // same checks as parsed ones. A value equal to this instance's default raises no
                // change event.
                Load(other);
            }

            /// <summary>
            /// Reads the same keys that GetObjectData writes, and a renamed key has to change in
            /// both places. RNGType is stored as its integer value. The output file is stored as a
            /// path string, where null or empty becomes no output file.
            /// </summary>
            public ModesParams(SerializationInfo information, StreamingContext context)
                : base(information, context)
            {
                InputFiles = (string[])information.GetValue("inputFiles", typeof(string[]));
                InputFormalism = (Guid)information.GetValue("inputFormalism", typeof(Guid));
                ShowHelp = information.GetBoolean("showHelp");
                ThreadCount = information.GetInt32("threadCount");
                CollectDiagnostics = information.GetBoolean("collectDiagnostics");
                Experiments = (string[])information.GetValue("experiments", typeof(string[]));
                RNGType = (RNGType)information.GetInt32("rngType");

                IsSlave = information.GetBoolean("isSlave");
                SlaveIP = information.GetString("slaveIP");
                SlavePort = information.GetInt32("slavePort");

                BufferSize = information.GetInt32("bufferSize");

                MaxRunLength = information.GetInt32("maxRunLength");
                MaxCycleLength = information.GetInt32("maxCycleLength");
                MaxLookahead = information.GetInt32("maxLookahead");
                IgnoreBound = information.GetInt32("ignoreBound");

                var outputFile = information.GetString("outputFile");
                OutputFile = string.IsNullOrEmpty(outputFile) ? null : new FileInfo(outputFile);
            }

            /// <summary>
            /// Stores the fields declared in this class on top of the base class data. The output
            /// file is written as its full path so it can be rebuilt as a FileInfo, and a missing
            /// file is written as null.
            /// </summary>
            public override void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                base.GetObjectData(info, context);
                info.AddValue("inputFiles", inputFiles);
                info.AddValue("inputFormalism", inputFormalism);
                info.AddValue("showHelp", showHelp);
                info.AddValue("threadCount", threadCount);
                info.AddValue("collectDiagnostics", collectDiagnostics);
                info.AddValue("experiments", experiments);
                info.AddValue("rngType", (int)rngType);
                info.AddValue("maxRunLength", maxRunLength);
                info.AddValue("maxCycleLength", maxCycleLength);
                info.AddValue("maxLookahead", maxLookahead);
                info.AddValue("ignoreBound", ignoreBound);
                info.AddValue("isSlave", isSlave);
                info.AddValue("slaveIP", slaveIP);
                info.AddValue("slavePort", slavePort);
                info.AddValue("bufferSize", bufferSize);
                info.AddValue("outputFile", outputFile == null ? null : outputFile.FullName);
            }

            /// <summary>
            /// Accepts only another ModesParams. A null argument throws ArgumentNullException and
            /// any other type throws ArgumentException, both before anything is changed. Base
            /// settings are loaded first, then this class's fields are copied through their
            /// setters. InputFiles and Experiments then refer to the same array instances as the
            /// source.
            /// </summary>
            public override void Load(IParameterObject parameters)
            {
                if (parameters == null)
                    throw new ArgumentNullException("parameters");

                var other = parameters as ModesParams;
                if (other == null)
                    throw new ArgumentException();

                base.Load(parameters);
                InputFiles = other.inputFiles;
                InputFormalism = other.inputFormalism;
                ShowHelp = other.ShowHelp;
                ThreadCount = other.threadCount;
                CollectDiagnostics = other.collectDiagnostics;
                Experiments = other.experiments;
                RNGType = other.rngType;
                MaxRunLength = other.maxRunLength;
                MaxCycleLength = other.maxCycleLength;
                MaxLookahead = other.maxLookahead;
                IgnoreBound = other.ignoreBound;
                IsSlave = other.isSlave;
                SlaveIP = other.slaveIP;
                SlavePort = other.slavePort;
                BufferSize = other.bufferSize;
                OutputFile = other.outputFile;
            }

            /// <summary>
            /// Cloning goes through the copy constructor, so a clone is built by the base copy
            /// constructor plus Load.
            /// </summary>
            public override object Clone()
            {
                return new ModesParams(this);
            }

            [Browsable(true)]
            [Category("")]
            [Description("Specifies the input files.")]
            [Parameter(null, Placeholder = "files")]
            public string[] InputFiles
            {
                get { return inputFiles; }
                set
                {
                    // Arrays are compared by reference here. Assigning a new array with the same
                    // contents still raises OnPropertyChanged and repeats the file checks.
                    if (inputFiles != value)
                    {
                        inputFiles = value;
                        OnPropertyChanged();
                    }
                }
            }

            [Browsable(true)]
            [Category("Input")]
            [Description("The input formalism to use. If omitted, the input formalism is selected based on the input file names.")]
            [Parameter("input", Shortcut = "I", Placeholder = "formalism")]
            [InputToolchain]
            public Guid InputFormalism
            {
                get { return inputFormalism; }
                set
                {
                    // Guid.Empty is the unset value. Run then selects the input toolchain from the
                    // file names instead of looking this identifier up.
                    if (inputFormalism != value)
                    {
                        inputFormalism = value;
                        OnPropertyChanged();
                    }
                }
            }

            [Browsable(true)]
            [Category("")]
            [Description("Show usage information.")]
            [Parameter("help", Shortcut = "?")]
            [DefaultValue(false)]
            public bool ShowHelp
            {
                get { return showHelp; }
                set
                {
                    if (showHelp != value)
                    {
                        showHelp = value;
                        OnPropertyChanged();
                    }
                }
            }

            [Browsable(true)]
            [Category("Configuration")]
            [Description("The number of simulation threads to use, or 0 to use one thread per CPU core (default).")]
            [Parameter("threads", Shortcut = "J", Placeholder = "n")]
            [DefaultValue(0)]
            public int ThreadCount
            {
                get { return threadCount; }
                set
                {
                    // Zero is valid and, per the description, means one thread per core. Negative
                    // values are recorded as an error by OnPropertyChanged.
                    if (threadCount != value)
                    {
                        threadCount = value;
                        OnPropertyChanged();
                    }
                }
            }

            [Browsable(true)]
            [Category("Configuration")]
            [Description("Collect diagnostic information during simulation. May reduce performance.")]
            [Parameter("collect-diagnostics", Shortcut = "D")]
            [DefaultValue(false)]
            public bool CollectDiagnostics
            {
                get { return collectDiagnostics; }
                set
                {
                    if (collectDiagnostics != value)
                    {
                        collectDiagnostics = value;
                        OnPropertyChanged();
                    }
                }
            }

            [Browsable(true)]
            [Category("Experiments")]
            [Description("Use the specified values for uninitialized constants, as in -E \"C1=5, C2=6, D=3.0\". "
                         + "May be specified more than once in order to perform multiple experiments.")]
            [Parameter("experiment", Shortcut = "E", Placeholder = "constants", AllowMultipleValues = true)]
            public string[] Experiments
            {
                get { return experiments; }
                set
                {
                    // With AllowMultipleValues, each -E occurrence adds one entry, and
                    // AnalyseModel passes the whole array to Experiment.Parse.
                    if (experiments != value)
                    {
                        experiments = value;
                        OnPropertyChanged();
                    }
                }
            }

            [Browsable(true)]
            [Category("Configuration")]
            [Description("The type of pseudo-random number generator to use.")]
            [Parameter("rng", Placeholder = "generator")]
            public RNGType RNGType
            {
                get { return rngType; }
                set
                {
                    if (rngType != value)
                    {
                        rngType = value;
                        OnPropertyChanged();
                    }
                }
            }

            [Browsable(true)]
            [Category("Configuration")]
            [Description("The maximum length of a simulation run, or 0 to specify no maximum length. "
                         + "If any run exceeds this number of steps and not all properties are decided, simulation is aborted. "
                         + "Default: 10000 steps.")]
            [Parameter("max-run-length", Placeholder = "n")]
            public int MaxRunLength
            {
                get { return maxRunLength; }
                set
                {
                    if (maxRunLength != value)
                    {
                        maxRunLength = value;
                        OnPropertyChanged();
                    }
                }
            }

            [Browsable(true)]
            [Category("Configuration")]
            [Description("The maximum number of states to store for cycle detection, or 0 to store the entire path. Default: 1 state.")]
            [Parameter("cycle-bound", Placeholder = "n")]
            public int MaxCycleLength
            {
                get { return maxCycleLength; }
                set
                {
                    if (maxCycleLength != value)
                    {
                        maxCycleLength = value;
                        OnPropertyChanged();
                    }
                }
            }

            [Browsable(true)]
            [Category("Configuration")]
            [Description("The maximum lookahead (value k) to perform during confluence or partial order checks. Default: 16 steps.")]
            [Parameter("max-lookahead", Placeholder = "k")]
            public int MaxLookahead
            {
                get { return maxLookahead; }
                set
                {
                    if (maxLookahead != value)
                    {
                        maxLookahead = value;
                        OnPropertyChanged();
                    }
                }
            }

            [Browsable(true)]
            [Category("Configuration")]
            [Description("Specifies how often a fully expanded state has to be seen during simulation with the confluence or partial order resolver (parameter l, to solve the ignoring problem). Default: every 64 steps.")]
            [Parameter("ignore-bound", Placeholder = "l")]
            public int IgnoreBound
            {
                get { return ignoreBound; }
                set
                {
                    if (ignoreBound != value)
                    {
                        ignoreBound = value;
                        OnPropertyChanged();
                    }
                }
            }

            [Browsable(false)]
            [Category("")]
            [Description("Starts a slave process for distributed simulation.")]
            [Parameter("slave")]
            [DefaultValue(false)]
            public bool IsSlave
            {
                get { return isSlave; }
                set
                {
                    if (isSlave != value)
                    {
                        isSlave = value;
                        OnPropertyChanged();
                    }
                }
            }

            [Browsable(false)]
            [Category("")]
            [Description("The IP of the network interface on which to listen for incoming connections when run as slave. "
                         + "When not specified, listen on all interfaces.")]
            [Parameter("slave-ip", Placeholder = "ip")]
            [DefaultValue("")]
            public string SlaveIP
            {
                get { return slaveIP; }
                set
                {
                    if (slaveIP != value)
                    {
                        slaveIP = value;
                        OnPropertyChanged();
                    }
                }
            }

            [Browsable(false)]
            [Category("")]
            [Description("The port on which to listen for incoming connections when run as slave. Default: 31417")]
            [Parameter("slave-port", Placeholder = "port")]
            [DefaultValue(31417)]
            public int SlavePort
            {
                get { return slavePort; }
                set
                {
                    if (slavePort != value)
                    {
                        slavePort = value;
                        OnPropertyChanged();
                    }
                }
            }

            [Browsable(true)]
            [Category("Configuration")]
            [Description("The maximum number of out-of-order observation batches to be stored per thread or slave thread. "
                         + "Default: 16 batches.")]
            [Parameter("buffer-size", Placeholder = "n")]
            [DefaultValue(16)]
            public int BufferSize
            {
                get { return bufferSize; }
                set
                {
                    if (bufferSize != value)
                    {
                        bufferSize = value;
                        OnPropertyChanged();
                    }
                }
            }

            [Browsable(true)]
            [Category("")]
            [Description("If specified, the analysis results will be written to this file.")]
            [Parameter("output", Shortcut = "O", Placeholder = "file")]
            public FileInfo OutputFile
            {
                get { return outputFile; }
                set
                {
                    // FileInfo is compared by reference, so any newly parsed path counts as a
                    // change.
                    if (outputFile != value)
                    {
                        outputFile = value;
                        OnPropertyChanged();
                    }
                }
            }

            [Browsable(true)]
            [Category("Input")]
            [Description("Flatten the model.")]
            [Parameter("flatten", Shortcut = "F")]
            public new bool FlattenModel
            {
                // Forwards to the base setting so the base class keeps the value. This declaration
                // only adds this tool's option metadata.
                get { return base.FlattenModel; }
                set { base.FlattenModel = value; }
            }

            [Browsable(true)]
            [Category("Input")]
            [Description("The type of the model to be simulated. Default: STA")]
            [Parameter("model-type", Shortcut = "M", Placeholder = "type")]
            [DefaultValue(0)]
            public new ModelType ModelType
            {
                get { return base.ModelType; }
                set { base.ModelType = value; }
            }

            [Browsable(true)]
            [Category("Configuration")]
            [Description("If specified, perform distributed simulation. "
                         + "Otherwise, a local multi-threaded simulation is performed.")]
            [Parameter("distributed")]
            [DefaultValue(false)]
            public new bool SimulationType
            {
                // Maps the bool option onto the base enum. Reading gives true only for
                // Distributed, and assigning false always selects Local.
                get { return base.SimulationType == Simulation.SimulationType.Distributed; }
                set { base.SimulationType = value ? Simulation.SimulationType.Distributed : Simulation.SimulationType.Local; }
            }

            [Browsable(true)]
            [Category("Configuration")]
            [Description("How to distribute the workload without introducing a bias in the evaluation. Default: Partition")]
            [Parameter("anti-bias", Placeholder = "strategy")]
            [DefaultValue(DistributionStrategy.Partition)]
            public new DistributionStrategy DistributionStrategy
            {
                get { return base.DistributionStrategy; }
                set { base.DistributionStrategy = value; }
            }

            [Browsable(true)]
            [Category("Configuration")]
            [Description("The statistical method used to evaluate properties. Default: ACI")]
            [Parameter("statistical", Placeholder = "method")]
            [DefaultValue(EvaluationMethod.ACI)]
            public new EvaluationMethod EvaluationMethod
            {
                get { return base.EvaluationMethod; }
                set { base.EvaluationMethod = value; }
            }

            [Browsable(true)]
            [Category("Nondeterminism")]
            [Description("The scheduler used to resolve temporal nondeterminism. Default: Strict")]
            [Parameter("scheduler", Shortcut = "S", Placeholder = "scheduler")]
            [DefaultValue(Scheduler.Strict)]
            public new Scheduler Scheduler
            {
                get { return base.Scheduler; }
                set { base.Scheduler = value; }
            }

            [Browsable(true)]
            [Category("Nondeterminism")]
            [Description("The resolver used to resolve structural nondeterminism. Default: Strict")]
            [Parameter("resolver", Shortcut = "R", Placeholder = "resolver")]
            [DefaultValue(Resolver.Strict)]
            public new Resolver Resolver
            {
                get { return base.Resolver; }
                set { base.Resolver = value; }
            }

            [Browsable(true)]
            [Category("Nondeterminism")]
            [Description("Uniformly resolve structural nondeterminism within the specified sets of actions, even when the Strict resolver is specified.")]
            [Parameter("resolve-uniformly", Placeholder = "action-sets")]
            [DefaultValue(null)]
            public new string ResolveUniformly
            {
                get { return base.ResolveUniformly; }
                set { base.ResolveUniformly = value; }
            }

            [Browsable(true)]
            [Category("Configuration")]
            [Description("The number of run results evaluated at once. Default: 10")]
            [Parameter("batch-size", Placeholder = "n")]
            [DefaultValue(10)]
            public new int BatchSize
            {
                get { return base.BatchSize; }
                set { base.BatchSize = value; }
            }

            [Browsable(true)]
            [Category("")]
            [Description("The number of simulation runs to perform, or 0 to automatically select the appropriate number of runs (default).")]
            [Parameter("runs", Shortcut = "N", Placeholder = "n")]
            [DefaultValue(0)]
            public new int RunCount
            {
                get { return base.RunCount; }
                set { base.RunCount = value; }
            }

            [Browsable(true)]
            [Category("")]
            [Description("The width parameter of the chosen statistical evaluation method, or 0 to automatically compute the width. "
                         + "Default: 0.01")]
            [Parameter("width", Shortcut = "W", Placeholder = "w")]
            [DefaultValue(0.01)]
            public new double Width
            {
                get { return base.Width; }
                set { base.Width = value; }
            }

            [Browsable(true)]
            [Category("")]
            [Description("The confidence parameter of the chosen statistical evaluation method, or 0 to automatically compute the confidence. "
                         + "Default: 0.95")]
            [Parameter("conf", Shortcut = "C", Placeholder = "c")]
            [DefaultValue(0.95)]
            public new double Confidence
            {
                get { return base.Confidence; }
                set { base.Confidence = value; }
            }

            [Browsable(true)]
            [Category("Configuration")]
            [Description("A file containing the URIs of the slaves to use in distributed simulation.")]
            [Parameter("slaves-file", Placeholder = "file")]
            [DefaultValue(null)]
            public new FileInfo SlaveListFile
            {
                get { return base.SlaveListFile; }
                set { base.SlaveListFile = value; }
            }

            [Browsable(true)]
            [Category("Traces")]
            [Description("Collect the traces of the simulation runs performed.")]
            [Parameter("collect-traces", Shortcut = "T")]
            [DefaultValue(false)]
            public new bool CollectTraces
            {
                get { return base.CollectTraces; }
                set { base.CollectTraces = value; }
            }

            [Browsable(true)]
            [Category("Traces")]
            [Description("The file to write the collected traces to. If not specified, they are returned as part of the analysis results.")]
            [Parameter("trace-file", Shortcut = "TF", Placeholder = "file")]
            [DefaultValue(null)]
            public new FileInfo TraceFile
            {
                get { return base.TraceFile; }
                set { base.TraceFile = value; }
            }

            [Browsable(true)]
            [Category("Traces")]
            [Description("The format of the trace file. Default: CSV")]
            [Parameter("trace-format", Placeholder = "format")]
            [DefaultValue(TraceStreamFormat.CSV)]
            public new TraceStreamFormat TraceFileFormat
            {
                get { return base.TraceFileFormat; }
                set { base.TraceFileFormat = value; }
            }

            [Browsable(true)]
            [Category("Traces")]
            [Description("Suppresses prompting to confirm you want to overwrite an existing output or trace file.")]
            [Parameter("no-prompt-overwrite", Shortcut = "Y")]
            [DefaultValue(false)]
            public new bool OverwriteTraceFile
            {
                get { return base.OverwriteTraceFile; }
                set { base.OverwriteTraceFile = value; }
            }

            [Browsable(true)]
            [Category("Traces")]
            [Description("A regular expression that characterises the labels of the transitions to be included in traces. "
                         + "Use \"delay\" as the label for delay transitions. Default: All transitions are included.")]
            [Parameter("trace-trans-filter", Placeholder = "regex")]
            [DefaultValue(null)]
            public new string TraceTransitionFilter
            {
                get { return base.TraceTransitionFilter; }
                set { base.TraceTransitionFilter = value; }
            }

            [Browsable(true)]
            [Category("Traces")]
            [Description("A regular expression that characterises the names of the variables to be included in traces. "
                         + "Default: All variables are included.")]
            [Parameter("trace-var-filter", Placeholder = "regex")]
            [DefaultValue(null)]
            public new string TraceVariableFilter
            {
                get { return base.TraceVariableFilter; }
                set { base.TraceVariableFilter = value; }
            }

            /// <summary>
            /// This property has no Parameter attribute and is hidden, so the setting appears as an
            /// option only in its inverted form, HideInitialState, below.
            /// </summary>
            [Browsable(false)]
            public new bool IncludeInitialState
            {
                get { return base.IncludeInitialState; }
                set { base.IncludeInitialState = value; }
            }

            [Browsable(true)]
            [Category("Traces")]
            [Description("Do not show the initial state of the simulation run at the start of each trace.")]
            [Parameter("trace-hide-start")]
            [DefaultValue(false)]
            public bool HideInitialState
            {
                // Stores the inverse in the base setting. For example, --trace-hide-start sets
                // this to true, which stores IncludeInitialState as false.
                get { return !base.IncludeInitialState; }
                set { base.IncludeInitialState = !value; }
            }

            /// <summary>
            /// Hidden like IncludeInitialState. The option for this setting is the inverted
            /// HideTraceEnd below.
            /// </summary>
            [Browsable(false)]
            public new bool IncludeTraceEnd
            {
                get { return base.IncludeTraceEnd; }
                set { base.IncludeTraceEnd = value; }
            }

            [Browsable(true)]
            [Category("Traces")]
            [Description("Do not show the reason for ending a simulation run at the end of each trace.")]
            [Parameter("trace-hide-end")]
            [DefaultValue(false)]
            public bool HideTraceEnd
            {
                // Same inversion as HideInitialState. Setting true stores false in
                // IncludeTraceEnd.
                get { return !base.IncludeTraceEnd; }
                set { base.IncludeTraceEnd = !value; }
            }

            [Browsable(true)]
            [Category("")]
            [Description("The seed value to be used for pseudo-random number generation.")]
            [Parameter("seed", Placeholder = "n")]
            [DefaultValue(null)]
            public new int? Seed
            {
                get { return base.Seed; }
                set { base.Seed = value; }
            }

            /// <summary>
            /// CallerMemberName supplies the setter's property name, so the string literals
            /// compared below must match the property names exactly. The base handler runs first,
            /// and then each checked property sets or clears its own entry through the indexer.
            /// </summary>
            protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                base.OnPropertyChanged(propertyName);

                if (propertyName == "InputFiles")
                {
                    // A null InputFiles array leaves this flag true, so the error entry is cleared
                    // rather than set.
                    var inputFilesOk = true;
                    if (inputFiles != null)
                        foreach (var inputFile in inputFiles)
                            if (!File.Exists(inputFile))
                            {
                                // Checking stops at the first bad file. For example, with
                                // {"a.modest", "b.modest"} where only b is missing, the stored
                                // message is File "b.modest" not found. Existence is tested before
                                // readability.
                                this["InputFiles"] = "File \"" + inputFile + "\" not found.";
                                inputFilesOk = false;
                                break;
                            }
                            else if (!CommandLineHelper.CanReadFile(inputFile))
                            {
                                this["InputFiles"] = "Cannot read file \"" + inputFile + "\".";
                                inputFilesOk = false;
                                break;
                            }

                    // Clearing on success matters. Without it, a message left from an earlier bad
                    // list would stay after a valid list is assigned.
                    if (inputFilesOk)
                        this["InputFiles"] = null;
                }
                // For example, ThreadCount -1 stores the message, while 0 or 4 clears any earlier
                // one.
                if (propertyName == "ThreadCount")
                    if (threadCount < 0)
                        this["ThreadCount"] = "The number of simulation threads must be non-negative.";
                    else
                        this["ThreadCount"] = null;
                if (propertyName == "MaxRunLength")
                    if (maxRunLength < 0)
                        this["MaxRunLength"] = "The maximum simulation run length must be non-negative.";
                    else
                        this["MaxRunLength"] = null;
                if (propertyName == "MaxCycleLength")
                    if (maxCycleLength < 0)
                        this["MaxCycleLength"] = "The cycle detection bound must be non-negative.";
                    else
                        this["MaxCycleLength"] = null;
                if (propertyName == "MaxLookahead")
                    if (maxLookahead < 0)
                        this["MaxLookahead"] = "The maximum confluence/partial-order lookahead must be non-negative.";
                    else
                        this["MaxLookahead"] = null;
                // Unlike the checks above, zero is rejected here as well. An ignore bound of 0
                // stores the error, and 1 and above clear it.
                if (propertyName == "IgnoreBound")
                    if (ignoreBound <= 0)
                        this["IgnoreBound"] = "The ignore bound parameter for confluence/partial order must be positive.";
                    else
                        this["IgnoreBound"] = null;
                // Also strictly positive, matching the declared default of 16 batches.
                if (propertyName == "BufferSize")
                    if (bufferSize <= 0)
                        this["BufferSize"] = "The size of the buffer must be positive.";
                    else
                        this["BufferSize"] = null;
            }
        }
    }
}
