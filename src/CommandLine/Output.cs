/*
 * Console implementations of the error and text-output interfaces. Errors go to standard error
 * prefixed with "Error: ", and analysis results go to standard output through a thin ITextStream
 * adapter.
 */
using System;
using System.IO;
using Modest.Modularity;

namespace Modest.CommandLine
{
    /// <summary>
    /// Reports errors on standard error and writes results to standard output.
    /// </summary>
    public sealed class ConsoleOutputHandler : IErrorHandler
    {
        private static readonly ConsoleOutputHandler instance = new ConsoleOutputHandler();

        public static ConsoleOutputHandler Instance
        {
            get { return instance; }
        }

        public void ReportError(string message)
        {
            Console.Error.WriteLine("Error: " + message);
        }

        public void WriteResults(IAnalysisResults results)
        {
            // A new adapter is created for each call; it neither flushes nor closes Console.Out.
            results.WriteResults(new StreamWriterTextStream(Console.Out));
        }
    }

    public sealed class StreamWriterTextStream : ITextStream
    {
        private readonly TextWriter writer;

        public StreamWriterTextStream(TextWriter writer)
        {
            this.writer = writer;
        }

        public void Write(string text)
        {
            writer.Write(text);
        }
    }
}
