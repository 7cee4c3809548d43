using System;
using System.IO;
using System.Linq;

namespace BFU.Tests
{
    /// <summary>
    /// Base of the test classes: a temp folder per test and some generated file contents.
    /// </summary>
    public abstract class TempFolderTest : IDisposable
    {
        /// <summary>
        /// Each test gets its own new folder, because xUnit creates one instance per test.
        /// </summary>
        protected readonly string dir = Directory.CreateTempSubdirectory("bfu").FullName;

        public void Dispose()
        {
            // A recursive delete removes the folder together with any files and subfolders a test
            // left behind.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Path of a file in the temp folder.
        /// </summary>
        protected string PathOf(string name)
        {
            return Path.Combine(dir, name);
        }

        /// <summary>
        /// Random bytes, the same for the same seed.
        /// </summary>
        protected static byte[] Rand(int len, int seed)
        {
            byte[] data = new byte[len];
            // The same seed gives the same bytes, so expected data can be generated again rather
            // than stored.
            new Random(seed).NextBytes(data);
            return data;
        }

        /// <summary>
        /// Copy of data with del bytes at pos replaced by ins.
        /// </summary>
        protected static byte[] Edit(byte[] data, int pos, int del, byte[] ins)
        {
            // For example, Edit({1,2,3,4}, 2, 1, {9}) gives {1,2,9,4}; del 0 only inserts.
            return data.Take(pos).Concat(ins).Concat(data.Skip(pos + del)).ToArray();
        }
    }
}
