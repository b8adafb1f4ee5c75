/// <summary>
/// Computes a 16-bit CRC with polynomial 0x1021, one bit at a time. Update shifts one byte in, most
/// significant bit first, and a marker bit counts the eight rounds. Compute runs Update from zero
/// over a byte range.
/// </summary>
public static class CRC16
{
    public static ushort Update(ushort crcIn, byte byteIn)
    {
        uint crc = crcIn;
        uint @in = byteIn | 0x100u;
        do
        {
            crc <<= 1;
            @in <<= 1;
            if ((@in & 0x100) != 0)
                ++crc;
            if ((crc & 0x10000) != 0)
                crc ^= 0x1021u;
        }
        while ((@in & 0x10000) == 0);
        return (ushort)(crc & 0xffffu);
    }
    public static ushort Compute(byte[] data, int offset, int length)
    {
        ushort wCRC = 0;
        for (int i = 0; i < length; i++)
        {
            wCRC = Update(wCRC, data[offset + i]);
        }

        // Update shifts data in at the low end of the register, so two zero bytes are needed to
        // push the message through all 16 bits.
        wCRC = Update(wCRC, 0);
        wCRC = Update(wCRC, 0);
        return wCRC;
    }
}
