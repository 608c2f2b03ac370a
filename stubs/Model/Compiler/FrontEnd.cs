// Stand-in for the pattern library's compiler front end
// (NationalInstruments.PatternBasedDigital.Model.Compiler.FrontEnd), which can't be had.
using System;

namespace NationalInstruments.PatternBasedDigital.Model.Compiler.FrontEnd
{
    /// <summary>
    /// Options for reading a text pattern; the stand-in has none.
    /// </summary>
    public class Options
    {
    }

    /// <summary>
    /// A fault in a text pattern.
    /// </summary>
    public class CompileException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CompileException"/> class for a fault at the specified line.
        /// </summary>
        internal CompileException(int lineNumber, string message)
            : base("line " + lineNumber + ": " + message)
        {
        }
    }
}
