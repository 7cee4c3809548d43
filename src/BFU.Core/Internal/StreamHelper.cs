using System;
using System.IO;
using System.Text;
using System.IO.Compression;

namespace BFU.Core
{
    /// <summary>
    /// Stream helper.
    /// </summary>
    public class StreamHelper
    {
        /// <summary>
        /// Every read and write uses, and moves, this stream's current position.
        /// </summary>
        protected Stream stream;
        
        /// <summary>
        /// Base stream.
        /// </summary>
        public Stream BaseStream
        {
            get { return stream; }
        }

        /// <summary>
        /// Length of the file.
        /// </summary>
        public long Length
        {
            get { return stream.Length; }
        }

        /// <summary>
        /// Position in the file.
        /// </summary>
        public long Position
        {
            get { return stream.Position; }
        }

        /// <summary>
        /// Creates a stream helper.
        /// </summary>
        /// <param name="stream">Stream.</param>
        public StreamHelper(Stream stream)
        {
            this.stream = stream;
        }

        /// <summary>
        /// Clears the file buffer and the file.
        /// </summary>
        public void Clean()
        {
            // The underlying stream must support SetLength.
            stream.SetLength(0);
        }

        /// <summary>
        /// Copy data from a byte array into the buffer.
        /// </summary>
        /// <param name="data">Source data.</param>
        /// <param name="offset">Offset.</param>
        /// <param name="len">Length.</param>
        public void Write(byte[] data, long offset, long len)
        {
            // Offset and length are narrowed to int.
            stream.Write(data, (int)offset, (int)len);
        }

        public void WriteByte(byte val)
        {
            stream.WriteByte(val);
        }

        /// <summary>
        /// Read data from the buffer.
        /// </summary>
        /// <param name="data">Destination data.</param>
        /// <param name="offset">Offset in the buffer.</param>
        /// <param name="len">Bytes to read.</param>
        /// <returns>Number of bytes effectively read.</returns>
        public int Read(byte[] data, long offset, long len)
        {
            // May return fewer bytes than requested, which the Stream.Read contract allows.
            return stream.Read(data, (int)offset, (int)len);
        }

        /// <summary>
        /// Reads one byte from the buffer.
        /// </summary>
        /// <returns>Byte read; -1 if the EOF has been reached.</returns>
        public int ReadByte()
        {
            return stream.ReadByte();
        }

        /// <summary>
        /// Seeks for a byte position in the buffer.
        /// </summary>
        /// <param name="offset">Offset.</param>
        /// <param name="orgin">Origin of the seek (begin, end, current position).</param>
        /// <returns>The new position in the buffer.</returns>
        public long Seek(long offset, SeekOrigin orgin)
        {
            return stream.Seek((int)offset, orgin);
        }

        /* Helper functions for loading and saving entries */

        /// <summary>
        /// Copy data from one stream to another.
        /// </summary>
        /// <param name="srcStream">Source stream.</param>
        /// <param name="srcOffset">Source offset.</param>
        /// <param name="dstStream">Destination stream.</param>
        /// <param name="dstOffset">Destination offset.</param>
        /// <param name="len">Bytes to copy (-1 == until EOS/EOF).</param>
        /// <returns>Number of bytes copied.</returns>
        public static long CopyStream(Stream srcStream, long srcOffset, Stream dstStream, long dstOffset, long len)
        {
            // An offset of -1 keeps the stream's current position. A len of -1 copies until Read
            // returns 0. Otherwise the last request shrinks to 0, which ends the loop. Example:
            // len 40000 reads 32768, then 7232, then 0.
            byte[] buffer = new byte[32768];
            long bytesRead = 0;
            int thisRead;
            long tempLen;

            if (srcOffset != -1)
                srcStream.Seek(srcOffset, SeekOrigin.Begin);
            if (dstOffset != -1)
                dstStream.Seek(dstOffset, SeekOrigin.Begin);

            while (true)
            {
                if (len == -1)
                    tempLen = buffer.Length;
                else
                    tempLen = Math.Min(buffer.Length, len - bytesRead);
                thisRead = srcStream.Read(buffer, 0, (int)tempLen);
                if (thisRead <= 0)
                    break;

                dstStream.Write(buffer, 0, thisRead);
                bytesRead += thisRead;
            }

            return bytesRead;
        }

