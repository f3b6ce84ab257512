// Stand-in for the simulation plug-in: the engine that simulates a model in batches of runs and
// evaluates its properties with the ACI method. Slaves of a distributed simulation are local
// workers here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.Random;
using Modest.Modularity;

namespace Modest.Simulation
{
    [Guid("5b0e8a43-6f0d-4c55-9b8e-2f5a7d1c3e90")]
    public class SimulationEngine : IAnalysisEngine
    {
        private readonly EngineParams engineParameters = new EngineParams();

        public ParameterObject EngineParameters
        {
            get { return engineParameters; }
        }

        public IAnalysisResults Analyze(SimulationAnalysisToolchain.AnalysisParams parameters, ISimulationModel model, Experiment[] experiments, OperationState operationState, IErrorHandler errors)
        {
            if ((parameters.RunCount == 0 ? 1 : 0) + (parameters.Width == 0 ? 1 : 0) + (parameters.Confidence == 0 ? 1 : 0) > 1)
            {
                errors.ReportError("At most one of the number of runs, the width and the confidence may be 0.");
                return null;
            }
            var workers = engineParameters.ThreadCount == 0 ? Environment.ProcessorCount : engineParameters.ThreadCount;
            if (parameters.SimulationType == SimulationType.Distributed)
            {
                // One local worker stands in for each slave that the slaves file lists.
                workers = parameters.SlaveListFile != null && parameters.SlaveListFile.Exists ? File.ReadLines(parameters.SlaveListFile.FullName).Count(line => line.Trim() != "") : 0;
                if (workers == 0)
                {
                    errors.ReportError("Distributed simulation needs a slaves file that lists at least one slave.");
                    return null;
                }
            }
            var traces = parameters.CollectTraces ? new StringBuilder() : null;
            var results = new StringBuilder();
            var seed = parameters.Seed ?? Environment.TickCount;
            for (var i = 0; i < experiments.Length; i++)
            {
                operationState.Status = "Simulating " + (experiments[i].Constants.Count == 0 ? "the model" : experiments[i].ToString()) + "...";
                var job = new Job(engineParameters, parameters, model, experiments[i], seed, workers, traces);
                if (!job.Simulate(results, operationState, i, experiments.Length, errors))
                    return null;
            }
            if (traces == null)
                return new SimulationResults(results.ToString());
            if (parameters.TraceFile == null)
                return new SimulationResults(results.Append(traces).ToString());
            try
            {
                using (var writer = new StreamWriter(parameters.TraceFile.Open(parameters.OverwriteTraceFile ? FileMode.Create : FileMode.CreateNew, FileAccess.Write)))
                    writer.Write(traces);
            }
            catch (Exception e)
            {
                errors.ReportError("Cannot write the trace file: " + e.Message);
                return null;
            }
            return new SimulationResults(results.ToString());
        }
    }

    /// <summary>
    /// The simulation of one experiment.
    /// </summary>
    internal sealed class Job
    {
        private static readonly string[] endings = { "decided", "deadlock", "cycle" };
        private readonly EngineParams engineParameters;
        private readonly SimulationAnalysisToolchain.AnalysisParams parameters;
        private readonly ISimulationModel model;
        private readonly Experiment experiment;
        private readonly int seed;
        private readonly int workers;
        private readonly StringBuilder traces;
        private readonly object[] initialState;
        private readonly string[][] uniformSets;
        private readonly Regex transitionFilter;
        private readonly KeyValuePair<string, int>[] traceColumns;

        public Job(EngineParams engineParameters, SimulationAnalysisToolchain.AnalysisParams parameters, ISimulationModel model, Experiment experiment, int seed, int workers, StringBuilder traces)
        {
            this.engineParameters = engineParameters;
            this.parameters = parameters;
            this.model = model;
            this.experiment = experiment;
            this.seed = seed;
            this.workers = workers;
            this.traces = traces;
            initialState = model.GetInitialState(experiment.Constants);
            uniformSets = (parameters.ResolveUniformly ?? "").Split(';').Select(set => set.Split(',', StringSplitOptions.TrimEntries)).ToArray();
            transitionFilter = new Regex("^(?:" + (parameters.TraceTransitionFilter ?? ".*") + ")$");
            var variableFilter = new Regex("^(?:" + (parameters.TraceVariableFilter ?? ".*") + ")$");
            traceColumns = model.Variables.Where(variable => variableFilter.IsMatch(variable.Key)).ToArray();
        }

