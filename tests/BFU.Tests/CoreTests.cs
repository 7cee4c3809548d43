/*
 * Tests the patch library and its MemFile byte buffer. CreateAndApply writes old and new into the
 * temp folder, creates and saves a patch, applies it to a separate output file and checks that
 * file byte for byte, returning the raw patch. PatchTypeOf reads the patch type from its fixed
 * offset. One test also builds a patch by hand with MemFile, following the same header layout, to
 * reach chunk encodings that created patches do not produce here. The MemFile tests write values
 * and read them back in the same order, because the getters read from the current position.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BFU.Core;
using Xunit;

namespace BFU.Tests
{
    /// <summary>
    /// Tests of the library.
    /// </summary>
    public class CoreTests : TempFolderTest
    {
        /// <summary>
        /// Creates a patch from old to new, applies it and checks the result; returns the patch.
        /// </summary>
        private byte[] CreateAndApply(byte[] oldData, byte[] newData)
        {
            File.WriteAllBytes(PathOf("old"), oldData);
            File.WriteAllBytes(PathOf("new"), newData);
            FilePatchCreate create = new FilePatchCreate(PathOf("old"), PathOf("new"));
            create.CreatePatch();
            create.SavePatch(PathOf("patch"));
            new FilePatchApply(PathOf("old"), PathOf("out"), PathOf("patch")).ApplyPatch();
            Assert.Equal(newData, File.ReadAllBytes(PathOf("out")));
            return File.ReadAllBytes(PathOf("patch"));
        }

        /// <summary>
        /// Patch type, stored after the 41 bytes of file meta data and hashes.
        /// </summary>
        private static ushort PatchTypeOf(byte[] patch)
        {
            // The 41 bytes are a uint, a byte and a uint (4 + 1 + 4), then two 16-byte MD5 hashes,
            // as in the hand-built header below. BitConverter reads in machine byte order.
            return BitConverter.ToUInt16(patch, 41);
        }

        [Fact]
        public void UnrelatedFilesGiveWholeFilePatch()
        {
            // Unrelated random contents, and an empty old file, are both expected to give type 0.
            Assert.Equal(0, PatchTypeOf(CreateAndApply(Rand(20000, 1), Rand(20000, 2))));
            Assert.Equal(0, PatchTypeOf(CreateAndApply(new byte[0], Rand(20000, 3))));
        }

        [Fact]
        public void ChunksOfAllSizesRebuildNewFile()
        {
            byte[] oldData = Rand(200000, 4);
            // The new file is 100 + 300 + 80000 + 20 + 1000 = 81420 bytes, mostly copied from old,
            // so a type 1 patch under 1000 bytes is expected.
            byte[] newData = oldData[..100]                 // 1-byte length, 2-byte position
                .Concat(Rand(300, 5))                       // new data, 2-byte length
                .Concat(oldData[100000..180000])            // 4-byte length and position
                .Concat(Rand(20, 6))                        // new data, 1-byte length
                .Concat(oldData[500..1500]).ToArray();      // 2-byte length

            byte[] patch = CreateAndApply(oldData, newData);
            Assert.Equal(1, PatchTypeOf(patch));
            Assert.True(patch.Length < 1000);

            // 8-byte lengths, as OldL8P2 (9) and NewL8 (15), are read as well
            MemFile chunks = new MemFile(), patchFile = new MemFile();
            // The target is old bytes 50 to 149 followed by three literal bytes, 103 bytes in all.
            byte[] newData8 = oldData[50..150].Concat(new byte[] { 1, 2, 3 }).ToArray();
            // A leading 2 is written, followed by two chunk records.
            chunks.Set(2u);
            // Record 9 carries an 8-byte length of 100 and a 2-byte position of 50, covering
            // old[50..150].
            chunks.Set((byte)9); chunks.Set(100UL); chunks.Set((ushort)50);
            // Record 15 carries an 8-byte length of 3 followed by the three literal bytes.
            chunks.Set((byte)15); chunks.Set(3UL); chunks.Set(new byte[] { 1, 2, 3 });
            // The uncompressed length is taken before Compress and stored in the header, after the
            // patch type.
            long chunksLen = chunks.Length;
            chunks.Compress();
            patchFile.Set(1u); patchFile.Set((byte)1); patchFile.Set(0xF1E011AAU);
            // The old hash must match the file named old, which still holds oldData written by the
            // CreateAndApply call above. The new hash is that of the expected output.
            patchFile.Set(MD5.HashData(oldData)); patchFile.Set(MD5.HashData(newData8));
            patchFile.Set((ushort)1); patchFile.Set((ulong)chunksLen); patchFile.Set(chunks.GetBytesAll());
            patchFile.ToDiskFile(PathOf("patch8"));
            new FilePatchApply(PathOf("old"), PathOf("out8"), PathOf("patch8")).ApplyPatch();
            Assert.Equal(newData8, File.ReadAllBytes(PathOf("out8")));
        }

        [Fact]
        public void MemFileReadsBackTypedValues()
        {
            MemFile mf = new MemFile(), inner = new MemFile();
            inner.Set(new byte[] { 1, 2, 3 });
            // Each typed value is appended at the current position.
            mf.Set((short)-2); mf.Set(-3); mf.Set(-4L); mf.Set(5u); mf.Set((ushort)6); mf.Set(7UL);
            mf.Set((byte)8); mf.Set(true); mf.Set(new DateTime(2020, 1, 2));
            mf.SetDynUTF8String("grüße"); mf.SetDynANSIString("ansi"); mf.SetDynANSIString(null); mf.Set(inner, true);

            // Reading starts back at offset 0 because every getter advances the position.
            mf.Seek(0, SeekOrigin.Begin);
            Assert.Equal(-2, mf.GetInt16());
            Assert.Equal(-3, mf.GetInt32());
            Assert.Equal(-4L, mf.GetInt64());
            Assert.Equal(5u, mf.GetUInt32());
            Assert.Equal(6, mf.GetUInt16());
            Assert.Equal(7UL, mf.GetUInt64());
            Assert.Equal(8, mf.GetByte());
            Assert.True(mf.GetBool());
            Assert.Equal(new DateTime(2020, 1, 2), mf.GetDateTime());
            Assert.Equal("grüße", mf.GetDynUTF8String());
            Assert.Equal("ansi", mf.GetDynANSIString());
            // A null ANSI string round-trips as null, not as an empty string.
            Assert.Null(mf.GetDynANSIString());
            // The inner MemFile written with Set(inner, true) is read back as a MemFile holding
            // the same three bytes.
            Assert.Equal(new byte[] { 1, 2, 3 }, mf.GetMemFile().GetBytesAll());

            mf.ToDiskFile(PathOf("mf"));
            MemFile loaded = new MemFile();
            loaded.FromDiskFile(PathOf("mf"));
            // Saving to disk and loading again must keep every byte.
            Assert.Equal(mf.GetBytesAll(), loaded.GetBytesAll());
        }

        [Fact]
        public void CompressedDataDecompressesToSameBytes()
        {
            MemFile m = new MemFile();
            m.Set(7u);
            m.SetDynUTF8String(new string('a', 5000));
            byte[] before = m.GetBytesAll();
            // Compress and then Decompress must give the original bytes, and the static
            // StreamHelper pair must do the same.
            m.Compress();
            m.Decompress();
            Assert.Equal(before, m.GetBytesAll());
            Assert.Equal(before, StreamHelper.Decompress(StreamHelper.Compress(m)).GetBytesAll());

            // m holds mostly repeated 'a' characters, so compression is kept and the data shrinks
            // below a tenth of its size.
            Assert.True(m.CompressIfSaving());
            Assert.True(m.Length < before.Length / 10);
            MemFile random = new MemFile();
            random.Set(Rand(5000, 7));
            // Random bytes do not shrink, so false is returned and the content is left as it was,
            // which is checked against the same seed-7 bytes.
            Assert.False(random.CompressIfSaving());
            Assert.Equal(Rand(5000, 7), random.GetBytesAll());
        }
    }
}
