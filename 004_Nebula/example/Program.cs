/*
 * Joins the arguments into UTF-8 bytes, compresses them with Cdnsys after calling Zlib.Initialize,
 * decompresses them with the original length, then prints both sizes and the restored text.
 */
using System;
using System.Text;
using Nebula;
using Nebula.CDNSYS;

namespace Nebula.Example
{
    class Program
    {
        static void Main(string[] args)
        {
            byte[] data = Encoding.UTF8.GetBytes(String.Join(" ", args));
            Zlib.Initialize();
            byte[] packed = Cdnsys.compress(data);
            byte[] unpacked = Cdnsys.uncompress(packed, data.Length);
            Console.WriteLine("original: {0} bytes, compressed: {1} bytes", data.Length, packed.Length);
            Console.WriteLine(Encoding.UTF8.GetString(unpacked));
        }
    }
}