        /// <summary>
        /// Compress the complete stream.
        /// </summary>
        /// <param name="inFile">File to compress.</param>
        /// <returns>Returns a StreamHelper with compressed content.</returns>
        public static MemFile Compress(StreamHelper inFile)
        {
            MemFile res = new MemFile();
            // Reads the whole source from offset 0. The result is rewound so the caller can read
            // it directly.
            inFile.Compress(0, -1, res);
            res.Seek(0, SeekOrigin.Begin);
            return res;
        }

        /// <summary>
        /// Decompress the complete stream.
        /// </summary>
        /// <param name="inFile">File to decompress.</param>
        /// <returns>Returns a StreamHelper with uncompressed content.</returns>
        public static MemFile Decompress(StreamHelper inFile)
        {
            MemFile res = new MemFile();
            inFile.Decompress(0, -1, res);
            res.Seek(0, SeekOrigin.Begin);
            return res;
        }

        /// <summary>
        /// Compress the file.
        /// </summary>
        public void Compress()
        {
            MemFile destFile = new MemFile();

            // Compresses into a separate file first, because Clean truncates the source.
            Compress(0, -1, destFile);
            Clean();
            Set(destFile);
            Seek(0, SeekOrigin.Begin);
        }

        /// <summary>
        /// Compress the file, but only if the resulting file is smaller than the original (which is always compressed)
        /// </summary>
        /// <returns>true is the file is smaller</returns>
        public bool CompressIfSaving()
        {
            MemFile destFile = new MemFile();

            Compress(0, -1, destFile);
            // Equal size counts as no saving. In that case the content is left uncompressed.
            if (destFile.Length >= Length)
                return false;
            Clean();
            Set(destFile, false);
            Seek(0, SeekOrigin.Begin);
            return true;
        }

        /// <summary>
        /// Decompress the file.
        /// </summary>
        public void Decompress()
        {
            MemFile destFile = new MemFile();

            Decompress(0, -1, destFile);
            Clean();
            destFile.Seek(0, SeekOrigin.Begin);
            Set(destFile);
            Seek(0, SeekOrigin.Begin);
        }

        /// <summary>
        /// Decompress (inflate) data. For more information see http://www.ietf.org/rfc/rfc1951.txt.
        /// </summary>
        /// <param name="offset">Offset in the file to decompress from.</param>
        /// <param name="len">Length of the data to decompress.</param>
        /// <param name="destFile">Stream to save the decompressed data to.</param>
        public void Decompress(long offset, long len, StreamHelper destFile)
        {
            if (offset != -1)
                stream.Seek(offset, SeekOrigin.Begin);
            // The data is gzip-framed, header and trailer included. leaveOpen keeps this stream
            // usable afterwards. Because of decompressor buffering, the position afterwards may
            // lie past the end of the compressed block.
            using (GZipStream uncompressionStream = new GZipStream(stream, CompressionMode.Decompress, true))
                CopyStream(uncompressionStream, -1, destFile.BaseStream, -1, len);
        }

        /// <summary>
        ///  Compress (deflate) data. For more information see http://www.ietf.org/rfc/rfc1951.txt.
        /// </summary>
        /// <param name="offset">Offset in the file to compress from.</param>
        /// <param name="len">Length of the data to compress.</param>
        /// <param name="destFile">Stream to save the compressed data to.</param>
        public void Compress(long offset, long len, StreamHelper destFile)
        {
            // Disposing the GZipStream writes the final block and trailer, so destFile holds
            // complete data only after the using ends. An offset of -1 continues from the current
            // position.
            using (GZipStream compressionStream = new GZipStream(destFile.BaseStream, CompressionMode.Compress, true))
                CopyStream(stream, offset, compressionStream, -1, len);
        }

