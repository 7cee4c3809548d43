/*
 * Finds byte runs that a new buffer shares with an old one and fills the gaps between them with
 * literal bytes. BuildEqualItems indexes every 30-byte window of the old data by CRC and sorts
 * that index. It then walks the new data, looking up each window's CRC, and turns each verified
 * run into an item holding an old-file position. BuildNewItems must run next on the same
 * collection: it reads those items, which lie in increasing NewStartPos order, and appends literal
 * items for every stretch of new data they do not cover.
 */
using System;

namespace BFU.Core
{
    class MemoryComparer
    {
        /// <summary>
        /// Window length for CRC lookups and the shortest run accepted as a match.
        /// </summary>
        private int chunkKeyLen = 30;

        #region Construcor

        public MemoryComparer()
        {
        }

        #endregion

        #region Private functions

        private int CompareCRCChunks(ChunkCRCInfo x, ChunkCRCInfo y)
        {
            if (x.CRC > y.CRC)
                return 1;
            if (x.CRC < y.CRC)
                return -1;
            return 0;
        }

        /// <summary>
        /// Binary search over the CRC-sorted array between indexes start and end inclusive,
        /// switching to a linear scan once the range spans six or fewer entries; returns the
        /// old-file position of an entry with the given CRC, or -1. When several old windows share
        /// a CRC, only the one reached first is returned.
        /// </summary>
        private long FindChunk(ChunkCRCInfo[] chunkInfoArray, long start, long end, uint CRC)
        {
            long pos;

            if (end - start > 5)
            {
                pos = start + (end - start) / 2;
                if (chunkInfoArray[pos].CRC < CRC)
                    return FindChunk(chunkInfoArray, pos + 1, end, CRC);
                else if (chunkInfoArray[pos].CRC > CRC)
                    return FindChunk(chunkInfoArray, start, pos - 1, CRC);
                return chunkInfoArray[pos].Pos;
            }
            else // linear search
            {
                for (pos = start; pos <= end; pos++)
                {
                    if (chunkInfoArray[pos].CRC == CRC)
                        return chunkInfoArray[pos].Pos;
                }
            }
            return -1;
        }

        private long FindChunk(ChunkCRCInfo[] chunkInfoArray, uint CRC)
        {
            return FindChunk(chunkInfoArray, 0, chunkInfoArray.Length - 1, CRC);
        }

        #endregion Private functions

        #region Public functions

        public void BuildEqualItems(UpdateChunkCollection eqChunks, byte[] oldData, byte[] newData)
        {
            ChunkCRCInfo[] chunkInfoArray;
            CRC32 crc32 = new CRC32();
            long start = 0;
            long oldLen = oldData.Length, newLen = newData.Length;

            // The index covers window starts 0 to oldLen - 31; for old data of 30 bytes or less it
            // stays empty and every lookup returns -1.
            chunkInfoArray = new ChunkCRCInfo[Math.Max(0, oldData.Length - chunkKeyLen)];
            for (uint pos = 0; pos < oldData.Length - chunkKeyLen; pos++)
            {
                chunkInfoArray[pos].Pos = pos;
                chunkInfoArray[pos].CRC = crc32.Calc(0, oldData, pos, chunkKeyLen);
            }
            Array.Sort(chunkInfoArray, CompareCRCChunks);

            while (start < newLen - chunkKeyLen)
            {
                long foundOldPos = FindChunk(chunkInfoArray, crc32.Calc(0, newData, start, chunkKeyLen));

                if (foundOldPos >= 0)
                {
                    long newPos, oldPos;
                    // find the chunk 
                    for (newPos = start, oldPos = foundOldPos; (newPos < newLen) && (oldPos < oldLen) && (newData[newPos] == oldData[oldPos]); newPos++, oldPos++) ;

                    // The loop above extends the match byte by byte, which also rejects CRC hits
                    // whose bytes differ. The item length is the run length minus one: a 40-byte
                    // run from start 100 leaves newPos at 140, Len = 39, and scanning resumes at
                    // 139.
                    if (newPos - 1 - start >= chunkKeyLen)
                    {
                        UpdateChunkItem ei = new UpdateChunkItem();

                        ei.NewStartPos = start;
                        ei.OldStartPos = foundOldPos;
                        ei.Len = newPos - 1 - start;
                        
                        eqChunks.Add(ei);
                        start += ei.Len;
                        continue;
                    }
                }

                // No verified match at this position, so the window slides by one byte.
                start++;
            }
        }

        /// <summary>
        /// updChunksCnt is captured before the loop, so literal items appended during it are not
        /// revisited. Example: equal items covering new bytes 10-19 and 30-39 of a 50-byte file
        /// yield literals 0-9, 20-29 and 40-49. These are appended after the equal items, so the
        /// collection must be sorted by NewStartPos afterwards.
        /// </summary>
        public void BuildNewItems(UpdateChunkCollection updChunks, byte[] newData)
        {
            int j, updChunksCnt = updChunks.Count;
            long curPos = 0;
            UpdateChunkItem ei;

            for (j = 0; j < updChunksCnt; j++)
            {
                if (curPos != updChunks[j].NewStartPos)
                {
                    ei = new UpdateChunkItem();

                    ei.OldStartPos = -1;
                    ei.NewStartPos = curPos;
                    ei.Len = updChunks[j].NewStartPos - curPos;
                    ei.Data = new byte[ei.Len];
                    for (int k = 0; k < ei.Len; k++)
                        ei.Data[k] = newData[k + curPos];

                    updChunks.Add(ei);
                }
                curPos = updChunks[j].NewStartPos + updChunks[j].Len;
            }
            if (curPos != newData.Length)
            {
                ei = new UpdateChunkItem();

                ei.OldStartPos = -1;
                ei.NewStartPos = curPos;
                ei.Len = newData.Length - curPos;
                ei.Data = new byte[ei.Len];
                for (int k = 0; k < ei.Len; k++)
                    ei.Data[k] = newData[k + curPos];

                updChunks.Add(ei);
            }
        }

        #endregion Public functions

        #region Structs and classes

        /// <summary>
        /// Pos is unsigned 32-bit, so window starts are limited to that range.
        /// </summary>
        private struct ChunkCRCInfo
        {
            public UInt32 CRC;
            public UInt32 Pos;
        }

        #endregion
    }
}
