// Stand-in for the pattern library (NationalInstruments.PatternBasedDigital.Model), which can't be
// had: only the members that the compiler calls.
using BackEndOptions = NationalInstruments.PatternBasedDigital.Model.Compiler.BackEnd.Options;

namespace NationalInstruments.PatternBasedDigital.Model
{
    /// <summary>
    /// A pattern that can be written as text or as a binary.
    /// </summary>
    public interface IPattern
    {
        /// <summary>
        /// Writes the pattern as text (.digipatsrc), through gzip when the path ends in ".gz".
        /// </summary>
        /// <param name="path">The destination path.</param>
        /// <param name="options">The options for what is written.</param>
        void ToTextFile(string path, BackEndOptions options);

        /// <summary>
        /// Writes the pattern as a binary (.digipat).
        /// </summary>
        /// <param name="path">The destination path.</param>
        /// <param name="options">The options for what is written.</param>
        void ToBinaryFile(string path, BackEndOptions options);
    }
}
