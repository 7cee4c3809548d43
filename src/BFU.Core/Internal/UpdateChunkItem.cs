namespace BFU.Core
{
    /// <summary>
    /// One chunk of the new file, taken either from the old file or from the patch data.
    /// </summary>
    struct UpdateChunkItem
    {
        public long NewStartPos;
        public long Len;
        /// <summary>
        /// A value of -1 means the bytes come from Data instead of the old file.
        /// </summary>
        public long OldStartPos;
        public byte[] Data;
    }
}
