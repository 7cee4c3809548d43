/*
 * Table-driven CRC over bytes with generator polynomial 0x04C11DB7, processed most significant bit
 * first, with no final XOR. The 256-entry table is static: the first constructor call builds it
 * under a lock, and every instance then shares it.
 */
using System;

namespace BFU.Core
{
    class CRC32
    {
        static UInt32[] crcTable = null;
        static object locker = new object();

        public CRC32()
        {
            lock (locker)
            {
                if (crcTable == null)
                    InitCRCTable();
            }
        }

        private void InitCRCTable()
        {
            crcTable = new UInt32[256];

            for (uint i = 0; i < 256; i++)
            {
                UInt32 reg;
                reg = i << 24;
                for (uint j = 0; j < 8; j++)
                    if ((reg & 0x80000000U) != 0x0U)
                        reg = (reg << 1) ^ 0x04c11db7U;
                    else
                        reg = (reg << 1);
                crcTable[i] = reg;
            }
        }

        public uint Calc(byte[] data)
        {
            return Calc(0, data);
        }

        public uint Calc(uint crc, byte[] data)
        {
            return Calc(crc, data, 0, data.Length);
        }

        /// <summary>
        /// Continues from the given crc value, so a buffer can be checked in pieces. Each byte is
        /// XORed with the top byte of the register to pick a table entry, and the register shifts
        /// left by 8.
        /// </summary>
        public uint Calc(uint crc, byte[] data, long offset, long len)
        {
            int j;

            for (long i = 0; i < len; i++)
            {
                j = (int)(((crc >> 24) ^ data[offset + i]) & 0xff);
                crc = (crc << 8) ^ crcTable[j];
            }
            return crc;
        }
    }
}
