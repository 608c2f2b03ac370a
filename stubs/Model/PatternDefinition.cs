// Stand-in for the pattern library (NationalInstruments.PatternBasedDigital.Model), which can't be
// had: a pattern read and written in a small text and binary format of its own (see README.md).
using NationalInstruments.PatternBasedDigital.Model.Compiler.FrontEnd;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using BackEndOptions = NationalInstruments.PatternBasedDigital.Model.Compiler.BackEnd.Options;
using FrontEndOptions = NationalInstruments.PatternBasedDigital.Model.Compiler.FrontEnd.Options;

namespace NationalInstruments.PatternBasedDigital.Model
{
    /// <summary>
    /// A pattern: its pins with their channels, header comments and vectors.
    /// </summary>
    public class PatternDefinition : IPattern
    {
        private const string BinaryMagic = "DPAT";
        private const string GzipFileExtension = ".gz";
        private static readonly Version _currentVersion = new Version(1, 0);

        private readonly List<string> _pinNames = new List<string>();
        private readonly List<int> _channels = new List<int>();
        private readonly List<string> _headerComments = new List<string>();

        /// <summary>
        /// A column a kind of block, indexed by the block's kind: the pin states, the instruction
        /// and the comment of each vector, empty where a vector has none.
        /// </summary>
        private readonly List<string>[] _vectorColumns = { new List<string>(), new List<string>(), new List<string>() };
        private string _name;
        private Version _version = _currentVersion;

        /// <summary>
        /// Initializes a new instance of the <see cref="PatternDefinition"/> class.
        /// </summary>
        /// <param name="unused">Not used by the stand-in.</param>
        public PatternDefinition(bool unused)
        {
        }

        /// <summary>
        /// Gets a value indicating whether the pattern was read from a binary of a newer format version.
        /// </summary>
        public bool LoadedFromNewerFileFormatVersionThanCurrent { get; private set; }

        /// <summary>
        /// Gets a value indicating whether writing the pattern downgrades its file's format version.
        /// </summary>
        public bool WarnIfDowngradingFileFormatVersion
        {
            get { return LoadedFromNewerFileFormatVersionThanCurrent; }
        }

        /// <summary>
        /// Sets the pattern's format version to the current one.
        /// </summary>
        public void RevertVersionToCurrent()
        {
            _version = _currentVersion;
        }

