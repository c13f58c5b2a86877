using System;
using Nebula;


namespace Nebula.CDNSYS
{
    public static class Cdnsys
    {
        public static byte[] uncompress(byte[] data, Int32 size)
        {
            // The caller must know the exact uncompressed size; a smaller size makes zlib report
            // Z_BUF_ERROR and an empty array is returned.
            byte[] finalbyte = new byte[size];
            int fbs = size;
            Zlib.ZLibError result = Zlib.Uncompress(finalbyte, ref fbs, data, data.Length);

            if (result == Zlib.ZLibError.Z_OK) return finalbyte;
            else return new byte[0];
        }

        public static byte[] compress(byte[] data)
        {
            // Leaves 0.1% and 1024 bytes of slack above the input, more than zlib needs, so data
            // that does not shrink still fits.
            byte[] compressbyte = new byte[data.Length + data.Length / 1000 + 1024];
            Int32 fbs = compressbyte.Length;
            Zlib.ZLibError result = Zlib.Compress(compressbyte, ref fbs, data, data.Length);
            // Trims the buffer to the written length, for example 11,034 down to 3,100.
            Array.Resize(ref compressbyte, fbs);
            if (result == Zlib.ZLibError.Z_OK) return compressbyte;
            else return new byte[0];
        }
    }
}
