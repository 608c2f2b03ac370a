using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace NationalInstruments.PatternBasedDigital.Compiler.ConsoleApplication.Tests
{
    /// <summary>
    /// One test a job of the program, each running the built program as its users do, in a
    /// temporary folder of its own.
    /// </summary>
    public sealed class ProgramTests : IDisposable
    {
        private const string PinMap = "<PinMap><Pin Name=\"A\" Channel=\"0\" /><Pin Name=\"B\" Channel=\"1\" /></PinMap>";
        private const string Source = "// header\npattern p\npins A B\n    01\n    1X halt  // last\nend\n";

        private readonly string _folder = Directory.CreateTempSubdirectory("digipat").FullName;

        public ProgramTests()
        {
            WriteFile("map.xml", PinMap);
            WriteFile("a.digipatsrc", Source);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void HelpPrintsHeaderUsageAndOptions()
        {
            foreach (var args in new[] { new string[0], new[] { "-help" } })
            {
                var (code, output, _) = Run(args);
                Assert.Equal(0, code);
                Assert.Contains("Digital Pattern Compiler version 21.8.0.0, File format version 1.0", output);
                Assert.Contains("  DigitalPatternCompiler [options] inputs", output);
                Assert.Contains("Options:", output);
                foreach (var option in new[] { "-help", "-pinmap", "-no-comments", "-decompile", "-gzip-digipatsrc",
                    "-emit-bin", "-emit-txt", "-o ", "-outdir", "-profile" })
                {
                    Assert.Contains("  " + option, output);
                }
            }
        }

        private (int Code, string Output, string Error) Run(params string[] args)
        {
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                WorkingDirectory = _folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DigitalPatternCompiler.dll"));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output, error.Result);
            }
        }

        private string PathOf(string name)
        {
            return Path.Combine(_folder, name);
        }

        private void WriteFile(string name, string text)
        {
            File.WriteAllText(PathOf(name), text);
        }

        private string ReadFile(string name)
        {
            return File.ReadAllText(PathOf(name));
        }
    }
}
