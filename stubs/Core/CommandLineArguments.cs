// Stand-in for the NationalInstruments.Core library, which can't be had: only the members that
// the compiler calls.
using System;
using System.Collections.Generic;

namespace NationalInstruments.Core
{
    /// <summary>
    /// The options of a command line. An argument that starts with '-' or '/' is an option, named
    /// without its leading '-' and '/'; the argument after it is its value unless that is an option
    /// too. Other arguments belong to no option.
    /// </summary>
    public class CommandLineArguments
    {
        private static readonly char[] _optionStarts = new char[] { '-', '/' };

        /// <summary>
        /// Maps each option's name to its value, or to null for an option given without one.
        /// </summary>
        private readonly Dictionary<string, string> _options = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandLineArguments"/> class from the specified arguments.
        /// </summary>
        /// <param name="args">The command line arguments.</param>
        public CommandLineArguments(string[] args)
        {
            for (var i = 0; i < args.Length; i++)
            {
                if (IsOption(args[i]))
                {
                    var hasValue = i + 1 < args.Length && !IsOption(args[i + 1]);
                    _options[args[i].TrimStart(_optionStarts)] = hasValue ? args[++i] : null;
                }
            }
        }

        /// <summary>
        /// Gets the number of options.
        /// </summary>
        public int Count
        {
            get { return _options.Count; }
        }

        /// <summary>
        /// Gets a value indicating whether the specified option was given.
        /// </summary>
        /// <param name="name">The option's name, with or without leading '-' or '/'.</param>
        /// <returns>true if the option was given.</returns>
        public bool ContainsArgument(string name)
        {
            return _options.ContainsKey(name.TrimStart(_optionStarts));
        }

        /// <summary>
        /// Gets the value of the specified option.
        /// </summary>
        /// <param name="name">The option's name, with or without leading '-' or '/'.</param>
        /// <param name="value">The option's value, or null.</param>
        /// <returns>true if the option was given with a value.</returns>
        public bool TryGetArgument(string name, out string value)
        {
            return _options.TryGetValue(name.TrimStart(_optionStarts), out value) && value != null;
        }

        private static bool IsOption(string arg)
        {
            return arg.StartsWith("-", StringComparison.Ordinal) || arg.StartsWith("/", StringComparison.Ordinal);
        }
    }
}