        /// <summary>
        /// Reads a text pattern, through gzip when the path ends in ".gz".
        /// </summary>
        /// <param name="path">The text pattern's path.</param>
        /// <param name="options">The options for reading.</param>
        /// <param name="pinMapPath">The path to the pin map that gives each pin its channel.</param>
        /// <exception cref="CompileException">The text is not a valid pattern.</exception>
        public void FromTextFile(string path, FrontEndOptions options, string pinMapPath)
        {
            var channels = XDocument.Load(pinMapPath).Root.Elements("Pin")
                .ToDictionary(pin => (string)pin.Attribute("Name"), pin => (int)pin.Attribute("Channel"));
            var expected = "'pattern NAME'";
            var lineNumber = 0;
            using (var reader = new StreamReader(Open(path, false)))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lineNumber++;
                    var commentStart = line.IndexOf("//", StringComparison.Ordinal);
                    var comment = commentStart < 0 ? string.Empty : line.Substring(commentStart + 2).Trim();
                    var words = (commentStart < 0 ? line : line.Substring(0, commentStart))
                        .Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0)
                    {
                        if (_name == null && commentStart >= 0)
                        {
                            _headerComments.Add(comment);
                        }
                    }
                    else if (expected == null)
                    {
                        throw new CompileException(lineNumber, "only comments may follow 'end'");
                    }
                    else if (_name == null)
                    {
                        if (words.Length != 2 || words[0] != "pattern")
                        {
                            throw new CompileException(lineNumber, expected + " expected");
                        }
                        _name = words[1];
                        expected = "'pins' and the pin names";
                    }
                    else if (_pinNames.Count == 0)
                    {
                        if (words.Length < 2 || words[0] != "pins")
                        {
                            throw new CompileException(lineNumber, expected + " expected");
                        }
                        foreach (var pin in words.Skip(1))
                        {
                            int channel;
                            if (!channels.TryGetValue(pin, out channel))
                            {
                                throw new CompileException(lineNumber, "pin '" + pin + "' is not in the pin map");
                            }
                            _pinNames.Add(pin);
                            _channels.Add(channel);
                        }
                        expected = "a vector or 'end'";
                    }
                    else if (words.Length == 1 && words[0] == "end")
                    {
                        expected = null;
                    }
                    else
                    {
                        if (words.Length > 2)
                        {
                            throw new CompileException(lineNumber, "a vector is its pin states and at most one instruction");
                        }
                        if (words[0].Length != _pinNames.Count)
                        {
                            throw new CompileException(lineNumber, _pinNames.Count + " pin states expected, " + words[0].Length + " found");
                        }
                        foreach (var state in words[0])
                        {
                            PinStateConverter.Check(state, lineNumber);
                        }
                        _vectorColumns[0].Add(words[0]);
                        _vectorColumns[1].Add(words.Length > 1 ? words[1] : string.Empty);
                        _vectorColumns[2].Add(comment);
                    }
                }
            }
            if (expected != null)
            {
                throw new CompileException(lineNumber + 1, expected + " expected");
            }
        }

        /// <summary>
        /// Reads a binary pattern.
        /// </summary>
        /// <param name="path">The binary pattern's path.</param>
        /// <exception cref="InvalidDataException">The file is not a binary pattern.</exception>
        public void FromBinaryFile(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(BinaryMagic.Length)) != BinaryMagic)
                {
                    throw new InvalidDataException("The file is not a binary pattern.");
                }
                _version = new Version(reader.ReadInt32(), reader.ReadInt32());
                LoadedFromNewerFileFormatVersionThanCurrent = _version > _currentVersion;
                _name = reader.ReadString();
                for (var pins = reader.ReadInt32(); pins > 0; pins--)
                {
                    _pinNames.Add(reader.ReadString());
                    _channels.Add(reader.ReadInt32());
                }
                for (var comments = reader.ReadInt32(); comments > 0; comments--)
                {
                    _headerComments.Add(reader.ReadString());
                }
                var vectorCount = reader.ReadInt32();
                foreach (var column in _vectorColumns)
                {
                    column.AddRange(Enumerable.Repeat(string.Empty, vectorCount));
                }
                for (var blocks = reader.ReadInt32(); blocks > 0; blocks--)
                {
                    var column = _vectorColumns[reader.ReadByte()];
                    var first = reader.ReadInt32();
                    var count = reader.ReadInt32();
                    for (var i = first; i < first + count; i++)
                    {
                        column[i] = reader.ReadString();
                    }
                }
            }
        }

        /// <inheritdoc/>
        public void ToTextFile(string path, BackEndOptions options)
        {
            using (var writer = new StreamWriter(Open(path, true)))
            {
                foreach (var comment in HeaderComments(options))
                {
                    writer.WriteLine(("// " + comment).TrimEnd());
                }
                writer.WriteLine("pattern " + _name);
                writer.WriteLine("pins " + string.Join(" ", _pinNames));
                for (var i = 0; i < _vectorColumns[0].Count; i++)
                {
                    var line = "    " + _vectorColumns[0][i];
                    if (_vectorColumns[1][i].Length > 0)
                    {
                        line += " " + _vectorColumns[1][i];
                    }
                    if (options.GenerateComments && _vectorColumns[2][i].Length > 0)
                    {
                        line += "  // " + _vectorColumns[2][i];
                    }
                    writer.WriteLine(line);
                }
                writer.WriteLine("end");
            }
        }

        /// <inheritdoc/>
        public void ToBinaryFile(string path, BackEndOptions options)
        {
            var vectorCount = _vectorColumns[0].Count;
            var blocks = new List<(int Kind, int First, int Count)>();
            for (var kind = 0; kind < (options.GenerateComments ? 3 : 2); kind++)
            {
                var size = options.MaxVectorsPerBlock[kind] > 0 ? options.MaxVectorsPerBlock[kind] : vectorCount;
                for (var first = 0; first < vectorCount; first += size)
                {
                    blocks.Add((kind, first, Math.Min(size, vectorCount - first)));
                }
            }

            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes(BinaryMagic));
                writer.Write(_version.Major);
                writer.Write(_version.Minor);
                writer.Write(_name);
                writer.Write(_pinNames.Count);
                for (var i = 0; i < _pinNames.Count; i++)
                {
                    writer.Write(_pinNames[i]);
                    writer.Write(_channels[i]);
                }
                var headerComments = HeaderComments(options);
                writer.Write(headerComments.Count);
                headerComments.ForEach(writer.Write);
                writer.Write(vectorCount);
                writer.Write(blocks.Count);
                foreach (var block in blocks)
                {
                    writer.Write((byte)block.Kind);
                    writer.Write(block.First);
                    writer.Write(block.Count);
                    _vectorColumns[block.Kind].GetRange(block.First, block.Count).ForEach(writer.Write);
                }
            }
        }

        /// <summary>
        /// Gets the header comments that the options let be written.
        /// </summary>
        private List<string> HeaderComments(BackEndOptions options)
        {
            return options.GenerateHeaderComments ? _headerComments : new List<string>();
        }

        /// <summary>
        /// Opens a text pattern's file for reading or writing, through gzip when its path ends in ".gz".
        /// </summary>
        private static Stream Open(string path, bool write)
        {
            Stream stream = write ? File.Create(path) : File.OpenRead(path);
            if (path.EndsWith(GzipFileExtension, StringComparison.OrdinalIgnoreCase))
            {
                return new GZipStream(stream, write ? CompressionMode.Compress : CompressionMode.Decompress);
            }
            return stream;
        }
    }
}
