namespace NationalInstruments.PatternBasedDigital.Compiler.ConsoleApplication
{
    /// <summary>
    /// Represents a source/output file path pair for compiling.
    /// </summary>
    public class CompileTarget
    {
        /// <summary>
        /// Both paths are fixed at construction; Settings stores them already made absolute and
        /// given default extensions.
        /// </summary>
        private readonly string _sourcePath;
        private readonly string _outputPath;

        /// <summary>
        /// Gets the path to a source file to compile.
        /// </summary>
        public string SourcePath
        {
            get { return _sourcePath; }
        }

        /// <summary>
        /// Gets the path to a file to output compiler results to.
        /// </summary>
        public string OutputPath
        {
            get { return _outputPath; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CompileTarget"/> class with the specified source path and output path.
        /// </summary>
        /// <param name="sourcePath">A path to a source file to compile.</param>
        /// <param name="outputPath">A path to a file to output compiler results to.</param>
        public CompileTarget(string sourcePath, string outputPath)
        {
            // No validation happens here; Settings checks for empty paths, missing sources and
            // identical source/output before building a target.
            _sourcePath = sourcePath;
            _outputPath = outputPath;
        }
    }
}
