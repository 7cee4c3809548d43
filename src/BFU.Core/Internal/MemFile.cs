using System;
using System.IO;

namespace BFU.Core
{
    /// <summary>
    /// Memory file.
    /// </summary>
    public class MemFile : StreamHelper
    {
        /// <summary>
        /// Creates a MemFile.
        /// </summary>
        public MemFile()
            : base(new MemoryStream())
        {
        }

        /// <summary>
        /// Creates a MemFile, base file is read from a MemFile.
        /// </summary>
        /// <param name="baseFile">Content of the base file.</param>
        public MemFile(StreamHelper baseFile)
            : base(new MemoryStream())
        {
            // Starts from a new MemoryStream and fills it with the content of baseFile.
            Set(baseFile, false);
        }
    }
}