        /// <summary>
        /// Runs batches on the workers and counts them in their own order until the runs
        /// suffice, then appends the results; false after an error or cancellation.
        /// </summary>
        public bool Simulate(StringBuilder results, OperationState operationState, int index, int count, IErrorHandler errors)
        {
            var batchSize = parameters.BatchSize;
            var runCount = parameters.RunCount;
            var batchCount = runCount > 0 ? (runCount + batchSize - 1) / batchSize : int.MaxValue;
            var finished = new Dictionary<int, Batch>();
            var next = 0;
            var counted = 0;
            var stop = false;
            var gate = new object();
            traces?.AppendLine("run,step,action" + string.Concat(traceColumns.Select(column => "," + column.Key)));
            for (var i = 0; i < workers; i++)
            {
                var thread = new Thread(() =>
                {
                    while (true)
                    {
                        int batchIndex;
                        lock (gate)
                        {
                            while (!stop && next - counted > engineParameters.BufferSize * workers)
                                Monitor.Wait(gate);
                            if (stop || next == batchCount)
                                return;
                            batchIndex = next++;
                        }
                        var batch = RunBatch(batchIndex, Math.Min(batchSize, runCount > 0 ? runCount - batchIndex * batchSize : batchSize));
                        lock (gate)
                        {
                            finished[batchIndex] = batch;
                            Monitor.PulseAll(gate);
                        }
                    }
                });
                thread.IsBackground = true;
                thread.Start();
            }

            var total = new Batch(model.Properties.Count, null);
            var z = Normal.InvCDF(0, 1, (1 + parameters.Confidence) / 2);
            lock (gate)
            {
                try
                {
                    while (true)
                    {
                        Batch batch;
                        while (!finished.Remove(counted, out batch))
                        {
                            if (operationState.CancellationToken.IsCancellationRequested)
                                return false;
                            Monitor.Wait(gate, 100);
                        }
                        counted++;
                        Monitor.PulseAll(gate);
                        if (batch.Error != null)
                        {
                            errors.ReportError(batch.Error);
                            return false;
                        }
                        total.Add(batch);
                        traces?.Append(batch.Trace);
                        // The largest half-width against the width wanted gives the share of runs done.
                        var done = runCount > 0 ? (double)total.Runs / runCount : Math.Min(1, Math.Pow(parameters.Width / total.Successes.Max(k => z * Deviation(k, total.Runs)), 2));
                        operationState.Progress = (float)((index + done) / count);
                        if (done >= 1)
                            break;
                    }
                }
                finally
                {
                    stop = true;
                    Monitor.PulseAll(gate);
                }
            }
            WriteResults(results, total, z);
            return true;
        }

        private static double Estimate(int successes, int runs)
        {
            return (successes + 2.0) / (runs + 4);
        }

        private static double Deviation(int successes, int runs)
        {
            var estimate = Estimate(successes, runs);
            return Math.Sqrt(estimate * (1 - estimate) / (runs + 4));
        }

        private void WriteResults(StringBuilder results, Batch total, double z)
        {
            var culture = CultureInfo.InvariantCulture;
            results.AppendLine(("+ Experiment " + experiment).TrimEnd()).AppendLine();
            for (var i = 0; i < model.Properties.Count; i++)
            {
                var k = total.Successes[i];
                var deviation = Deviation(k, total.Runs);
                var center = Estimate(k, total.Runs);
                // Without a confidence the width is given and the confidence computed, else the reverse.
                var halfWidth = parameters.Confidence == 0 ? parameters.Width : z * deviation;
                var confidence = parameters.Confidence == 0 ? 2 * Normal.CDF(0, 1, parameters.Width / deviation) - 1 : parameters.Confidence;
                results.AppendFormat(culture, "  {0}: {1:0.######} ({2}/{3} runs), interval [{4:0.######}, {5:0.######}] of width {6:0.######} with confidence {7:0.######}",
                                     model.Properties[i], (double)k / total.Runs, k, total.Runs, Math.Max(0, center - halfWidth), Math.Min(1, center + halfWidth), halfWidth, confidence).AppendLine();
            }
            results.AppendLine().AppendFormat(culture, "  Runs: {0}", total.Runs).AppendLine();
            if (engineParameters.CollectDiagnostics)
            {
                results.AppendFormat(culture, "  Mean run length: {0:0.###} steps", (double)total.Steps / total.Runs).AppendLine();
                results.AppendFormat(culture, "  Runs ended: {0} by decision, {1} by deadlock, {2} by cycle", total.Endings[0], total.Endings[1], total.Endings[2]).AppendLine();
            }
            results.AppendLine();
        }

        /// <summary>
        /// Runs a batch with a generator seeded by the seed and the batch's index.
        /// </summary>
        private Batch RunBatch(int batchIndex, int runs)
        {
            var random = new MersenneTwister(unchecked(seed * 100003 + batchIndex));
            var batch = new Batch(model.Properties.Count, traces == null ? null : new StringBuilder());
            try
            {
                for (var i = 0; i < runs; i++)
                    Run(random, batchIndex * parameters.BatchSize + i + 1, batch);
            }
            catch (InvalidOperationException e)
            {
                batch.Error = e.Message;
            }
            return batch;
        }

