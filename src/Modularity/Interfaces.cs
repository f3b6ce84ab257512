/*
 * Contracts between the command-line front end and plug-in components. An input toolchain loads
 * streams into a model. An analysis toolchain names a model's open constants and analyzes the
 * model under experiments. Results are written to a text stream. Errors flow through
 * IErrorHandler, whose default method wraps a handler so that every message gets a location
 * prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Modest.Modularity
{
    public interface IInputToolchain
    {
        string Name { get; }
        string FileExtension { get; }
        IParameterObject GetDefaultInputParameters();
        IModel Load(IParameterObject parameters, Stream[] streams, IEnumerable<string> names, OperationState operationState, IErrorHandler errors);
    }

    public interface IAnalysisToolchain
    {
        Guid AnalysisEngine { get; }

        /// <summary>
        /// The open constants of the model with their types, which experiments give values.
        /// </summary>
        IDictionary<string, Type> GetExperimentParameters(IParameterObject parameters, IModel model);

        IAnalysisResults Analyze(IParameterObject parameters, IModel model, Experiment[] experiments, OperationState operationState, IErrorHandler errors);
    }

    public interface IAnalysisEngine
    {
        ParameterObject EngineParameters { get; }
    }

    public interface IModel
    {
        /// <summary>
        /// The name of the first input file.
        /// </summary>
        string OriginalDocument { get; }
    }

    public interface IAnalysisResults
    {
        void WriteResults(ITextStream textStream);
    }

    public interface ITextStream
    {
        void Write(string text);
    }

    public interface IErrorHandler
    {
        void ReportError(string message);

        /// <summary>
        /// A default interface method, so implementers such as ConsoleOutputHandler inherit it. The
        /// source argument does not affect the result.
        /// </summary>
        IErrorHandler GetLocationErrorHandler(DocumentLocation location, Guid source)
        {
            return new LocationErrorHandler(this, location);
        }
    }

    /// <summary>
    /// Reports each error with its location in front.
    /// </summary>
    internal sealed class LocationErrorHandler : IErrorHandler
    {
        private readonly IErrorHandler errors;
        private readonly DocumentLocation location;

        public LocationErrorHandler(IErrorHandler errors, DocumentLocation location)
        {
            this.errors = errors;
            this.location = location;
        }

        public void ReportError(string message)
        {
            // With location "walk.modest" and message "x", the inner handler receives
            // "walk.modest: x".
            errors.ReportError(location + ": " + message);
        }
    }

    public sealed class DocumentLocation
    {
        private readonly string document;

        public DocumentLocation(string document)
        {
            this.document = document;
        }

        public override string ToString()
        {
            // The location prints as the document name alone.
            return document;
        }
    }
}
