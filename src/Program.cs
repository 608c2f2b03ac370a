/*
 * Reads each pattern file named on the command line and writes it back out in another format. Main
 * parses the arguments into Settings, then for each compile target calls Read to load a text or
 * binary pattern and Write to emit it in the requested output format. Read and Write catch their
 * own exceptions, print a message and return null or false, so one failing file does not stop the
 * rest of the batch. Every caught exception goes through the shared exit code, which only ever
 * rises: 0 means no errors, 1 means a CompileException occurred, and 2 means any other exception
 * occurred. With profiling on, Main also prints parse and code-generation times and process memory
 * for each target.
 */
using NationalInstruments.PatternBasedDigital.Model;
using NationalInstruments.PatternBasedDigital.Model.Compiler.BackEnd;
using NationalInstruments.PatternBasedDigital.Model.Compiler.FrontEnd;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using BackEndOptions = NationalInstruments.PatternBasedDigital.Model.Compiler.BackEnd.Options;
using FrontEndOptions = NationalInstruments.PatternBasedDigital.Model.Compiler.FrontEnd.Options;

namespace NationalInstruments.PatternBasedDigital.Compiler.ConsoleApplication
{
    class Program
    {
        /// <summary>
        /// Shared by Main, Read and Write across all targets, so it ends as the worst result seen
        /// in the whole run.
        /// </summary>
        private static int _exitCode = 0;

        /// <summary>
        /// Math.Max keeps the most severe code. For example, a general exception on the first file
        /// gives 2, and a later CompileException computes 1 but leaves the code at 2.
        /// </summary>
        static void UpdateExitCodeForException(Exception e)
        {
            var newCode = (e is CompileException) ? 1 : 2;
            _exitCode = Math.Max(_exitCode, newCode);
        }

