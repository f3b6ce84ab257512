// Stand-in for the simulation plug-in: the analysis toolchain and the model interface it simulates.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Modest.Modularity;

namespace Modest.Simulation
{
    /// <summary>
    /// A model as the engine sees it. A state holds one value per constant and variable.
    /// </summary>
    public interface ISimulationModel : IModel
    {
        IDictionary<string, Type> OpenConstants { get; }

        /// <summary>
        /// The index of each variable's value in a state.
        /// </summary>
        IDictionary<string, int> Variables { get; }

        IList<string> Properties { get; }

        object[] GetInitialState(IDictionary<string, object> constants);

        /// <summary>
        /// Whether the expression of a property holds in a state.
        /// </summary>
        bool Holds(int property, object[] state);

        /// <summary>
        /// The alternatives enabled in a state, each with its action and its branches.
        /// </summary>
        IList<(string Action, (double Weight, object[] Target)[] Branches)> GetAlternatives(object[] state);
    }

    [Guid("32d8f9b5-81f2-40c5-a724-609f846440cb")]
    public partial class SimulationAnalysisToolchain : IAnalysisToolchain
    {
        public Guid AnalysisEngine
        {
            get { return typeof(SimulationEngine).GUID; }
        }

        public IDictionary<string, Type> GetExperimentParameters(IParameterObject parameters, IModel model)
        {
            return ((ISimulationModel)model).OpenConstants;
        }

        public IAnalysisResults Analyze(IParameterObject parameters, IModel model, Experiment[] experiments, OperationState operationState, IErrorHandler errors)
        {
            var engine = (SimulationEngine)Components.Instance.GetRequired(AnalysisEngine);
            return engine.Analyze((AnalysisParams)parameters, (ISimulationModel)model, experiments, operationState, errors);
        }
    }
}