        /// <summary>
        /// Reads an Int16 from the internal offset.
        /// </summary>
        /// <returns>Read Int16.</returns>
        public Int16 GetInt16()
        {
            byte[] tmp = new byte[2];

            // Bytes follow BitConverter's machine byte order, and Read's count is ignored. At the
            // end of the stream, the missing bytes stay zero. The other Get readers behave the
            // same way.
            Read(tmp, 0, 2);
            return BitConverter.ToInt16(tmp, 0);
        }

        /// <summary>
        /// Reads an Int32 from the internal offset.
        /// </summary>
        /// <returns>Read Int32.</returns>
        public Int32 GetInt32()
        {
            byte[] tmp = new byte[4];

            Read(tmp, 0, 4);
            return BitConverter.ToInt32(tmp, 0);
        }

        /// <summary>
        /// Reads an Int64 from the internal offset.
        /// </summary>
        /// <returns>Read Int64.</returns>
        public Int64 GetInt64()
        {
            byte[] tmp = new byte[8];

            Read(tmp, 0, 8);
            return BitConverter.ToInt64(tmp, 0);
        }

        /// <summary>
        /// Reads an UInt32 from the internal offset.
        /// </summary>
        /// <returns>Read UInt32.</returns>
        public UInt32 GetUInt32()
        {
            byte[] tmp = new byte[4];

            Read(tmp, 0, 4);
            return BitConverter.ToUInt32(tmp, 0);
        }

        /// <summary>
        /// Reads an UInt16 from the internal offset.
        /// </summary>
        /// <returns>Read UInt16.</returns>
        public UInt16 GetUInt16()
        {
            byte[] tmp = new byte[2];

            Read(tmp, 0, 2);
            return BitConverter.ToUInt16(tmp, 0);
        }

        /// <summary>
        /// Reads an UInt64 from the internal offset.
        /// </summary>
        /// <returns>Read UInt64.</returns>
        public UInt64 GetUInt64()
        {
            byte[] tmp = new byte[8];

            Read(tmp, 0, 8);
            return BitConverter.ToUInt64(tmp, 0);
        }

        /// <summary>
        /// Reads a byte from the internal offset.
        /// </summary>
        /// <returns>Read byte.</returns>
        public byte GetByte()
        {
            // ReadByte's -1 at the end of the stream becomes 255 here, so the end cannot be
            // detected.
            return (byte)ReadByte();
        }

        /// <summary>
        /// Reads and copies bytes to another stream.
        /// </summary>
        /// <param name="offset">Offset to read from (-1 == current position).</param>
        /// <param name="len">Bytes to copy (-1 == until EOS/EOF).</param>
        /// <param name="dstStream">Destination stream.</param>
        public void GetToStream(long offset, long len, Stream dstStream)
        {
            CopyStream(stream, offset, dstStream, -1, len);
        }

        /// <summary>
        /// Reads a DateTime from the internal offset.
        /// </summary>
        /// <returns>Read DateTime.</returns>
        public DateTime GetDateTime()
        {
            // Only ticks are stored, so the DateTime's Kind is lost in a round trip.
            return new DateTime(GetInt64());
        }

        /// <summary>
        /// Reads a Boolean from the internal offset.
        /// </summary>
        /// <returns>Read Boolean.</returns>
        public bool GetBool()
        {
            // Only 1 reads as true. Any other byte, including the 255 returned at the end of the
            // stream, reads as false.
            return ((byte)ReadByte() == 1);
        }

        /// <summary>
        /// Reads a MemFile with size prefix from the internal offset.
        /// </summary>
        /// <returns>Read MemFile.</returns>
        public MemFile GetMemFile()
        {
            // Unsigned 4-byte length prefix, as written by Set(StreamHelper, true).
            uint len = GetUInt32();
            MemFile sm = new MemFile();

            sm.Set(GetBytes((int)len));
            return sm;
        }

