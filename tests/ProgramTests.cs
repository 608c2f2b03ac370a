/*
 * Runs the built compiler as a separate dotnet process and checks its exit codes, console output
 * and written files, one test per job of the program. Before each test the constructor writes a
 * two-pin pin map and a small text pattern into a fresh temporary folder, and Dispose deletes that
 * folder afterwards. Run starts the program with that folder as its working directory, so relative
 * names in the arguments resolve there. PathOf builds the absolute paths that the program's
 * messages are expected to contain.
 */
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
        /// <summary>
        /// Pin A is on channel 0 and pin B on channel 1; any other pin name, such as C in
        /// ErrorsPrintTheirMessageAndExitCode, is missing from the map.
        /// </summary>
        private const string PinMap = "<PinMap><Pin Name=\"A\" Channel=\"0\" /><Pin Name=\"B\" Channel=\"1\" /></PinMap>";
        private const string Source = "// header\npattern p\npins A B\n    01\n    1X halt  // last\nend\n";

        /// <summary>
        /// xUnit creates a new instance of the class for each test, so every test gets its own
        /// uniquely named folder.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("digipat").FullName;

        public ProgramTests()
        {
            WriteFile("map.xml", PinMap);
            WriteFile("a.digipatsrc", Source);
        }

        /// <summary>
        /// The recursive delete also removes everything the program wrote during the test.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Help must come both with no arguments at all and with -help, and exit 0. "-o " keeps its
        /// trailing space because "  -o" alone would also match the "  -outdir" line.
        /// </summary>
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

        [Fact]
        public void CompileWritesBinaryThatDecompilesToTheSameText()
        {
            var (code, output, _) = Run("-pinmap", "map.xml", "a.digipatsrc");
            Assert.Equal(0, code);
            Assert.Contains("a.digipatsrc -> a.digipat", output);

            Assert.Equal(0, Run("-decompile", "-o", "b.digipatsrc", "a.digipat").Code);
            Assert.Equal(Source, ReadFile("b.digipatsrc"));
        }

        [Fact]
        public void DecompileOfNewerBinaryWarnsAndSucceeds()
        {
            Run("-pinmap", "map.xml", "a.digipatsrc");
            var binary = File.ReadAllBytes(PathOf("a.digipat"));
            binary[8] = 1; // the minor format version: 1.0 becomes 1.1
            File.WriteAllBytes(PathOf("a.digipat"), binary);

            // The warning goes to standard error, yet the exit code stays 0. With no -o, the
            // output takes the input's name with the .digipatsrc extension and overwrites the
            // original a.digipatsrc.
            var (code, _, error) = Run("-decompile", "a.digipat");
            Assert.Equal(0, code);
            Assert.Contains("Warning: Binary file", error);
            Assert.Equal(Source, ReadFile("a.digipatsrc"));
        }

        [Fact]
        public void EmitAndGzipChooseTheOutputFormat()
        {
            Run("-pinmap", "map.xml", "a.digipatsrc");
            var binary = File.ReadAllBytes(PathOf("a.digipat"));

            // "-o t" has no extension, and the test expects the program to add the one for the
            // emitted format.
            Assert.Equal(0, Run("-emit-txt", "-pinmap", "map.xml", "-o", "t", "a.digipatsrc").Code);
            Assert.Equal(Source, ReadFile("t.digipatsrc"));
            Assert.Equal(0, Run("-decompile", "-emit-bin", "-o", "c", "a.digipat").Code);
            // The comparison is byte for byte, so compiling text and re-emitting a binary must
            // give identical output.
            Assert.Equal(binary, File.ReadAllBytes(PathOf("c.digipat")));

            var (code, output, _) = Run("-emit-txt", "-emit-bin", "-pinmap", "map.xml", "a.digipatsrc");
            Assert.Equal(2, code);
            Assert.Contains("cannot be specified together", output);

            Assert.Equal(0, Run("-decompile", "-gzip-digipatsrc", "-o", "g", "a.digipat").Code);
            // Reading the file back through GZipStream shows it is really compressed, not only
            // named .gz.
            using (var reader = new StreamReader(new GZipStream(File.OpenRead(PathOf("g.digipatsrc.gz")), CompressionMode.Decompress)))
            {
                Assert.Equal(Source, reader.ReadToEnd());
            }
            // For a .gz input, the output name drops ".gz" before the extension is changed, so
            // g.digipatsrc.gz becomes g.digipat.
            Assert.Contains("g.digipatsrc.gz -> g.digipat", Run("-pinmap", "map.xml", "g.digipatsrc.gz").Output);
            Assert.Equal(binary, File.ReadAllBytes(PathOf("g.digipat")));
        }

        [Fact]
        public void OutputGoesWhereTheOptionsSay()
        {
            WriteFile("b.digipatsrc", Source);
            // A single -o path cannot serve two inputs, so the program rejects it with exit code
            // 2.
            var (code, output, _) = Run("-pinmap", "map.xml", "-o", "x.digipat", "a.digipatsrc", "b.digipatsrc");
            Assert.Equal(2, code);
            Assert.Contains("Do not specify an output file path", output);

            // The nested output folder does not exist beforehand. The bare input name "a" must
            // still produce a.digipat.
            Assert.Equal(0, Run("-pinmap", "map.xml", "-outdir", "made/here", "a", "b.digipatsrc").Code);
            Assert.True(File.Exists(PathOf("made/here/a.digipat")));
            Assert.True(File.Exists(PathOf("made/here/b.digipat")));

            Assert.Equal(0, Run("-emit-txt", "-pinmap", "map.xml", "a.digipatsrc").Code);
            // Without -o, emitting text from a .digipatsrc source writes a_out.digipatsrc instead
            // of overwriting the source.
            Assert.Equal(Source, ReadFile("a_out.digipatsrc"));

            (code, output, _) = Run("-emit-txt", "-pinmap", "map.xml", "-o", "a.digipatsrc", "a.digipatsrc");
            Assert.Equal(2, code);
            Assert.Contains("Output file path identical to source file path", output);
        }

        [Fact]
        public void BatchReportsBadFilesCompilesTheRestAndKeepsTheWorstCode()
        {
            WriteFile("x1.digipatsrc", Source);
            WriteFile("x2.digipatsrc", Source);
            // This file holds plain text despite its .gz name, so reading it through gzip fails.
            WriteFile("notgzip.digipatsrc.gz", Source);
            WriteFile("bad.digipatsrc", Source.Replace("01", "0"));

            // The wildcard x*.digipatsrc expands to x1 and x2, which must still compile although
            // the first two inputs fail. The batch then exits with 2.
            var (code, output, _) = Run("-pinmap", "map.xml", "notgzip.digipatsrc.gz", "bad.digipatsrc", "x*.digipatsrc");
            Assert.Equal(2, code);
            Assert.Contains("Error reading file: " + PathOf("notgzip.digipatsrc.gz"), output);
            Assert.Contains("Error reading file: " + PathOf("bad.digipatsrc") + ". line 4", output);
            Assert.Contains("x1.digipatsrc -> x1.digipat", output);
            Assert.Contains("x2.digipatsrc -> x2.digipat", output);

            (code, output, _) = Run("-pinmap", "map.xml", "none*.digipatsrc");
            Assert.Equal(2, code);
            Assert.Contains("Input file not found for input wildcard specification: none*.digipatsrc", output);
        }

        [Fact]
        public void CommentsAndBlockSizesShapeTheBinaryOnly()
        {
            Run("-pinmap", "map.xml", "a.digipatsrc");
            var binary = File.ReadAllBytes(PathOf("a.digipat"));

            Assert.Equal(0, Run("-no-comments", "-pinmap", "map.xml", "-o", "n", "a.digipatsrc").Code);
            Run("-decompile", "-o", "n.digipatsrc", "n.digipat");
            Assert.Equal("pattern p\npins A B\n    01\n    1X halt\nend\n", ReadFile("n.digipatsrc"));

            foreach (var (option, message) in new[] { ("PinStateBlock", "for pin states"),
                ("InstructionBlock", "for instructions"), ("CommentBlock", "per comments block") })
            {
                Assert.Equal(0, Run("--maxVectorsPer" + option, "1", "-pinmap", "map.xml", "-o", "k", "a.digipatsrc").Code);
                Assert.NotEqual(binary, File.ReadAllBytes(PathOf("k.digipat")));
                Run("-decompile", "-o", "k.digipatsrc", "k.digipat");
                Assert.Equal(Source, ReadFile("k.digipatsrc"));

                // A limit of 0 is rejected rather than taken as "no limit".
                var (code, output, _) = Run("--maxVectorsPer" + option, "0", "-pinmap", "map.xml", "a.digipatsrc");
                Assert.Equal(2, code);
                Assert.Contains(message + " must be a nonzero number", output);
            }
        }

        [Fact]
        public void PrivatePinStatesNeedTheirOption()
        {
            WriteFile("z.digipatsrc", Source.Replace("1X", "1Z"));
            var (code, output, _) = Run("-pinmap", "map.xml", "z.digipatsrc");
            Assert.Equal(1, code);
            Assert.Contains("line 5", output);

            Assert.Equal(0, Run("-allowprivatepinstates", "-pinmap", "map.xml", "z.digipatsrc").Code);
            Assert.True(File.Exists(PathOf("z.digipat")));
        }

        [Fact]
        public void ProfilePrintsTimeAndMemory()
        {
            // Only the labels are checked, since the times and memory figures differ from run to
            // run.
            var (code, output, _) = Run("-profile", "-fG", "-pinmap", "map.xml", "a.digipatsrc");
            Assert.Equal(0, code);
            foreach (var line in new[] { "Elapsed Time:", "Read time:", "Code gen time:", "Total time:",
                "Memory Usage:", "Private bytes:", "Peak working set:", "Peak virtual bytes:" })
            {
                Assert.Contains(line, output);
            }
        }

        [Fact]
        public void ErrorsPrintTheirMessageAndExitCode()
        {
            WriteFile("c.digipatsrc", Source.Replace("pins A B", "pins A C"));
            // Each entry gives the arguments, the expected exit code and a message fragment.
            // "-pinmap none" is expected to be resolved to none.xml in the test folder, and a pin
            // missing from the map fails with exit code 1.
            foreach (var (args, expectedCode, message) in new[]
            {
                (new[] { "-no-comments", "a.digipatsrc" }, 2, "Must specify pinmap file"),
                (new[] { "-pinmap", "none", "a.digipatsrc" }, 2, "Could not find pin map file: " + PathOf("none.xml")),
                (new[] { "-pinmap", "map.xml", "none.digipatsrc" }, 2, "Could not find source file: " + PathOf("none.digipatsrc")),
                (new[] { "-pinmap", "map.xml", "c.digipatsrc" }, 1, "line 3: pin 'C' is not in the pin map"),
            })
            {
                var (code, output, _) = Run(args);
                Assert.Equal(expectedCode, code);
                Assert.Contains(message, output);
            }
        }

        private (int Code, string Output, string Error) Run(params string[] args)
        {
            // DOTNET_HOST_PATH names the dotnet host that runs the tests; when it is unset,
            // "dotnet" is looked up on the PATH.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                WorkingDirectory = _folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The program's DLL is expected beside the test assembly. ArgumentList passes each
            // argument separately, so no quoting is needed.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DigitalPatternCompiler.dll"));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using (var process = Process.Start(start))
            {
                // Standard error is drained asynchronously while standard output is read to its
                // end. Reading the two pipes one after the other could block if the program filled
                // the pipe that is not being read.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                // Waiting for exit after both streams are drained makes ExitCode available.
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
