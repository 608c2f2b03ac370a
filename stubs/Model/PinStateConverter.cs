// Stand-in for the pattern library (NationalInstruments.PatternBasedDigital.Model), which can't be
// had: the pin states of its small text format.
using NationalInstruments.PatternBasedDigital.Model.Compiler.FrontEnd;

namespace NationalInstruments.PatternBasedDigital.Model
{
    /// <summary>
    /// Checks the pin states of a pattern: 0 1 L H X are public, Z is private.
    /// </summary>
    public static class PinStateConverter
    {
        private const string PublicPinStates = "01LHX";
        private const string PrivatePinStates = "Z";

        /// <summary>
        /// Gets or sets a value indicating whether private pin states are accepted.
        /// </summary>
        public static bool AllowPrivatePinStates { get; set; }

        /// <summary>
        /// Throws a <see cref="CompileException"/> for a state that is unknown, or private while
        /// private states are not allowed.
        /// </summary>
        internal static void Check(char state, int lineNumber)
        {
            var isPrivate = PrivatePinStates.IndexOf(state) >= 0;
            if (isPrivate && !AllowPrivatePinStates)
            {
                throw new CompileException(lineNumber, "private pin state '" + state + "' is not allowed");
            }
            if (!isPrivate && PublicPinStates.IndexOf(state) < 0)
            {
                throw new CompileException(lineNumber, "unknown pin state '" + state + "'");
            }
        }
    }
}