        /// <summary>
        /// Reads a dynamically sized string (with size prefix) from the internal offset.
        /// </summary>
        /// <returns>Read string.</returns>
        public string GetDynANSIString()
        {
            int len = GetInt32();

            // A negative prefix stands for null, as written by SetDynANSIString.
            if (len < 0)
                return null;

            byte[] str = new byte[len];
            Read(str, 0, len);
            return System.Text.Encoding.ASCII.GetString(str, 0, len);
        }

        /// <summary>
        /// Reads a dynamically sized string (with size prefix) from the internal offset.
        /// </summary>
        /// <returns>Read string.</returns>
        public string GetDynUTF8String()
        {
            int len = GetInt32();

            if (len < 0)
                return null;

            byte[] str = new byte[len];
            Read(str, 0, len);
            return Encoding.UTF8.GetString(str, 0, len);
        }

        /// <summary>
        /// Reads a number of bytes from the internal offset.
        /// </summary>
        /// <param name="numberOfBytes">Number of bytes to read.</param>
        /// <returns>Read byte array.</returns>
        public byte[] GetBytes(int numberOfBytes)
        {
            byte[] result = new byte[numberOfBytes];

            Read(result, 0, numberOfBytes);
            return result;
        }

        /// <summary>
        /// Reads all bytes.
        /// </summary>
        /// <returns>Read byte array.</returns>
        public byte[] GetBytesAll()
        {
            byte[] result = new byte[Length];

            // Rewinds first, so afterwards the position is at the end of the stream.
            Seek(0, SeekOrigin.Begin);
            Read(result, 0, (int)Length);
            return result;
        }

        /// <summary>
        /// Write a byte array (without size prefix) to the buffer.
        /// </summary>
        /// <param name="val">Value to write.</param>
        public void Set(byte[] val)
        {
            Write(val, 0, val.Length);
        }

        /// <summary>
        /// Write a byte array (without size prefix) to the buffer.
        /// </summary>
        /// <param name="val">Value to write.</param>
        /// <param name="len">Length.</param>
        public void Set(byte[] val, int len)
        {
            Write(val, 0, len);
        }

        /// <summary>
        /// Write a StreamHelper to the buffer.
        /// </summary>
        /// <param name="mf">Value to write.</param>
        public void Set(StreamHelper mf)
        {
            Set(mf, false);
        }

        /// <summary>
        /// Write a StreamHelper to the buffer.
        /// </summary>
        /// <param name="mf">Value to write.</param>
        /// <param name="withLen">if false, no length is stored.</param>
        public void Set(StreamHelper mf, bool withLen)
        {
            // The prefix is a UInt32, so GetMemFile can read it back.
            if (withLen)
                Set((UInt32)mf.Length);
            Set(mf.GetBytesAll());
        }

        /// <summary>
        /// Write a StreamHelper to the buffer.
        /// </summary>
        /// <param name="mf">Value to write.</param>
        /// <param name="startPos">Starting position.</param>
        public void Set(StreamHelper mf, long startPos)
        {
            mf.Seek(startPos, SeekOrigin.Begin);
            // Copies from startPos to the end of mf.
            Set(mf.GetBytes((int)(mf.Length - mf.Position)));
        }

        /// <summary>
        /// Write a UInt32 to the buffer.
        /// </summary>
        /// <param name="val">Value to write.</param>
        public void Set(UInt32 val)
        {
            // Machine byte order, matching the Get readers.
            byte[] tmp = BitConverter.GetBytes(val);

            Write(tmp, 0, 4);
        }

        /// <summary>
        /// Write a UInt16 to the buffer.
        /// </summary>
        /// <param name="val">Value to write.</param>
        public void Set(UInt16 val)
        {
            byte[] tmp = BitConverter.GetBytes(val);

            Write(tmp, 0, 2);
        }

