/*
 * Wraps zlib's native compress and uncompress, choosing a 32-bit or 64-bit library at runtime from
 * the process pointer size. Initialize must run first: it fills two static delegates with the
 * matching imports, and Compress and Uncompress call only through them, so calling either earlier
 * throws a NullReferenceException. Both methods pass destLength in as the destination capacity and
 * get back the number of bytes written.
 */
using System;
using System.Runtime.InteropServices;
using Nebula;

namespace Nebula
{
    public static class Zlib
    {
        /// <summary>
        /// These match zlib's return codes: zero is success, positives are status, and negatives
        /// are failures.
        /// </summary>
        public enum ZLibError
        {
            Z_OK = 0,
            Z_STREAM_END = 1,
            Z_NEED_DICT = 2,
            Z_ERRNO = -1,
            Z_STREAM_ERROR = -2,
            Z_DATA_ERROR = -3,
            Z_MEM_ERROR = -4,
            Z_BUF_ERROR = -5,
            Z_VERSION_ERROR = -6
        }

        static class ZLib32
        {
            [DllImport("zlib1_32", EntryPoint = "compress")]
            public static extern ZLibError compress(byte[] dest, ref Int32 destLength, byte[] source, Int32 sourceLength);

            [DllImport("zlib1_32", EntryPoint = "uncompress")]
            unsafe public static extern ZLibError uncompress(byte* dest, Int32* destLen, byte[] source, Int32 sourceLen);
        }

        static class ZLib64
        {
            [DllImport("zlib1_64", EntryPoint = "compress")]
            public static extern ZLibError compress(byte[] dest, ref Int32 destLength, byte[] source, Int32 sourceLength);

            [DllImport("zlib1_64", EntryPoint = "uncompress")]
            unsafe public static extern ZLibError uncompress(byte* dest, Int32* destLen, byte[] source, Int32 sourceLen);
        }

        delegate ZLibError CompressDelegate(byte[] dest, ref Int32 destLength, byte[] source, Int32 sourceLength);

        private static CompressDelegate DCompress;

        unsafe delegate ZLibError UnCompressDelegate(byte* dest, Int32* destLen, byte[] source, Int32 sourceLen);

        private unsafe static UnCompressDelegate DUnCompress;


        public static unsafe void Initialize()
        {
            // IntPtr.Size is 8 only in a 64-bit process, which must load zlib1_64; a 32-bit
            // process loads zlib1_32.
            if (PointerSizeCheck.is64bitIis())
            {
                DCompress = ZLib64.compress;
                DUnCompress = ZLib64.uncompress;
            }
            else
            {
                DCompress = ZLib32.compress;
                DUnCompress = ZLib32.uncompress;
            }
        }

        public static unsafe ZLibError Uncompress(Byte[] dest, ref Int32 destLength, Byte[] source, Int32 sourceLength)
        {
            // Pins dest so the garbage collector cannot move it while native code writes through
            // the raw pointer.
            fixed (byte* a = dest)
            {
                // Pinning destLength lets zlib overwrite the caller's capacity with the written
                // length, visible through the ref argument.
                fixed (Int32* b = &destLength)
                {
                    ZLibError val = DUnCompress(a, b, source, sourceLength);
                    return val;
                }
            }
        }

        public static ZLibError Compress(Byte[] dest, ref Int32 destLength, Byte[] source, Int32 sourceLength)
        {
            return DCompress(dest, ref destLength, source, sourceLength);
        }
    }

    public static class PointerSizeCheck
    {
        public static bool is64bitIis()
        {
            if (!(IntPtr.Size == 8))
            {
                return false;
            }
            return true;
        }
    }

}
