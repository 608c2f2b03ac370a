// Stand-in for the pattern library's compiler back end
// (NationalInstruments.PatternBasedDigital.Model.Compiler.BackEnd), which can't be had.
namespace NationalInstruments.PatternBasedDigital.Model.Compiler.BackEnd
{
    /// <summary>
    /// Options for writing a pattern.
    /// </summary>
    public class Options
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Options"/> class.
        /// </summary>
        /// <param name="generateComments">Whether vector comments are written.</param>
        /// <param name="generateHeaderComments">Whether header comments are written.</param>
        /// <param name="maxVectorsPerPinStateBlock">The most vectors in a block of pin states, or 0 for no limit.</param>
        /// <param name="maxVectorsPerInstructionBlock">The most vectors in a block of instructions, or 0 for no limit.</param>
        /// <param name="maxVectorsPerCommentBlock">The most vectors in a block of comments, or 0 for no limit.</param>
        public Options(bool generateComments, bool generateHeaderComments, int maxVectorsPerPinStateBlock,
            int maxVectorsPerInstructionBlock, int maxVectorsPerCommentBlock)
        {
            GenerateComments = generateComments;
            GenerateHeaderComments = generateHeaderComments;
            MaxVectorsPerBlock = new int[] { maxVectorsPerPinStateBlock, maxVectorsPerInstructionBlock, maxVectorsPerCommentBlock };
        }

        /// <summary>
        /// Gets a value indicating whether vector comments are written.
        /// </summary>
        internal bool GenerateComments { get; }

        /// <summary>
        /// Gets a value indicating whether header comments are written.
        /// </summary>
        internal bool GenerateHeaderComments { get; }

        /// <summary>
        /// Gets the most vectors in a block of each kind, indexed by the kind (pin states,
        /// instructions, comments), 0 meaning no limit.
        /// </summary>
        internal int[] MaxVectorsPerBlock { get; }
    }
}