        private void Run(Random random, int number, Batch batch)
        {
            var state = initialState;
            var decided = new bool[model.Properties.Count];
            var recent = new List<object[]> { state };
            var steps = 0;
            int ending;
            if (parameters.IncludeInitialState)
                AppendTraceRow(batch.Trace, number, steps, "", state);
            while (true)
            {
                for (var i = 0; i < decided.Length; i++)
                    decided[i] = decided[i] || model.Holds(i, state);
                if (decided.All(value => value))
                {
                    ending = 0;
                    break;
                }
                var alternatives = model.GetAlternatives(state);
                if (alternatives.Count == 0)
                {
                    ending = 1;
                    break;
                }
                if (steps == engineParameters.MaxRunLength && steps > 0)
                    throw new InvalidOperationException("A run exceeded " + steps + " steps with properties undecided.");
                var alternative = alternatives[0];
                if (alternatives.Count > 1)
                {
                    var actions = alternatives.Select(candidate => candidate.Action).ToArray();
                    if (!uniformSets.Any(set => actions.All(set.Contains)))
                        throw new InvalidOperationException("Nondeterministic choice between the actions " + string.Join(", ", actions) + "; use --resolve-uniformly to choose uniformly.");
                    alternative = alternatives[random.Next(alternatives.Count)];
                }
                var choice = random.NextDouble() * alternative.Branches.Sum(branch => branch.Weight);
                var target = alternative.Branches[alternative.Branches.Length - 1].Target;
                foreach (var branch in alternative.Branches)
                    if ((choice -= branch.Weight) < 0)
                    {
                        target = branch.Target;
                        break;
                    }
                steps++;
                if (transitionFilter.IsMatch(alternative.Action))
                    AppendTraceRow(batch.Trace, number, steps, alternative.Action, target);
                // Cycle detection looks back over the states reached by steps of probability 1.
                if (alternatives.Count > 1 || alternative.Branches.Length > 1)
                    recent.Clear();
                else if (recent.Any(previous => previous.SequenceEqual(target)))
                {
                    ending = 2;
                    break;
                }
                state = target;
                recent.Add(state);
                if (engineParameters.MaxCycleLength > 0 && recent.Count > engineParameters.MaxCycleLength)
                    recent.RemoveAt(0);
            }
            batch.Runs++;
            batch.Steps += steps;
            batch.Endings[ending]++;
            for (var i = 0; i < decided.Length; i++)
                if (decided[i])
                    batch.Successes[i]++;
            if (parameters.IncludeTraceEnd)
                AppendTraceRow(batch.Trace, number, steps, "end: " + endings[ending], null);
        }

        private void AppendTraceRow(StringBuilder trace, int number, int step, string action, object[] state)
        {
            if (trace == null)
                return;
            trace.Append(number).Append(',').Append(step).Append(',').Append(action);
            if (state != null)
                foreach (var column in traceColumns)
                    trace.Append(',').Append(Convert.ToString(state[column.Value], CultureInfo.InvariantCulture));
            trace.AppendLine();
        }
    }

    /// <summary>
    /// The counts of a batch of runs, or of all runs counted so far.
    /// </summary>
    internal sealed class Batch
    {
        public readonly int[] Successes;
        public readonly int[] Endings = new int[3];
        public readonly StringBuilder Trace;
        public int Runs;
        public long Steps;
        public string Error;

        public Batch(int properties, StringBuilder trace)
        {
            Successes = new int[properties];
            Trace = trace;
        }

        public void Add(Batch other)
        {
            Runs += other.Runs;
            Steps += other.Steps;
            for (var i = 0; i < Successes.Length; i++)
                Successes[i] += other.Successes[i];
            for (var i = 0; i < Endings.Length; i++)
                Endings[i] += other.Endings[i];
        }
    }

    /// <summary>
    /// The settings of the engine, set by name. MaxLookahead and IgnoreBound are kept for the
    /// confluence and partial-order resolvers, which this stand-in does not have.
    /// </summary>
    public sealed class EngineParams : ParameterObject
    {
        private int threadCount;
        private bool collectDiagnostics;
        private RNGType rngType;
        private int maxRunLength;
        private int maxCycleLength;
        private int maxLookahead;
        private int ignoreBound;
        private int bufferSize;

        public int ThreadCount
        {
            get { return threadCount; }
            set { threadCount = value; }
        }

        public bool CollectDiagnostics
        {
            get { return collectDiagnostics; }
            set { collectDiagnostics = value; }
        }

        public RNGType RNGType
        {
            get { return rngType; }
            set { rngType = value; }
        }

        public int MaxRunLength
        {
            get { return maxRunLength; }
            set { maxRunLength = value; }
        }

        public int MaxCycleLength
        {
            get { return maxCycleLength; }
            set { maxCycleLength = value; }
        }

        public int MaxLookahead
        {
            get { return maxLookahead; }
            set { maxLookahead = value; }
        }

        public int IgnoreBound
        {
            get { return ignoreBound; }
            set { ignoreBound = value; }
        }

        public int BufferSize
        {
            get { return bufferSize; }
            set { bufferSize = value; }
        }

        public override object Clone()
        {
            return MemberwiseClone();
        }
    }

    public sealed class SimulationResults : IAnalysisResults
    {
        private readonly string text;

        public SimulationResults(string text)
        {
            this.text = text;
        }

        public void WriteResults(ITextStream textStream)
        {
            textStream.Write(text);
        }
    }
}
