/*
 * Console helpers for the command-line front end. They pick an input toolchain from the first
 * file's extension among the registered components, and open all input files as streams for one
 * callback, closing them afterwards. They also test whether a file opens for reading, and print an
 * operation's status and percentage to standard error while it runs. BindToConsole subscribes to
 * Completed and starts a background thread, so it has to be called before MarkCompleted for the
 * final line to appear.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Modest.Modularity;

namespace Modest.CommandLine
{
    public static class CommandLineHelper
    {
        public static string ExecutableName
        {
            get { return Assembly.GetEntryAssembly().GetName().Name; }
        }

        /// <summary>
        /// The loaded input toolchain that reads files with the first file's extension, or null
        /// after an error.
        /// </summary>
        public static IInputToolchain SelectInputToolchain(string[] files)
        {
            if (files == null || files.Length == 0)
            {
                Console.Error.WriteLine("Error: No input file specified.");
                return null;
            }
            var extension = Path.GetExtension(files[0]);
            // The first registered toolchain whose extension matches wins, and case is ignored, so
            // "Walk.MODEST" gives ".MODEST", which matches ".modest". A file with no extension
            // gives an empty string, which matches only a toolchain whose extension is empty.
            var toolchain = Components.Instance.GetAll<IInputToolchain>().FirstOrDefault(candidate => string.Equals(candidate.FileExtension, extension, StringComparison.OrdinalIgnoreCase));
            if (toolchain == null)
                Console.Error.WriteLine("Error: No input formalism reads \"{0}\" files; use --input to choose one.", extension);
            return toolchain;
        }

        public static void UsingInputStreams(string[] files, Action<Stream[]> action)
        {
            // Streams are opened in the order of the file names, so the action can pair them by
            // index.
            var streams = files.Select(file => (Stream)File.OpenRead(file)).ToArray();
            try
            {
                action(streams);
            }
            finally
            {
                foreach (var stream in streams)
                    stream.Dispose();
            }
        }

        public static bool CanReadFile(string file)
        {
            try
            {
                // The file is opened and closed at once. Any exception, such as a missing file or
                // denied access, gives false.
                File.OpenRead(file).Dispose();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Shows the status and progress on standard error now, then every interval from a
        /// background thread, and a last time when the operation is marked completed.
        /// </summary>
        public static void BindToConsole(OperationState operationState)
        {
            // The event is both the stop signal for the thread and the lock that keeps the final
            // Show and a periodic Show from printing at the same time.
            var completed = new ManualResetEventSlim();
            operationState.Completed += () =>
            {
                lock (completed)
                {
                    completed.Set();
                    Show(operationState);
                }
            };
            Show(operationState);
            var thread = new Thread(() =>
            {
                // Wait returns true once Completed has set the event, which ends the loop.
                // Otherwise it times out after Interval milliseconds and the state is shown. The
                // IsSet check under the lock stops a periodic line from following the final one.
                while (!completed.Wait(operationState.Interval))
                    lock (completed)
                        if (!completed.IsSet)
                            Show(operationState);
            });
            // As a background thread it does not keep the process alive if Completed is never
            // raised.
            thread.IsBackground = true;
            thread.Start();
        }

        private static void Show(OperationState operationState)
        {
            // Progress is a fraction, so 0.25 prints "25%".
            Console.Error.WriteLine("{0} {1:0}%", operationState.Status, operationState.Progress * 100);
        }
    }
}
