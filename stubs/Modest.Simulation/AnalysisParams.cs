// Stand-in for the simulation plug-in: the analysis parameters and the option enums.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Modest.Modularity;

namespace Modest.Simulation
{
    public enum ModelType { STA }

    public enum SimulationType { Local, Distributed }

    public enum DistributionStrategy { Partition }

    public enum EvaluationMethod { ACI }

    public enum Scheduler { Strict }

    public enum Resolver { Strict }

    public enum TraceStreamFormat { CSV }

    public enum RNGType { MersenneTwister }

    public partial class SimulationAnalysisToolchain
    {
        public class AnalysisParams : ParameterObject
        {
            private bool flattenModel;
            private ModelType modelType;
            private SimulationType simulationType;
            private DistributionStrategy distributionStrategy;
            private EvaluationMethod evaluationMethod;
            private Scheduler scheduler;
            private Resolver resolver;
            private string resolveUniformly;
            private int batchSize = 10;
            private int runCount;
            private double width = 0.01;
            private double confidence = 0.95;
            private FileInfo slaveListFile;
            private bool collectTraces;
            private FileInfo traceFile;
            private TraceStreamFormat traceFileFormat;
            private bool overwriteTraceFile;
            private string traceTransitionFilter;
            private string traceVariableFilter;
            private bool includeInitialState = true;
            private bool includeTraceEnd = true;
            private int? seed;

            public AnalysisParams() {}

            public AnalysisParams(AnalysisParams other)
                : base(other)
            {
                CopyFrom(other);
            }

            public AnalysisParams(SerializationInfo information, StreamingContext context)
                : base(information, context)
            {
                foreach (var property in Settings)
                {
                    var value = information.GetValue(property.Name, typeof(object));
                    property.SetValue(this, property.PropertyType == typeof(FileInfo) && value != null ? new FileInfo((string)value) : value);
                }
            }

            /// <summary>
            /// The properties declared here; FileInfo values are stored by full path.
            /// </summary>
            private static IEnumerable<PropertyInfo> Settings
            {
                get { return typeof(AnalysisParams).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly); }
            }

            public override void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                base.GetObjectData(info, context);
                foreach (var property in Settings)
                {
                    var value = property.GetValue(this);
                    info.AddValue(property.Name, value is FileInfo file ? file.FullName : value);
                }
            }

            public override void Load(IParameterObject parameters)
            {
                base.Load(parameters);
                CopyFrom((AnalysisParams)parameters);
            }

            public override object Clone()
            {
                return new AnalysisParams(this);
            }

            private void CopyFrom(AnalysisParams other)
            {
                foreach (var property in Settings)
                    property.SetValue(this, property.GetValue(other));
            }

            private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
            {
                if (!EqualityComparer<T>.Default.Equals(field, value))
                {
                    field = value;
                    OnPropertyChanged(propertyName);
                }
            }

            public bool FlattenModel
            {
                get { return flattenModel; }
                set { Set(ref flattenModel, value); }
            }

            public ModelType ModelType
            {
                get { return modelType; }
                set { Set(ref modelType, value); }
            }

            public SimulationType SimulationType
            {
                get { return simulationType; }
                set { Set(ref simulationType, value); }
            }

            public DistributionStrategy DistributionStrategy
            {
                get { return distributionStrategy; }
                set { Set(ref distributionStrategy, value); }
            }

            public EvaluationMethod EvaluationMethod
            {
                get { return evaluationMethod; }
                set { Set(ref evaluationMethod, value); }
            }

            public Scheduler Scheduler
            {
                get { return scheduler; }
                set { Set(ref scheduler, value); }
            }

            public Resolver Resolver
            {
                get { return resolver; }
                set { Set(ref resolver, value); }
            }

            /// <summary>
            /// Sets of actions such as "a,b;c,d" among which a choice is made uniformly.
            /// </summary>
            public string ResolveUniformly
            {
                get { return resolveUniformly; }
                set { Set(ref resolveUniformly, value); }
            }

            public int BatchSize
            {
                get { return batchSize; }
                set { Set(ref batchSize, value); }
            }

            public int RunCount
            {
                get { return runCount; }
                set { Set(ref runCount, value); }
            }

            public double Width
            {
                get { return width; }
                set { Set(ref width, value); }
            }

            public double Confidence
            {
                get { return confidence; }
                set { Set(ref confidence, value); }
            }

            public FileInfo SlaveListFile
            {
                get { return slaveListFile; }
                set { Set(ref slaveListFile, value); }
            }

            public bool CollectTraces
            {
                get { return collectTraces; }
                set { Set(ref collectTraces, value); }
            }

            public FileInfo TraceFile
            {
                get { return traceFile; }
                set { Set(ref traceFile, value); }
            }

            public TraceStreamFormat TraceFileFormat
            {
                get { return traceFileFormat; }
                set { Set(ref traceFileFormat, value); }
            }

            public bool OverwriteTraceFile
            {
                get { return overwriteTraceFile; }
                set { Set(ref overwriteTraceFile, value); }
            }

            public string TraceTransitionFilter
            {
                get { return traceTransitionFilter; }
                set { Set(ref traceTransitionFilter, value); }
            }

            public string TraceVariableFilter
            {
                get { return traceVariableFilter; }
                set { Set(ref traceVariableFilter, value); }
            }

            public bool IncludeInitialState
            {
                get { return includeInitialState; }
                set { Set(ref includeInitialState, value); }
            }

            public bool IncludeTraceEnd
            {
                get { return includeTraceEnd; }
                set { Set(ref includeTraceEnd, value); }
            }

            public int? Seed
            {
                get { return seed; }
                set { Set(ref seed, value); }
            }

            /// <summary>
            /// Reports only the values that would hang or crash the analysis.
            /// </summary>
            protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                base.OnPropertyChanged(propertyName);
                if (propertyName == "BatchSize")
                    this["BatchSize"] = batchSize > 0 ? null : "The batch size must be positive.";
                if (propertyName == "RunCount")
                    this["RunCount"] = runCount >= 0 ? null : "The number of runs must be non-negative.";
                if (propertyName == "Width")
                    this["Width"] = width >= 0 && width < 1 ? null : "The width must be at least 0 and less than 1.";
                if (propertyName == "Confidence")
                    this["Confidence"] = confidence >= 0 && confidence < 1 ? null : "The confidence must be at least 0 and less than 1.";
                if (propertyName == "TraceTransitionFilter" || propertyName == "TraceVariableFilter")
                {
                    this[propertyName] = null;
                    try
                    {
                        new Regex(propertyName == "TraceVariableFilter" ? traceVariableFilter ?? "" : traceTransitionFilter ?? "");
                    }
                    catch (ArgumentException)
                    {
                        this[propertyName] = "The trace filter is no valid regular expression.";
                    }
                }
            }
        }
    }
}
