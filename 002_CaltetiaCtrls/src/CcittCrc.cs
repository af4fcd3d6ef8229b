/*
 * Computes the CCITT CRC-16 (polynomial 0x1021, most significant bit first) with a 256-entry
 * lookup table that the static constructor fills once before either CalcCrc overload runs. Both
 * overloads apply the same byte-at-a-time update, with no final XOR or bit reflection.
 */
namespace CaltetiaCtrls
{
    public static class CcittCrc
    {
        // 以下是一些CRC16的多项式
        //X^16 + X^15 + X^2 + 1
        public const ushort POLY_16 = 0xA001;

        //CCITT-CRC-16  X^16 + X^12 + X^5 + 1
        public const ushort POLY_CCITT = 0x1021;

        //CRC-16(DNP)  X^16 + X^13 + X^12 + X^11 + X^10 + X^8 + X^6 + X^5 + X^2 + 1
        public const ushort POLY_DNP = 0xA6BC;

        //逆序16进制
        public const ushort POLY_KERMIT = 0x8408;

        public const ushort POLY_SICK = 0x8005;

        public const byte START_8 = 0x00;
        public const ushort START_16 = 0;
        public const ushort START_MODBUS = 0xffff;
        public const ushort START_XMODEM = 0x0;
        public const ushort START_CCITT_1D0F = 0x1d0f;
        public const ushort START_CCITT_FFFF = 0xffff;
        public const ushort START_KERMIT = 0x0;
        public const ushort START_SICK = 0x0;
        public const ushort START_DNP = 0;

        //以下是为了生成查找表
        private static ushort[] CcittTable;
        /// <summary>
        /// Each entry is the CRC of the single byte i shifted in from a zero register; for i = 1
        /// the set bit reaches the top only on the eighth step, which gives 0x1021.
        /// </summary>
        static CcittCrc()
        {
            CcittTable = new ushort[256];
            for (int i = 0; i < 256; i++)
            {
                ushort c16 = 0;
                ushort c24 = (ushort)(i << 8);

                for (int j = 0; j < 8; j++)
                {
                    if (((c16 ^ c24) & 0x8000) != 0)
                    {
                        c16 = (ushort)((c16 << 1) ^ POLY_CCITT);
                    }
                    else
                    {
                        c16 <<= 1;
                    }
                    c24 <<= 1;
                }
                CcittTable[i] = c16;
            }
        }

        /// <summary>
        /// Unlike the offset overload, len is not clamped, so it must not exceed data.Length.
        /// </summary>
        public static ushort CalcCrc(byte[] data, int len, ushort uStart = 0xffff)
        {
            ushort uStartVal = uStart;
            for (int i = 0; i < len; i++)
            {
                // The high byte of the register XOR the next data byte picks the table entry, and
                // the ushort cast drops the byte shifted out; passing a result back as uStart
                // continues the CRC over a following chunk.
                byte da = (byte)((uStartVal >> 8) ^ data[i]);
                uStartVal = (ushort)((uStartVal << 8) ^ CcittTable[da]);
            }
            return uStartVal;
        }

        public static ushort CalcCrc(byte[] data, int offset, int len, ushort uStart)
        {
            int end = offset + len;
            // The end is clamped to the array, so an overlong len is cut short, and a zero or
            // negative len returns uStart unchanged.
            if (end > data.Length) { end = data.Length; }

            ushort uStartVal = uStart;
            for (int i = offset; i < end; i++)
            {
                byte da = (byte)((uStartVal >> 8) ^ data[i]);
                uStartVal = (ushort)((uStartVal << 8) ^ CcittTable[da]);
            }
            return uStartVal;
        }
    }
}
