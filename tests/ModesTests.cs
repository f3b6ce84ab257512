using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Modest.Executables.Modes.Tests
{
    /// <summary>
    /// Runs the built program as a user does, in a directory of its own.
    /// </summary>
    public sealed class ModesTests : IDisposable
    {
        private static readonly string program = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("src", "bin")), "modes.dll");
        private static readonly string walk = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../examples/walk.modest"));
        private readonly string directory = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(directory, true);
        }

        private Process Start(string[] args)
        {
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
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (output.Result, error);
            }
        }

        [Theory]
        [InlineData("--help")]
        [InlineData("-?")]
        public void HelpListsTheBrowsableOptionsByCategory(string option)
        {
            var output = Run(option, "--threads", "2").Output;
            Assert.StartsWith("Performs simulation and statistical model checking", output);
            Assert.Contains("Usage: modes [options] <files>", output);
            Assert.Matches(@"General:[\s\S]*-N +--runs <n> +The number of simulation runs[\s\S]*Input:[\s\S]*Traces:", output);
            Assert.Contains("-TF  --trace-file <file>", output);
            Assert.DoesNotMatch(@"--slave[- ]", output);
        }

        [Theory]
        [InlineData("Unknown option \"--foo\".", "--foo")]
        [InlineData("Missing value for option --threads.", "--threads")]
        [InlineData("Invalid value \"x\" for option --threads.", "--threads", "x")]
        [InlineData("Invalid value \"foo\" for option --statistical.", "--statistical", "foo", "--help")]
        [InlineData("The number of simulation threads must be non-negative.", "--threads", "-1")]
        [InlineData("The ignore bound parameter for confluence/partial order must be positive.", "--ignore-bound", "0")]
        [InlineData("File \"none.modest\" not found.", "none.modest")]
        public void UsageErrorsStopBeforeAnythingRuns(string message, params string[] args)
        {
            var (output, error) = Run(args);
            Assert.Equal("", output);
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
            Assert.StartsWith("Error: No input formalism reads \".txt\" files", Run("model.txt").Error);
            var error = Run("--input", "11111111-2222-3333-4444-555555555555", "model.txt").Error;
            Assert.Equal("Error: Could not load component, check your modes installation.\n       Missing component is 11111111-2222-3333-4444-555555555555.\n", error);
        }
    }
}
