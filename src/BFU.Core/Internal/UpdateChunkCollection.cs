/*
 * Holds the chunk items that describe a new file and serializes them to and from a compact binary
 * form. Writing emits the item count, then one action byte per item, chosen from whether the item
 * copies from the old file and how many bytes its length and old position need. The action byte is
 * followed by those fields and, for literal items, the bytes themselves. NewStartPos is never
 * written, so the list must be sorted by it before ToStreamHelper, and items read back carry
 * NewStartPos 0 and are placed by list order alone. Multi-byte fields use BitConverter's byte
 * order of the running machine.
 */
using System;
using System.Collections.Generic;

namespace BFU.Core
{
    class UpdateChunkCollection : List<UpdateChunkItem>
    {
        /// <summary>
        /// Values 0 to 11 follow value = 3 * lengthIndex + positionIndex, with the indexes counting
        /// 1/2/4/8 and 2/4/8 bytes; OldL2P4 is 3 * 1 + 1 = 4. The value is stored in a full byte.
        /// </summary>
        private enum ActionType
        {                         // 4-bit coding for the action taken
            OldL1P2 = 0,          // old length 1 byte, old data position 2 bytes
            OldL1P4 = 1,          // old length 1 byte, old data position 4 bytes
            OldL1P8 = 2,          // old length 1 byte, old data position 8 bytes
            OldL2P2 = 3,          // old length 2 byte, old data position 2 bytes
            OldL2P4 = 4,          // old length 2 byte, old data position 4 bytes
            OldL2P8 = 5,          // old length 2 byte, old data position 8 bytes
            OldL4P2 = 6,          // old length 4 byte, old data position 2 bytes
            OldL4P4 = 7,          // old length 4 byte, old data position 4 bytes
            OldL4P8 = 8,          // old length 4 byte, old data position 8 bytes
            OldL8P2 = 9,          // old length 8 byte, old data position 2 bytes
            OldL8P4 = 10,         // old length 8 byte, old data position 4 bytes
            OldL8P8 = 11,         // old length 8 byte, old data position 8 bytes
            NewL1 = 12,           // new length 1 byte
            NewL2 = 13,           // new length 2 byte
            NewL4 = 14,           // new length 4 byte
            NewL8 = 15,           // new length 8 byte
        }

        public UpdateChunkCollection()
        {
        }

        /// <summary>
        /// Orders ascending by NewStartPos; List.Sort is not stable, so items with equal start
        /// positions keep no guaranteed order.
        /// </summary>
        private int StartPosCompare(UpdateChunkItem x, UpdateChunkItem y)
        {
            if (x.NewStartPos > y.NewStartPos)
                return 1;
            if (x.NewStartPos < y.NewStartPos)
                return -1;
            return 0;
        }

        /// <summary>
        /// Sort by start position.
        /// </summary>
        public void SortByStartPos()
        {
            Sort(StartPosCompare);
        }

