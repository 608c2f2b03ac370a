using NationalInstruments.Core;
using NationalInstruments.Core.IO;
using NationalInstruments.PatternBasedDigital.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace NationalInstruments.PatternBasedDigital.Compiler.ConsoleApplication
{
    /// <summary>
    /// Valid pattern file formats.
    /// </summary>
    public enum FileFormat
    {
        /// <summary>
        /// Represents binary file format (.digipat)
        /// </summary>
        Binary,

        /// <summary>
        /// Represents text file format (.digipatsrc)
        /// </summary>
        Text,

        /// <summary>
        /// Represents pinmap file format (.xml)
        /// </summary>
        PinMap
    }

    /// <summary>
    /// Contains settings specified by the user on the command line.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Always absolute and carrying an extension once set, because the setter normalizes before
        /// storing.
        /// </summary>
        private string _pinMapPath;
        private const string GzipFileExtension = ".gz";

        private static void PrintHelp()
        {
            Console.WriteLine(HelpString.Usage);
            Console.WriteLine(HelpString.UsageDescription);
            Console.WriteLine();
            Console.WriteLine(HelpString.OptionsHeader);
            Console.WriteLine();
            Console.WriteLine(HelpString.OptionHelpDescr);
            Console.WriteLine(HelpString.OptionPinMapDescr);
            Console.WriteLine(HelpString.OptionSuppressCommentGeneration);
            Console.WriteLine(HelpString.OptionDecompileDescr);
            Console.WriteLine(HelpString.OptionGzipDigipatsrc);
            Console.WriteLine(HelpString.OptionEmitBinDescr);
            Console.WriteLine(HelpString.OptionEmitTxtDescr);
            Console.WriteLine(HelpString.OptionOutDescr);
            Console.WriteLine(HelpString.OptionOutDirDescr);
            Console.WriteLine(HelpString.OptionProfileDescr);
        }

        private static void PrintHeader()
        {
            Console.WriteLine();
            // The first value is converted from a fixed numeric version, and the second is read
            // from the running assembly's file version info.
            Console.WriteLine(HelpString.Title,
                PatternVersionRequirements.ApalVersionToDotNetVersion(360710144u),
                FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion);
            Console.WriteLine();
        }

        private readonly List<CompileTarget> _compileTargets = new List<CompileTarget>();

        /// <summary>
        /// Initializes an instance of the <see cref="Settings"/> class with default settings.
        /// </summary>
        public Settings()
        {
            OutputFormat = FileFormat.Binary;
            SourceFormat = FileFormat.Text;
            GenerateComments = true;
        }

        /// <summary>
        ///  Initializes an instance of the <see cref="Settings"/> class by parsing the specified command line arguments.
        /// </summary>
        /// <param name="args">The array of command line arguments to be parsed.</param>
        public Settings(string[] args) : this()
        {
            // Source paths are gathered separately because CommandLineArguments only knows
            // options; bare arguments that are not option values are the inputs.
            var argDictionary = new CommandLineArguments(args);
            var sourcePaths = GetSourceFilePathsFromArgs(args);

            PrintHeader();

            // No arguments, or options with no input files, show usage instead of failing; the
            // caller must check Help, since CompileTargets stays empty.
            if (argDictionary.ContainsArgument("help") || argDictionary.Count == 0 || sourcePaths.Count == 0)
            {
                PrintHelp();
                Help = true;
                return;
            }

            if (argDictionary.ContainsArgument("profile"))
            {
                Profile = true;
            }

            if (argDictionary.ContainsArgument("fG"))
            {
                ForceGarbageCollection = true;
            }

            // This must run before the pin map check and before targets are built, because both
            // read SourceFormat and OutputFormat.
            if (argDictionary.ContainsArgument("decompile"))
            {
                SourceFormat = FileFormat.Binary;
                OutputFormat = FileFormat.Text;
            }

            if (argDictionary.ContainsArgument("gzip-digipatsrc"))
            {
                UseGzipForDigipatsrc = true;
            }

            if (argDictionary.ContainsArgument("allowprivatepinstates"))
            {
                // This sets a static flag, so it affects every pattern read later in the process,
                // not just this Settings instance.
                PinStateConverter.AllowPrivatePinStates = true;
            }

            if (SourceFormat == FileFormat.Text)
            {
                string pinMapPath;
                if (!argDictionary.ContainsArgument("pinmap"))
                {
                    throw new ArgumentException(ErrorString.PinMapFileNotSpecified);
                }
                else if (argDictionary.TryGetArgument("pinmap", out pinMapPath))
                {
                    // The setter throws if the path is blank or the file does not exist, so a bad
                    // pin map fails during parsing.
                    PinMapFilePath = pinMapPath;
                }
            }

            if (argDictionary.ContainsArgument("no-comments"))
            {
                GenerateComments = false;
            }

            var emitBin = argDictionary.ContainsArgument("emit-bin");
            var emitTxt = argDictionary.ContainsArgument("emit-txt");
            if (emitBin && emitTxt)
            {
                throw new ArgumentException(ErrorString.EmitTxtBinSpecified);
            }
            else if (emitBin)
            {
                OutputFormat = FileFormat.Binary;
            }
            else if (emitTxt)
            {
                OutputFormat = FileFormat.Text;
            }

            string outputDirectory;
            string outPath;
            string vectorsPerPinStatesBlock;
            string vectorsPerInstructionsBlock;
            string vectorsPerCommentsBlock;

            int maxVectorsPerPinStatesBlock;
            // The leading dash in the key is needed because the option is written with a double
            // dash, as in --maxVectorsPerPinStateBlock 1000. A value that does not parse as an int
            // is ignored and leaves the limit at 0, meaning no limit.
            if (argDictionary.TryGetArgument("-maxVectorsPerPinStateBlock", out vectorsPerPinStatesBlock) &&
                int.TryParse(vectorsPerPinStatesBlock, out maxVectorsPerPinStatesBlock))
            {
                // Zero and negative values are rejected; any positive value is accepted here, so
                // no comparison with the pattern's vector count is made.
                if (maxVectorsPerPinStatesBlock <= 0)
                {
                    throw new ArgumentException(ErrorString.InvalidVectorsPerPinStatesBlock);
                }
                MaxVectorsPerPinStateBlock = maxVectorsPerPinStatesBlock;
            }

            int maxVectorsPerInstructionBlock;
            if (argDictionary.TryGetArgument("-maxVectorsPerInstructionBlock", out vectorsPerInstructionsBlock) &&
                int.TryParse(vectorsPerInstructionsBlock, out maxVectorsPerInstructionBlock))
            {
                if (maxVectorsPerInstructionBlock <= 0)
                {
                    throw new ArgumentException(ErrorString.InvalidVectorsPerInstructionsBlock);
                }
                MaxVectorsPerInstructionBlock = maxVectorsPerInstructionBlock;
            }

            int maxVectorsPerCommentBlock;
            if (argDictionary.TryGetArgument("-maxVectorsPerCommentBlock", out vectorsPerCommentsBlock) &&
               int.TryParse(vectorsPerCommentsBlock, out maxVectorsPerCommentBlock))
            {
                if (maxVectorsPerCommentBlock <= 0)
                {
                    throw new ArgumentException(ErrorString.InvalidVectorsPerCommentsBlockSize);
                }
                MaxVectorsPerCommentBlock = maxVectorsPerCommentBlock;
            }

            // -o takes priority over -outdir; if both are given, -outdir is ignored.
            if (argDictionary.TryGetArgument("-o", out outPath))
            {
                // One explicit output path cannot name several outputs, so -o needs exactly one
                // source, counted after wildcard expansion.
                if (sourcePaths.Count != 1)
                {
                    throw new ArgumentException(ErrorString.BatchCompileHasOutputFilePathArgs);
                }
                AddNewCompileTarget(sourcePaths[0], outPath);
            }
            else if (argDictionary.TryGetArgument("-outdir", out outputDirectory))
            {
                try
                {
                    // Creating an existing directory succeeds, so reusing an output folder is
                    // allowed and existing files in it get overwritten.
                    LongPathDirectory.CreateDirectory(outputDirectory);
                }
                catch (Exception e)
                {
                    throw new ArgumentException(string.Format(CultureInfo.CurrentCulture,
                        ErrorString.CouldNotCreateOutDir, e.Message));
                }

                foreach (var sourcePath in sourcePaths)
                {
                    if (string.IsNullOrWhiteSpace(sourcePath))
                    {
                        throw new ArgumentException(ErrorString.SourceFilePathEmpty);
                    }
                    // generate output path from file name and specified output directory
                    var outputPath = LongPath.Combine(outputDirectory, LongPath.GetFileNameWithoutExtension(sourcePath));
                    // With -outdir, gzip is never appended, even when text output with
                    // -gzip-digipatsrc is requested.
                    outputPath = LongPath.ChangeExtension(outputPath, GetFileExtension(OutputFormat));
                    AddNewCompileTarget(sourcePath, outputPath);
                }
            }
            else
            {
                foreach (var sourcePath in sourcePaths)
                {
                    AddNewCompileTarget(sourcePath);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the user requested help.
        /// </summary>
        public bool Help { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating the type of pattern the compiler should output.
        /// </summary>
        public FileFormat OutputFormat { get; set; }

        /// <summary>
        /// Gets a value indicating the type of pattern the compiler should read.
        /// </summary>
        public FileFormat SourceFormat { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether the compiler should generate comments in the pattern.
        /// </summary>
        public bool GenerateComments { get; set; }

        /// <summary>
        /// Gets a value indicating whether the compiler should use gzip for writing text-format patterns.
        /// </summary>
        public bool UseGzipForDigipatsrc { get; }

        /// <summary>
        /// Gets a value indicating whether the compiler should print profiling information.
        /// </summary>
        public bool Profile { get; }

        /// <summary>
        /// Gets the maximum number of pin state vectors per block, or 0 if there is no limit.
        /// </summary>
        public int MaxVectorsPerPinStateBlock { get; }

        /// <summary>
        /// Gets the maximum number of instruction vectors per block, or 0 if there is no limit.
        /// </summary>
        public int MaxVectorsPerInstructionBlock { get; }

        /// <summary>
        /// Gets the maximum number of comment vectors per block, or 0 if there is no limit.
        /// </summary>
        public int MaxVectorsPerCommentBlock { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the user requested memory profiling.
        /// </summary>
        internal bool ForceGarbageCollection { get; set; }

        /// <summary>
        /// Gets or sets the path to a pinmap xml file used to map source pins to destination channels.
        /// </summary>
        /// <exception cref="ArgumentException"/>
        public string PinMapFilePath
        {
            get
            {
                return _pinMapPath;
            }
            set
            {
                // Validate first; the ArgumentException message is shown to the user by Main.
                if (string.IsNullOrWhiteSpace(value))
                {
                    throw new ArgumentException(ErrorString.PinMapFilePathEmpty);
                }
                _pinMapPath = MakeFullPathIfRelative(value);
                if (!LongPath.HasExtension(_pinMapPath))
                {
                    // A bare name such as "map" becomes "map.xml" before the existence check.
                    _pinMapPath = LongPath.ChangeExtension(_pinMapPath, GetFileExtension(FileFormat.PinMap));
                }
                if (!LongPathFile.Exists(_pinMapPath))
                {
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                        ErrorString.PinMapFileMissing, _pinMapPath));
                }
            }
        }

        /// <summary>
        /// Verifies whether or not the file to be compiled has compatible file extension for gzip compression.
        /// </summary>
        /// <param name="filePath">File path which will be compiled as gzip.</param>
        /// <returns>True if the file path indicates compatibility with gzip and false otherwise.</returns>
        public static bool HasGzipFileExtension(string filePath)
        {
            // The comparison ignores case, so "p.digipatsrc.GZ" counts as gzip.
            return filePath.EndsWith(GzipFileExtension, StringComparison.OrdinalIgnoreCase);
        }

        private void AddNewCompileTarget(string sourcePath, string outputPath = null)
        {
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                throw new ArgumentException(ErrorString.SourceFilePathEmpty);
            }

            // Paths are normalized before the existence and equality checks so that relative and
            // absolute spellings compare equal.
            sourcePath = MakeFullPathIfRelative(sourcePath);
            if (!LongPath.HasExtension(sourcePath))
            {
                // An input given without an extension gets the source format's default, such as
                // "p" becoming "p.digipatsrc".
                sourcePath = LongPath.ChangeExtension(sourcePath, GetFileExtension(SourceFormat));
            }
            if (!LongPathFile.Exists(sourcePath))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                    ErrorString.SourceFilePathMissing, sourcePath));
            }

            if (outputPath == null)
            {
                // The default output sits next to the source with the extension swapped; for
                // example, "p.digipatsrc.gz" loses ".gz" first and becomes "p.digipat".
                var tempPath = sourcePath;
                if (HasGzipFileExtension(tempPath))
                {
                    tempPath = LongPath.ChangeExtension(tempPath, null);
                }
                outputPath = LongPath.ChangeExtension(tempPath, GetFileExtension(OutputFormat));
                if (OutputFormat == FileFormat.Text && UseGzipForDigipatsrc)
                {
                    outputPath += GzipFileExtension;
                }
                if (string.Compare(outputPath, sourcePath, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // special case: the source and output file paths would be identical, so add a suffix to the output file name
                    bool oldOutputHadGzip = HasGzipFileExtension(outputPath);
                    if (oldOutputHadGzip)
                    {
                        // remove the .gz extension
                        outputPath = LongPath.ChangeExtension(outputPath, null);
                    }
                    // remove the old extension
                    outputPath = LongPath.ChangeExtension(outputPath, null);
                    // add the suffix and the new extension
                    outputPath = LongPath.ChangeExtension(outputPath + "_out", GetFileExtension(OutputFormat));
                    if (oldOutputHadGzip)
                    {
                        // add the .gz extension back on to the end
                        outputPath += GzipFileExtension;
                    }
                }
            }
            else
            {
                if (string.IsNullOrWhiteSpace(outputPath))
                {
                    throw new ArgumentException(ErrorString.OutputFilePathEmpty);
                }

                outputPath = MakeFullPathIfRelative(outputPath);
                if (!LongPath.HasExtension(outputPath))
                {
                    outputPath = LongPath.ChangeExtension(outputPath, GetFileExtension(OutputFormat));
                }
                // A gzip suffix is added only if the user did not already type one, to avoid
                // "x.digipatsrc.gz.gz".
                if (OutputFormat == FileFormat.Text && UseGzipForDigipatsrc && !HasGzipFileExtension(outputPath))
                {
                    outputPath += GzipFileExtension;
                }
                // Overwriting the input is refused for explicit paths, whereas default paths are
                // renamed instead.
                if (string.Compare(outputPath, sourcePath, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    throw new ArgumentException(ErrorString.IdenticalSourceOutputFilePaths);
                }
            }
            _compileTargets.Add(new CompileTarget(sourcePath, outputPath));
        }

        /// <summary>
        /// Gets a read-only collection of paths to source files to compile and paths to output the results at.
        /// </summary>
        public IEnumerable<CompileTarget> CompileTargets
        {
            // This exposes the underlying list; the order of targets follows the order of the
            // command line and of the wildcard expansion.
            get { return _compileTargets; }
        }

        /// <summary>
        /// Uses command line arguments to construct a list of file paths to source files to compile.
        /// </summary>
        private static List<string> GetSourceFilePathsFromArgs(string[] args)
        {
            var filePaths = new List<string>();
            // Options may start with '/' or '-', repeated, so "--o" and "/o" both match "o".
            var argTrimStarts = new char[2] { '/', '-' };
            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                if (arg.StartsWith("-", StringComparison.Ordinal) || arg.StartsWith("/", StringComparison.Ordinal))
                {
                    var trimmedArg = arg.TrimStart(argTrimStarts);
                    // These options take a value; skipping it keeps the value from being treated
                    // as a source file. A trailing option with no value just ends the loop.
                    if (trimmedArg == "o" || trimmedArg == "outdir" ||
                        trimmedArg == "pinmap" || trimmedArg == "maxVectorsPerPinStateBlock" ||
                        trimmedArg == "maxVectorsPerInstructionBlock" || trimmedArg == "maxVectorsPerCommentBlock")
                    {
                        // skip the option's value
                        i++;
                    }
                }
                else
                {
                    var filePath = args[i];
                    // we want to expand wild cards as the user would expect
                    var segmentIndex = filePath.LastIndexOfAny(new char[] { LongPath.DirectorySeparatorChar });
                    // Wildcards are expanded only in the last path segment; a '*' in a directory
                    // part is passed through unchanged and later fails the existence check.
                    if (filePath.LastIndexOfAny(new char[] { '?', '*' }) > segmentIndex)
                    {
                        var filterPath = filePath.Substring(segmentIndex + 1);
                        // The trailing separator is kept, so "dir\*.digipatsrc" gives "dir\" and a
                        // bare "*.digipatsrc" gives an empty string, which means the current
                        // directory.
                        var dirPath = filePath.Substring(0, segmentIndex + 1);
                        if (string.IsNullOrEmpty(dirPath))
                        {
                            dirPath = LongPathDirectory.GetCurrentDirectory();
                        }
                        var files = LongPathDirectory.GetFiles(dirPath, filterPath);
                        if (files.Length == 0)
                        {
                            // A pattern that matches nothing aborts the whole run instead of
                            // silently doing nothing.
                            throw new ArgumentException(string.Format(CultureInfo.CurrentCulture,
                                ErrorString.NoFilesFoundWithWildcards, args[i]));
                        }
                        foreach (var file in files)
                        {
                            filePaths.Add(file);
                        }
                    }
                    else
                    {
                        filePaths.Add(filePath);
                    }
                }
            }

            return filePaths;
        }

        private static string MakeFullPathIfRelative(string filePath)
        {
            if (!string.IsNullOrEmpty(filePath) && !LongPath.IsPathRooted(filePath))
            {
                filePath = LongPath.GetFullPath(filePath);
            }
            return filePath;
        }

        private static string GetFileExtension(FileFormat format)
        {
            switch (format)
            {
                case FileFormat.Binary:
                    return ".digipat";
                case FileFormat.Text:
                    return ".digipatsrc";
                case FileFormat.PinMap:
                    return ".xml";
                default:
                    // An unknown format yields no extension, so ChangeExtension would strip the
                    // existing one.
                    return string.Empty;
            }
        }
    }
}
