using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LSManagementTool.Utilities
{
    /// <summary>
    /// Writes text to a file, replacing any file already there. The encoding decides the byte
    /// order mark (UTF8Encoding(true) writes one).
    /// </summary>
    public class FileWriter : IDisposable
    {
        private readonly StreamWriter _writer;

        public FileWriter(string path, Encoding encoding)
        {
            _writer = new StreamWriter(path, false, encoding);
        }

        /// <summary>Writes each entry as one line.</summary>
        public void WriteLineData(List<string> lines)
        {
            foreach (var line in lines)
            {
                _writer.WriteLine(line);
            }
        }

        /// <summary>Writes the text as it is, with no line end added.</summary>
        public void WriteData(string text)
        {
            _writer.Write(text);
        }

        public void Dispose()
        {
            _writer.Dispose();
        }
    }
}