        /// <summary>
        /// Saves a list of UpdateChunkItems to a StreamHelper
        /// </summary>
        /// <param name="mFile">Stream to write into.</param>
        public void ToStreamHelper(StreamHelper mFile)
        {
            int lenSize, oldStartPosSize;
            // The count prefix is an unsigned 32-bit value, read back by FromStreamHelper.
            mFile.Set((uint)Count);

            foreach (UpdateChunkItem ei in this)
            {
                // Position width: values below 0x10000 take 2 bytes, values below 2^32 take 4, and
                // anything larger takes 8. A literal item (OldStartPos -1) falls to 8 here, but no
                // position is written for it.
                if ((ei.OldStartPos != -1) && (ei.OldStartPos < 0x10000))
                    oldStartPosSize = 2;
                else if ((ei.OldStartPos != -1) && (ei.OldStartPos < 0x100000000L))
                    oldStartPosSize = 4;
                else
                    oldStartPosSize = 8;

                // Length width: 0-255 take 1 byte, 256-65534 take 2, 65535 up to 2^32 - 1 take 4,
                // and anything larger takes 8. Example: Len 300 gives 2, while Len 65535 gives 4.
                if (ei.Len < 256)
                    lenSize = 1;
                else if (ei.Len < 65535)
                    lenSize = 2;
                else if (ei.Len < 0x100000000L)
                    lenSize = 4;
                else
                    lenSize = 8;

                // Example: a copy item with OldStartPos 70000 and Len 40 gets lenSize 1 and
                // oldStartPosSize 4. It is written as action OldL1P4 (1), then the byte 40, then
                // the 4-byte position.
                if ((ei.OldStartPos != -1) && (lenSize == 1) && (oldStartPosSize == 2))
                    mFile.Set((byte)ActionType.OldL1P2);
                else if ((ei.OldStartPos != -1) && (lenSize == 1) && (oldStartPosSize == 4))
                    mFile.Set((byte)ActionType.OldL1P4);
                else if ((ei.OldStartPos != -1) && (lenSize == 1) && (oldStartPosSize == 8))
                    mFile.Set((byte)ActionType.OldL1P8);
                else if ((ei.OldStartPos != -1) && (lenSize == 2) && (oldStartPosSize == 2))
                    mFile.Set((byte)ActionType.OldL2P2);
                else if ((ei.OldStartPos != -1) && (lenSize == 2) && (oldStartPosSize == 4))
                    mFile.Set((byte)ActionType.OldL2P4);
                else if ((ei.OldStartPos != -1) && (lenSize == 2) && (oldStartPosSize == 8))
                    mFile.Set((byte)ActionType.OldL2P8);
                else if ((ei.OldStartPos != -1) && (lenSize == 4) && (oldStartPosSize == 2))
                    mFile.Set((byte)ActionType.OldL4P2);
                else if ((ei.OldStartPos != -1) && (lenSize == 4) && (oldStartPosSize == 4))
                    mFile.Set((byte)ActionType.OldL4P4);
                else if ((ei.OldStartPos != -1) && (lenSize == 4) && (oldStartPosSize == 8))
                    mFile.Set((byte)ActionType.OldL4P8);
                else if ((ei.OldStartPos != -1) && (lenSize == 8) && (oldStartPosSize == 2))
                    mFile.Set((byte)ActionType.OldL8P2);
                else if ((ei.OldStartPos != -1) && (lenSize == 8) && (oldStartPosSize == 4))
                    mFile.Set((byte)ActionType.OldL8P4);
                else if ((ei.OldStartPos != -1) && (lenSize == 8) && (oldStartPosSize == 8))
                    mFile.Set((byte)ActionType.OldL8P8);
                else if ((ei.OldStartPos == -1) && (lenSize == 1))
                    mFile.Set((byte)ActionType.NewL1);
                else if ((ei.OldStartPos == -1) && (lenSize == 2))
                    mFile.Set((byte)ActionType.NewL2);
                else if ((ei.OldStartPos == -1) && (lenSize == 4))
                    mFile.Set((byte)ActionType.NewL4);
                else if ((ei.OldStartPos == -1) && (lenSize == 8))
                    mFile.Set((byte)ActionType.NewL8);
                else
                    throw new BFUException("Unknown action combination");

                if (lenSize == 1)
                    mFile.Set((byte)ei.Len);
                else if (lenSize == 2)
                    mFile.Set((UInt16)ei.Len);
                else if (lenSize == 4)
                    mFile.Set((UInt32)ei.Len);
                else if (lenSize == 8)
                    mFile.Set((UInt64)ei.Len);

                if ((ei.OldStartPos != -1) && (oldStartPosSize == 2))
                    mFile.Set((UInt16)ei.OldStartPos);
                else if ((ei.OldStartPos != -1) && (oldStartPosSize == 4))
                    mFile.Set((UInt32)ei.OldStartPos);
                else if ((ei.OldStartPos != -1) && (oldStartPosSize == 8))
                    mFile.Set((UInt64)ei.OldStartPos);

                // Data is written in full without its own length prefix, so Data.Length must equal
                // Len; otherwise the reader, which takes Len bytes, loses its place in the stream.
                if (ei.OldStartPos == -1)
                    mFile.Set(ei.Data);
            }
        }

