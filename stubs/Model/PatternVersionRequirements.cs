// Stand-in for the pattern library (NationalInstruments.PatternBasedDigital.Model), which can't be
// had: only the members that the compiler calls.
using System;

namespace NationalInstruments.PatternBasedDigital.Model
{
    /// <summary>
    /// Converts between version numbers.
    /// </summary>
    public static class PatternVersionRequirements
    {
        /// <summary>
        /// Unpacks a version number: bits 24 to 31 are the major part, 20 to 23 the minor, 16 to 19
        /// the build and 0 to 15 the revision.
        /// </summary>
        /// <param name="version">The packed version number.</param>
        /// <returns>The version.</returns>
        public static Version ApalVersionToDotNetVersion(uint version)
        {
            return new Version((int)(version >> 24), (int)((version >> 20) & 0xF),
                (int)((version >> 16) & 0xF), (int)(version & 0xFFFF));
        }
    }
}
