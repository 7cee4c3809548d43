using System;
using System.IO;

namespace BFU.Core
{
    /* 
     * The following section describes the FP2A patch format
     * The file starts with the file meta data:
     *     4-byte     Version number of the file implementation, current 1
     *     1-byte     File type: 1=FP2A
     *     4-byte     Magic value 0xF1E011AA which identifies an FP2A file
     * Next is a 32-byte field containing MD5 hashes for the previous and next file:
     *     16-byte    Hash over previous file
     *     16-byte    Hash over new file
     * Next the patch data follows:
     *     2-byte     Patch type: 0 = the complete new file, 1 = list of chunks
     *     8-byte     Uncompressed length of the data
     *     n-byte     GZip compressed data
     * The list of chunks starts with:
     *     4-byte     Number of chunks
     * per chunk follows:
     *     1-byte     Action, which tells where the chunk comes from and the sizes of the following items
     *     1/2/4/8    Length of the chunk
     *     2/4/8      Start position in the old file (only for chunks taken from the old file)
     *     n-byte     Data of the chunk (only for chunks contained in the patch file)
     */
    
    /// <summary>
    /// FilePatchCreate
    /// </summary>
    public class FilePatchCreate
    {
        private string oldFileName;
        private string newFileName;
        private byte[] oldData;
        private byte[] newData;
        private UpdateChunkCollection updChunks;

        /// <summary>
        /// Initializes a new instance of the <see cref="FilePatchCreate"/> class.
        /// </summary>
        /// <param name="oldFileName">Old filen name.</param>
        /// <param name="newFileName">New filen name.</param>
        public FilePatchCreate(string oldFileName, string newFileName)
        {
            this.oldFileName = oldFileName;
            this.newFileName = newFileName;
        }

        /// <summary>
        /// Creates the patch (call before saving).
        /// </summary>
        public void CreatePatch()
        {
            FileStream inStream;

            MemoryComparer mc = new MemoryComparer();
            using (inStream = File.Open(oldFileName, FileMode.Open, FileAccess.Read))
            {
                oldData = new byte[inStream.Length];
                inStream.Read(oldData, 0, (int)inStream.Length);
            }

            using (inStream = File.Open(newFileName, FileMode.Open, FileAccess.Read))
            {
                newData = new byte[inStream.Length];
                inStream.Read(newData, 0, (int)inStream.Length);
            }

            // Matching runs from the old file are collected first, and the remaining ranges of the
            // new file become data chunks. Sorting by new start position then gives the order
            // ApplyPatch writes them in.
            updChunks = new UpdateChunkCollection();
            mc.BuildEqualItems(updChunks, oldData, newData);
            mc.BuildNewItems(updChunks, newData);
            updChunks.SortByStartPos();
        }

        /// <summary>
        /// Saves the patch into disk and returns the number of bytes written.
        /// </summary>
        /// <param name="fileName">Filename to store the patch into.</param>
        /// <returns>Number of bytes written.</returns>
        public long SavePatch(string fileName)
        {
            MemFile res = new MemFile();
            // Header fields go in the order ApplyPatch checks them: version 1, file type 1, magic
            // value.
            res.Set(1u);
            res.Set((byte)1);
            res.Set(0xF1E011AAU);
            SavePatch(res);
            res.ToDiskFile(fileName);

            // The count includes the 9-byte header, both hashes and the chosen payload.
            return res.Length;
        }

        /// <summary>
        /// Saves the patch to a StreamHelper
        /// </summary>
        /// <param name="mFile">StreamHelper.</param>
        public void SavePatch(MemFile mFile)
        {
            // CreatePatch must have run first; before that, oldData, newData and updChunks are
            // null.
            FileHash fh;
            MemFile uc = new MemFile(), mfNewComp = new MemFile();

            fh = new FileHash(oldData);
            mFile.Set(fh.Hash);
            fh = new FileHash(newData);
            mFile.Set(fh.Hash);

            updChunks.ToStreamHelper(uc);

            // Taken before Compress because the patch stores the uncompressed length of the chunk
            // list.
            long uclen = uc.Length;
            uc.Compress();

            mfNewComp.Set(newData);
            mfNewComp.Compress();

            // Both candidates are compressed and the smaller one is written; on a tie the whole
            // new file is stored as GZIP.
            if (uc.Length < mfNewComp.Length)
            {
                mFile.Set((ushort)PatchType.FP2A_V001);
                mFile.Set((ulong)uclen);
                mFile.Set(uc.GetBytesAll());
            }
            else
            {
                mFile.Set((ushort)PatchType.GZIP);
                mFile.Set((ulong)newData.Length);
                mFile.Set(mfNewComp.GetBytesAll());
            }
        }
    }
}