        /// <summary>
        /// Write a Int32 to the buffer.
        /// </summary>
        /// <param name="val">Value to write.</param>
        public void Set(Int32 val)
        {
            byte[] tmp = BitConverter.GetBytes(val);

            Write(tmp, 0, 4);
        }

        /// <summary>
        /// Write a Int16 to the buffer.
        /// </summary>
        /// <param name="val">Value to write.</param>
        public void Set(Int16 val)
        {
            byte[] tmp = BitConverter.GetBytes(val);

            Write(tmp, 0, 2);
        }

        /// <summary>
        /// Write a UInt64 to the buffer.
        /// </summary>
        /// <param name="val">Value to write.</param>
        public void Set(UInt64 val)
        {
            byte[] tmp = BitConverter.GetBytes(val);

            Write(tmp, 0, 8);
        }

        /// <summary>
        /// Write a Int64 to the buffer.
        /// </summary>
        /// <param name="val">Value to write.</param>
        public void Set(Int64 val)
        {
            byte[] tmp = BitConverter.GetBytes(val);

            Write(tmp, 0, 8);
        }

        /// <summary>
        /// Write a byte to the buffer.
        /// </summary>
        /// <param name="val">Value to write.</param>
        public void Set(byte val)
        {
            WriteByte(val);
        }

        /// <summary>
        /// Write a boolean to the buffer.
        /// </summary>
        /// <param name="val">Value to write.</param>.
        public void Set(bool val)
        {
            WriteByte((byte)(val ? 1 : 0));
        }

        /// <summary>
        /// Write a stream to the buffer.
        /// </summary>
        /// <param name="input">Value to write.</param>.
        public void Set(Stream input)
        {
            // input is rewound to 0, so it must be seekable. It is copied in full to this stream's
            // current position.
            CopyStream(input, 0, stream, -1, -1);
        }

        /// <summary>
        /// Write a DateTime entry to the buffer.
        /// </summary>
        /// <param name="dt">Value to write.</param>.
        public void Set(DateTime dt)
        {
            Set(dt.Ticks);
        }

        /// <summary>
        /// Write a dynamically sized (includes length prefix) ansi string to the buffer.
        /// </summary>
        /// <param name="val">Value to write.</param>.
        public void SetDynANSIString(string val)
        {
            if (val == null)
            {
                // The int literal -1 selects Set(Int32) and marks null. An empty string is written
                // with length 0.
                Set(-1);
            }
            else
            {
                // Characters outside ASCII are written as '?'.
                byte[] str = System.Text.Encoding.ASCII.GetBytes(val);

                Set(str.Length);
                Write(str, 0, str.Length);
            }
        }

        /// <summary>
        /// Write a dynamically sized (includes length prefix) UTF8 string to the buffer.
        /// </summary>
        /// <param name="val">Value to write.</param>.
        public void SetDynUTF8String(string val)
        {
            if (val == null)
            {
                Set(-1);
            }
            else
            {
                byte[] str = Encoding.UTF8.GetBytes(val);

                Set(str.Length);
                Write(str, 0, str.Length);
            }
        }

        /// <summary>
        /// Saves the complete stream to a disk file.
        /// </summary>
        /// <param name="path">Path of the file to write.</param>
        public void ToDiskFile(String path)
        {
            // File.Create overwrites an existing file.
            using (BinaryWriter fs = new BinaryWriter(File.Create(path)))
                fs.Write(GetBytesAll());
        }

        /// <summary>
        /// Loads the complete stream from a disk file.
        /// </summary>
        /// <param name="path">Path of the file to read.</param>
        public void FromDiskFile(String path)
        {
            using (Stream fs = File.Open(path, FileMode.Open, FileAccess.Read))
            {
                // Clean comes first so that no old bytes remain past the loaded data. Afterwards
                // the position is at the end of the stream.
                Clean();
                Set(fs);
            }
        }
    }
}