        static int Main(string[] args)
        {
            try
            {
                // Argument errors thrown here reach the outer catch, which sets exit code 2 and
                // compiles nothing.
                var programSettings = new Settings(args);
                if (programSettings.Help)
                {
                    // Help is set for an explicit help option and also for no arguments or no
                    // source files; all of these return 0 without compiling.
                    return _exitCode;
                }

                foreach (var compileTarget in programSettings.CompileTargets)
                {
                    using Process currentProcess = Process.GetCurrentProcess();
                    // The stopwatch is only started when profiling, so otherwise every elapsed
                    // value read from it stays zero.
                    Stopwatch stopWatch = new Stopwatch();
                    if (programSettings.Profile)
                    {
                        stopWatch.Start();
                    }

                    var pattern = Read(programSettings, compileTarget.SourcePath);
                    // This is sampled while the stopwatch is still running, which splits the total
                    // into a parse part and a code-generation part.
                    var parseTime = stopWatch.Elapsed.TotalSeconds;

                    // Write runs only when Read succeeded, and the success line is printed only
                    // when both steps succeed.
                    if (pattern != null && Write(pattern, programSettings, compileTarget.OutputPath))
                    {
                        Console.WriteLine(Path.GetFileName(compileTarget.SourcePath) + " -> " +
                            Path.GetFileName(compileTarget.OutputPath));
                    }

                    if (programSettings.Profile)
                    {
                        // The watch is stopped before the forced collection, so garbage-collection
                        // time is left out of the reported totals.
                        stopWatch.Stop();
                    }

                    if (programSettings.ForceGarbageCollection)
                    {
                        // Collecting twice around the finalizer waits also reclaims objects that
                        // stayed alive only until their finalizers ran, before the memory figures
                        // are read.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }

                    if (programSettings.Profile)
                    {
                        Console.WriteLine();
                        Console.WriteLine(HelpString.ProfileTime);
                        Console.WriteLine(new string('-', HelpString.ProfileTime.Length));
                        Console.WriteLine(HelpString.ProfileTimeParse, parseTime);
                        // Code-generation time is the total minus the parse time. For example, 3.5
                        // s total with 1.2 s of parsing prints 2.3 s.
                        Console.WriteLine(HelpString.ProfileTimeCodeGen, stopWatch.Elapsed.TotalSeconds - parseTime);
                        Console.WriteLine(HelpString.ProfileTimeTotal, stopWatch.Elapsed.TotalSeconds);
                        Console.WriteLine();
                        Console.WriteLine(HelpString.ProfileMemory);
                        Console.WriteLine(new string('-', HelpString.ProfileMemory.Length));
                        // Converts bytes to MiB. For example, 52,428,800 bytes prints as 50.
                        const double bytesPerMB = 1024 * 1024;
                        Console.WriteLine(HelpString.ProfileMemoryPrivate, currentProcess.PrivateMemorySize64 / bytesPerMB);
                        Console.WriteLine(HelpString.ProfileMemoryPeakWorking, currentProcess.PeakWorkingSet64 / bytesPerMB);
                        Console.WriteLine(HelpString.ProfileMemroryPeakVirtual, currentProcess.PeakVirtualMemorySize64 / bytesPerMB);
                    }
                }
            }
            catch (Exception e)
            {
                UpdateExitCodeForException(e);
                Console.WriteLine(e.Message);
            }
            return _exitCode;
        }

        /// <summary>
        /// Parses the specified pattern file according to the compiler options in <paramref name="programSettings"/>.
        /// On failure the function prints an error message and returns null.
        /// </summary>
        /// <param name="programSettings">The compilation settings.</param>
        /// <param name="sourcePath">The path to the pattern file.</param>
        /// <returns>null on failure or the IPattern representing the specified pattern file.</returns>
        internal static IPattern Read(Settings programSettings, string sourcePath)
        {
            try
            {
                var pattern = new PatternDefinition(true);
                if (programSettings.SourceFormat == FileFormat.Text)
                {
                    pattern.FromTextFile(sourcePath, new FrontEndOptions(), programSettings.PinMapFilePath);
                }
                else
                {
                    pattern.FromBinaryFile(sourcePath);
                    // A binary file from a newer format version is reverted to the current
                    // version, and a warning goes to standard error only when the pattern asks for
                    // one.
                    if (pattern.LoadedFromNewerFileFormatVersionThanCurrent)
                    {
                        pattern.RevertVersionToCurrent();

                        if (pattern.WarnIfDowngradingFileFormatVersion)
                        {
                            Console.Error.WriteLine(string.Format(CultureInfo.CurrentCulture,
                                ErrorString.WarningBinaryFileCreatedInANewerVersion, sourcePath));
                        }
                    }
                }
                return pattern;
            }
            catch (Exception e)
            {
                UpdateExitCodeForException(e);
                Console.WriteLine(string.Format(CultureInfo.CurrentCulture, ErrorString.ErrorReadingFile, sourcePath, e.Message));
                // Returning null tells Main to skip Write for this target; the exit code has
                // already been raised.
                return null;
            }
        }

        /// <summary>
        /// Writes the specified <see cref="IPattern"/> to the specified path according to the compiler options in <paramref name="programSettings"/>.
        /// On failure the function prints an error message and returns false.
        /// </summary>
        /// <param name="pattern">The pattern to write.</param>
        /// <param name="programSettings">The compilation settings.</param>
        /// <param name="outputPath">The destination path.</param>
        /// <returns>true on success or false on failure.</returns>
        internal static bool Write(IPattern pattern, Settings programSettings, string outputPath)
        {
            try
            {
                // The block limits are copied straight from Settings, which only accepts positive
                // values from the command line.
                var options = new BackEndOptions(programSettings.GenerateComments, programSettings.GenerateComments,
                                          programSettings.MaxVectorsPerPinStateBlock,
                                          programSettings.MaxVectorsPerInstructionBlock,
                                          programSettings.MaxVectorsPerCommentBlock);

                if (programSettings.OutputFormat == FileFormat.Text)
                {
                    pattern.ToTextFile(outputPath, options);
                }
                else
                {
                    // Any output format other than Text is written as binary.
                    pattern.ToBinaryFile(outputPath, options);
                }
                return true;

            }
            catch (Exception e)
            {
                UpdateExitCodeForException(e);
                Console.WriteLine(string.Format(CultureInfo.CurrentCulture, ErrorString.ErrorWritingFile, outputPath, e.Message));
                // Main uses false only to suppress the success line; the error has already been
                // printed and the exit code raised.
                return false;
            }
        }
    }
}