        /// <summary>
        /// Reads a list of UpdateChunkItems from a StreamHelper
        /// </summary>
        /// <param name="mFile">Stream to read from.</param>
        public void FromStreamHelper(StreamHelper mFile)
        {
            // Expects the stream to be positioned at the count written by ToStreamHelper.
            uint vv, numChunks = mFile.GetUInt32();

            for (vv = 0; vv < numChunks; vv++)
            {
                int lenSize = 0, oldStartPosSize = 0;
                UpdateChunkItem ei = new UpdateChunkItem();
                ActionType type;

                try
                {
                    // Enum.ToObject accepts any byte, including values with no defined member, so
                    // undefined values such as 16 or 255 reach the default case below rather than
                    // the catch. GetByte returns 255 at end of stream, so truncated data ends here
                    // with an exception.
                    type = (ActionType)Enum.ToObject(typeof(ActionType), mFile.GetByte());
                }
                catch
                {
                    throw new BFUException("Unknown action type");
                }

                switch (type)
                {
                    case ActionType.OldL1P2: lenSize = 1; oldStartPosSize = 2;
                        break;
                    case ActionType.OldL1P4: lenSize = 1; oldStartPosSize = 4;
                        break;
                    case ActionType.OldL1P8: lenSize = 1; oldStartPosSize = 8;
                        break;
                    case ActionType.OldL2P2: lenSize = 2; oldStartPosSize = 2;
                        break;
                    case ActionType.OldL2P4: lenSize = 2; oldStartPosSize = 4;
                        break;
                    case ActionType.OldL2P8: lenSize = 2; oldStartPosSize = 8;
                        break;
                    case ActionType.OldL4P2: lenSize = 4; oldStartPosSize = 2;
                        break;
                    case ActionType.OldL4P4: lenSize = 4; oldStartPosSize = 4;
                        break;
                    case ActionType.OldL4P8: lenSize = 4; oldStartPosSize = 8;
                        break;
                    case ActionType.OldL8P2: lenSize = 8; oldStartPosSize = 2;
                        break;
                    case ActionType.OldL8P4: lenSize = 8; oldStartPosSize = 4;
                        break;
                    case ActionType.OldL8P8: lenSize = 8; oldStartPosSize = 8;
                        break;
                    case ActionType.NewL1: lenSize = 1;
                        break;
                    case ActionType.NewL2: lenSize = 2;
                        break;
                    case ActionType.NewL4: lenSize = 4;
                        break;
                    case ActionType.NewL8: lenSize = 8;
                        break;
                    default:
                        throw new BFUException("Unknown action type");
                }

                // The length is read as an unsigned value of the width the action names and
                // widened into long.
                if (lenSize == 1)
                    ei.Len = mFile.GetByte();
                else if (lenSize == 2)
                    ei.Len = mFile.GetUInt16();
                else if (lenSize == 4)
                    ei.Len = mFile.GetUInt32();
                else if (lenSize == 8)
                    ei.Len = (long)mFile.GetUInt64();

                // The twelve Old* types carry an old-file position; the four New* types carry Len
                // literal bytes instead.
                if ((type == ActionType.OldL1P2) || (type == ActionType.OldL1P4) ||
                     (type == ActionType.OldL1P8) || (type == ActionType.OldL2P2) ||
                     (type == ActionType.OldL2P4) || (type == ActionType.OldL2P8) ||
                     (type == ActionType.OldL4P2) || (type == ActionType.OldL4P4) ||
                     (type == ActionType.OldL4P8) || (type == ActionType.OldL8P2) ||
                     (type == ActionType.OldL8P4) || (type == ActionType.OldL8P8))
                {
                    if (oldStartPosSize == 1)
                        ei.OldStartPos = mFile.GetByte();
                    else if (oldStartPosSize == 2)
                        ei.OldStartPos = mFile.GetUInt16();
                    else if (oldStartPosSize == 4)
                        ei.OldStartPos = mFile.GetUInt32();
                    else if (oldStartPosSize == 8)
                        ei.OldStartPos = (long)mFile.GetUInt64();
                }
                else
                {
                    // Marks a literal item with -1, the same sentinel ToStreamHelper tests for and
                    // ApplyPatch uses to choose between copying from the old file and writing
                    // Data.
                    ei.OldStartPos = -1;
                    ei.Data = mFile.GetBytes((int)ei.Len);
                }

                // Items are appended in stream order, which is the order in which the new file is
                // rebuilt.
                this.Add(ei);
            }
        }
    }
}
