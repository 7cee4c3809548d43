/*
 * Rebuilds a new file from an old file and a patch file, then checks the result. ApplyPatch checks
 * the patch header, loads the whole old file and compares its MD5 with the stored source hash,
 * then reads the patch type. A GZIP patch inflates straight into the output; any other type
 * inflates a chunk list and writes each chunk in list order, from the old bytes or from the
 * chunk's own data. The output is read back and hashed, and if it differs from the stored target
 * hash the new file is deleted and an exception is thrown.
 */
using System;
using System.IO;

namespace BFU.Core
{
    /// <summary>
    /// Patch type.
    /// </summary>
    enum PatchType
    {
        /// <summary>
        /// The whole new file, gzip-compressed.
        /// </summary>
        GZIP = 0,
        /// <summary>
        /// A serialized UpdateChunkCollection, gzip-compressed.
        /// </summary>
        FP2A_V001 = 1,
    }

    /// <summary>
    /// FilePatchApply
    /// </summary>
    public class FilePatchApply
    {
        private string oldFileName;
        private string newFileName;
        private string patchFileName;

        /// <summary>
        /// Initializes a new instance of the <see cref="FilePatchApply"/> class.
        /// </summary>
        /// <param name="oldFileName">Filename of the old file.</param>
        /// <param name="newFileName">Filename of the new file.</param>
        /// <param name="patchFileName">Filename of the update (patch) file.</param>
        public FilePatchApply(string oldFileName, string newFileName, string patchFileName)
        {
            this.oldFileName = oldFileName;
            this.newFileName = newFileName;
            this.patchFileName = patchFileName;
        }

        /// <summary>
        /// Applies the patch to the update.
        /// </summary>
        public void ApplyPatch()
        {
            Stream inStream, oldStream, outStream;
            FileHash fh;
            StreamHelper srdr;
            MemFile mfUCData;
            UInt32 num32, FileTypeVersion;
            byte b;

            byte[] oldData, hashSrcPatchVal, hashDstPatchVal, res;
            UpdateChunkCollection updChunks;
            PatchType pt;
            UInt64 u64Val;

            //----------------------------------
            // Read patch
            //----------------------------------
            try
            {
                // Only a missing file is wrapped in BFUException; other open errors propagate
                // unchanged.
                inStream = File.Open(patchFileName, FileMode.Open, FileAccess.Read);
            }
            catch (FileNotFoundException fnfe)
            {
                throw new BFUException("Could not read patchfile", fnfe);
            }

            mfUCData = new MemFile();
            srdr = new StreamHelper(inStream);
            // Header fields must match what FilePatchCreate.SavePatch writes: version 1, type byte
            // 1, then the 4-byte ID.
            FileTypeVersion = srdr.GetUInt32();
            if (FileTypeVersion != 1)
                throw new BFUException(String.Format("Unknown file version {0}", FileTypeVersion));
            b = srdr.GetByte();
            if (b != 1)
                throw new BFUException(String.Format("Unknown file type {0}", b));

            num32 = srdr.GetUInt32();
            if (num32 != 0xF1E011AAU)
                throw new BFUException("Unknown file ID");

            // Source and target MD5 digests, 16 bytes each, in that order.
            hashSrcPatchVal = srdr.GetBytes(16);
            hashDstPatchVal = srdr.GetBytes(16);

            //----------------------------------
            // read old file (source file) for update
            //----------------------------------
            oldStream = null;
            try
            {
                oldStream = File.Open(oldFileName, FileMode.Open, FileAccess.Read);
                oldData = new byte[oldStream.Length];
                oldStream.Read(oldData, 0, (int)oldStream.Length);
            }
            catch (FileNotFoundException fnfe)
            {
                srdr.BaseStream.Close();
                throw new BFUException("Could not read old file", fnfe);
            }
            finally
            {
                if (oldStream != null)
                    oldStream.Close();
            }

            fh = new FileHash(oldData);
            // FileHash.Compare checks only the first 8 bytes of each digest.
            if (!fh.Compare(hashSrcPatchVal))
            {
                srdr.BaseStream.Close();
                throw new BFUException("Hash of old file is not correct; unable to apply patch");
            }

            try
            {
                // File.Create opens the file for reading as well as writing, which the read-back
                // after patching relies on.
                outStream = File.Create(newFileName);
            }
            catch (Exception e)
            {
                srdr.BaseStream.Close();
                throw new BFUException("Could not create new file", e);
            }

            //----------------------------------
            // read update (patch) file
            //----------------------------------
            try
            {
                // Enum.ToObject accepts undefined numbers, so every value other than 0 takes the
                // chunk-list branch below.
                pt = (PatchType)Enum.ToObject(typeof(PatchType), (srdr.GetUInt16()));
            }
            catch
            {
                srdr.BaseStream.Close();
                throw new BFUException("Unknown PatchType");
            }

            StreamHelper smNewFile = new StreamHelper(outStream);            

            if (pt == PatchType.GZIP)
            {
                // The 8-byte value is the uncompressed length; offset -1 makes Decompress inflate
                // from the current patch position and copy at most that many bytes.
                u64Val = srdr.GetUInt64();
                srdr.Decompress(-1, (long)u64Val, smNewFile);
            }
            else
            {
                mfUCData.Clean();
                u64Val = srdr.GetUInt64();
                srdr.Decompress(-1, (long)u64Val, mfUCData);

                // Decompress leaves the position at the end of the written data, and parsing must
                // start at the chunk count.
                mfUCData.Seek(0, SeekOrigin.Begin);
                updChunks = new UpdateChunkCollection();
                updChunks.FromStreamHelper(mfUCData);

                // Chunks hold no output position: each is written at the current end of outStream,
                // so list order alone decides where bytes land. A copy chunk with OldStartPos 500
                // and Len 40 writes old bytes 500 to 539.
                foreach (UpdateChunkItem ui in updChunks)
                {
                    if (ui.OldStartPos != -1)
                    {
                        outStream.Write(oldData, (int)ui.OldStartPos, (int)ui.Len);
                    }
                    else
                    {
                        outStream.Write(ui.Data, 0, (int)ui.Len);
                    }
                }
            }

            srdr.BaseStream.Close();
            oldData = null;
            // Rewinds so the whole written file can be read back into memory for the target hash.
            outStream.Seek(0, SeekOrigin.Begin);
            res = new byte[outStream.Length];
            outStream.Read(res, 0, (int)outStream.Length);

            fh = new FileHash(res);

            outStream.Close();
            outStream.Dispose();

            if (!fh.Compare(hashDstPatchVal))
            {
                // The mismatched output is removed before the exception leaves.
                File.Delete(newFileName);
                throw new BFUException("Hash of new file was not correct");
            }
        }
    }
}
