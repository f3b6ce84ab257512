/*
 * End-to-end tests that launch the built modes.dll through dotnet, as a user would, and check its
 * standard output, standard error and the files it writes. Start builds the process with both
 * streams redirected, and Run drains them and waits for exit. xUnit makes a new instance for each
 * test, so each test gets its own temporary working directory, which Dispose deletes. The
 * interrupt test calls libc kill, so it needs a platform that provides libc.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Xunit;

namespace Modest.Executables.Modes.Tests
{
    /// <summary>
    /// Runs the built program as a user does, in a directory of its own.
    /// </summary>
    public sealed class ModesTests : IDisposable
    {
        /// <summary>
        /// The program's path comes from swapping tests/bin for src/bin in this assembly's
        /// directory, so .../tests/bin/Debug/ becomes .../src/bin/Debug/modes.dll; both builds must
        /// share that layout.
        /// </summary>
        private static readonly string program = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("src", "bin")), "modes.dll");
        /// <summary>
        /// Four levels up from the test output directory is the repository root; the path is made
        /// absolute because the program runs in another working directory.
        /// </summary>
        private static readonly string walk = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../examples/walk.modest"));
        /// <summary>
        /// This is the program's working directory, so relative names such as out.txt and t.csv are
        /// created here.
        /// </summary>
        private readonly string directory = Directory.CreateTempSubdirectory().FullName;

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int signal);

        public void Dispose()
        {
            // The recursive delete also removes the result and trace files the program wrote.
            Directory.Delete(directory, true);
        }

        private Process Start(string[] args)
        {
            // Using ArgumentList passes each argument verbatim, so "N=5, M=3" stays one argument
            // despite its space.
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(program);
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            return Process.Start(info);
        }

        private (string Output, string Error) Run(params string[] args)
        {
            using (var process = Start(args))
            {
                // Standard output is read asynchronously while standard error is read to the end.
                // If both were read one after the other, a full, unread pipe could block the child
                // and hang the test.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEnd();
                // Both streams have ended by this point; waiting makes the process exit before it
                // is disposed.
                process.WaitForExit();
                return (output.Result, error);
            }
        }

        [Theory]
        [InlineData("--help")]
        [InlineData("-?")]
        public void HelpListsTheBrowsableOptionsByCategory(string option)
        {
            // The help text is still printed when other valid options follow the help flag.
            var output = Run(option, "--threads", "2").Output;
            Assert.StartsWith("Performs simulation and statistical model checking", output);
            Assert.Contains("Usage: modes [options] <files>", output);
            Assert.Matches(@"General:[\s\S]*-N +--runs <n> +The number of simulation runs[\s\S]*Input:[\s\S]*Traces:", output);
            Assert.Contains("-TF  --trace-file <file>", output);
            // The slave option is accepted (see SlaveModeIsNotImplemented) but must not appear in
            // the help.
            Assert.DoesNotMatch(@"--slave[- ]", output);
        }

        /// <summary>
        /// Each case gives the expected message and then the arguments. The --statistical case
        /// shows that a bad value is reported even though --help follows it.
        /// </summary>
        [Theory]
        [InlineData("Unknown option \"--foo\".", "--foo")]
        [InlineData("Missing value for option --threads.", "--threads")]
        [InlineData("Invalid value \"x\" for option --threads.", "--threads", "x")]
        [InlineData("Invalid value \"foo\" for option --statistical.", "--statistical", "foo", "--help")]
        [InlineData("The number of simulation threads must be non-negative.", "--threads", "-1")]
        [InlineData("The ignore bound parameter for confluence/partial order must be positive.", "--ignore-bound", "0")]
        [InlineData("The size of the buffer must be positive.", "--buffer-size", "0")]
        [InlineData("File \"none.modest\" not found.", "none.modest")]
        public void UsageErrorsStopBeforeAnythingRuns(string message, params string[] args)
        {
            var (output, error) = Run(args);
            Assert.Equal("", output);
            // The standard error is matched exactly, including the "\n" line endings and the usage
            // hint.
            Assert.Equal(message + "\nUse modes --help to show usage information.\n", error);
        }

        [Fact]
        public void SlaveModeIsNotImplemented()
        {
            Assert.Equal("Slave mode for distributed simulation is not yet implemented.\n", Run("--slave").Error);
        }

        [Fact]
        public void InputThatNoToolchainReadsIsAnError()
        {
            File.WriteAllText(Path.Combine(directory, "model.txt"), "");
            Assert.Equal("Error: No input file specified.\n", Run().Error);
            Assert.Equal("Error: No input file specified.\n", Run("--input", "Modest").Error);
            Assert.StartsWith("Error: No input formalism reads \".txt\" files", Run("model.txt").Error);
            // The input formalism is given as an identifier that names no installed component.
            var error = Run("--input", "11111111-2222-3333-4444-555555555555", "model.txt").Error;
            Assert.Equal("Error: Could not load component, check your modes installation.\n       Missing component is 11111111-2222-3333-4444-555555555555.\n", error);
        }

        [Fact]
        public void ParserTakesFlagsValuesShortcutsRepeatsFilesAndEnumsInAnyCase()
        {
            // This mixes short and long forms, repeats -E with two values and gives the enum value
            // in lower case; each experiment should then report 20 runs.
            var output = Run(walk, "-E", "N=4", "--experiment", "N=5", "-N", "20", "-D", "-T", "-TF", "t.csv", "--statistical", "aci", "--seed", "1").Output;
            Assert.Equal(2, Regex.Matches(output, "Runs: 20\n  Mean run length").Count);
            Assert.Contains("+ Experiment N=5", output);
            // The trace starts with a header, then run 1 at step 0 with an empty action and x
            // equal to 1.
            Assert.StartsWith("run,step,action,x\n1,0,,1\n", File.ReadAllText(Path.Combine(directory, "t.csv")));
        }

        [Fact]
        public void WalkEstimatesEachExperimentWithinItsInterval()
        {
            var (output, error) = Run(walk, "-E", "N=4", "-E", "N=5", "--seed", "1");
            // The groups capture N, the estimate and the two bounds of the interval.
            var estimates = Regex.Matches(output, @"\+ Experiment N=(\d)\n\n  Win: ([\d.]+) \(\d+/\d+ runs\), interval \[([\d.]+), ([\d.]+)\]");
            Assert.Equal(2, estimates.Count);
            foreach (Match estimate in estimates)
            {
                // Skip(2) drops the whole match and N, leaving estimate, lower bound and upper
                // bound.
                var value = estimate.Groups.Values.Skip(2).Select(group => double.Parse(group.Value, CultureInfo.InvariantCulture)).ToArray();
                // The true probability of winning is taken to be 1/N: for N=4 the interval must
                // contain 0.25.
                Assert.InRange(1.0 / int.Parse(estimate.Groups[1].Value), value[1], value[2]);
                Assert.InRange(value[0], value[1], value[2]);
            }
            Assert.Contains("Runs: ", output);
            Assert.EndsWith("Done. 100%\n", error);
        }

        [Fact]
        public void ResultsGoToANewFileOrReplaceItWithY()
        {
            var file = Path.Combine(directory, "out.txt");
            var output = Run(walk, "-E", "N=5", "-N", "100", "--seed", "1", "-O", "out.txt").Output;
            Assert.Equal(output, File.ReadAllText(file));
            // Progress lines on standard error end in "%\n", so the last piece is the message
            // after them. Without -Y, the existing out.txt must stay as it was.
            Assert.StartsWith("Error writing results to file: ", Run(walk, "-E", "N=3", "-N", "100", "-O", "out.txt").Error.Split("%\n")[^1]);
            Assert.Equal(output, File.ReadAllText(file));
            var replaced = Run(walk, "-E", "N=3", "-N", "100", "-O", "out.txt", "-Y").Output;
            Assert.Equal(replaced, File.ReadAllText(file));
        }

        [Theory]
        [InlineData("Experiment \"\": no value for constant \"N\".")]
        [InlineData("Experiment \"N=5, M=3\": unknown constant \"M\".", "-E", "N=5, M=3")]
        [InlineData("Experiment \"N=x\": bad value for constant \"N\".", "-E", "N=x")]
        public void ExperimentErrorsNameTheModelFile(string message, params string[] args)
        {
            // The model file goes first. The case with no -E leaves N unset, so the experiment
            // name is empty.
            var (output, error) = Run(args.Prepend(walk).ToArray());
            Assert.Equal("", output);
            Assert.Contains("Error: walk.modest: " + message + "\n", error);
        }

        [Fact]
        public void InterruptEndsALongAnalysisWithoutResults()
        {
            using (var process = Start(new[] { walk, "-E", "N=5", "-N", "100000000" }))
            {
                // The first line on standard error shows that the program has started before the
                // signal is sent.
                Assert.StartsWith("Initialising...", process.StandardError.ReadLine());
                // Signal 2 is SIGINT, the same signal as Ctrl+C in a terminal.
                kill(process.Id, 2);
                Assert.True(process.WaitForExit(10000));
                Assert.Equal("", process.StandardOutput.ReadToEnd());
            }
        }

        [Fact]
        public void TracesGoToTheTraceFileShapedByTheFilters()
        {
            // Traces go only to t.csv. The variable filter keeps the x column, --trace-hide-start
            // drops step 0, and the transition filter keeps the step action.
            var output = Run(walk, "-E", "N=5", "-T", "-N", "3", "--seed", "1", "-TF", "t.csv", "--trace-var-filter", "x|y", "--trace-hide-start", "--trace-trans-filter", "step").Output;
            Assert.DoesNotContain("run,", output);
            var lines = File.ReadAllLines(Path.Combine(directory, "t.csv"));
            Assert.Equal("run,step,action,x", lines[0]);
            Assert.Matches(@"^1,1,step,[02]$", lines[1]);
            // Each of the three runs ends with a deadlock line, so the run numbers are exactly 1,
            // 2 and 3.
            Assert.Equal(new[] { "1", "2", "3" }, lines.Where(line => line.Contains("end: deadlock")).Select(line => line.Split(',')[0]));
        }

        [Fact]
        public void AnExistingTraceFileIsRefusedWithoutY()
        {
            File.WriteAllText(Path.Combine(directory, "t.csv"), "kept");
            var (output, error) = Run(walk, "-E", "N=5", "-T", "-N", "3", "-TF", "t.csv");
            Assert.Equal("", output);
            Assert.Contains("Error: Cannot write the trace file: ", error);
            // The refused file keeps its earlier content.
            Assert.Equal("kept", File.ReadAllText(Path.Combine(directory, "t.csv")));
        }
    }
}
