/*
 * Wraps a source stream to deflate it into an output stream, or to inflate it into a caller's
 * buffer in fixed-size chunks. Every DeflateStream uses the shared _level and a BuffLen buffer,
 * and leaves the underlying stream open for the caller.
 */
using System.Collections.Generic;
using System.IO;
using Ionic.Zlib;

namespace RalneNex
{
  public class CompressionHelper
  {
    public const int BuffLen = 16 * 1024;
    
    private Stream _inputStream;

    public CompressionHelper(Stream inputStream)
    {
      _inputStream = inputStream;
    }

    public CompressionHelper(byte[] data)
    {
      _inputStream = new MemoryStream(data);
    }

    public void CompressAndStream(Stream outputStream)
    {
      using (DeflateStream deflateStream = new DeflateStream(outputStream,
                            Ionic.Zlib.CompressionMode.Compress, _level, true))
      {
        deflateStream.BufferSize = BuffLen;
        int readLen = 0;
        byte[] buff = new byte[BuffLen];
        // Reads the source from its current position to its end.
        while ((readLen = _inputStream.Read(buff, 0, BuffLen)) != 0)
        {
          deflateStream.Write(buff, 0, readLen);
        }
        deflateStream.Flush();
        outputStream.Flush();
        // Closing the deflate stream writes the final compressed block; the true leaveOpen
        // argument keeps outputStream usable.
        deflateStream.Close();
      }
    }

    public IEnumerable<int> Decompress(byte[] buff, int offset, int count)
    {
      using (DeflateStream deflateStream = new DeflateStream(_inputStream, Ionic.Zlib.CompressionMode.Decompress, _level, true))
      {
        deflateStream.BufferSize = BuffLen;
        int readLen = 0;
        int job = 0;
        while ((readLen = deflateStream.Read(buff, offset + job, count - job)) != 0)
        {
          job += readLen;
          // Yields only when the span is full. For example, 40000 bytes with count 16384 give
          // 16384, 16384, then a final 7232.
          if (job == count)
          {
            yield return job;
            job = 0;
          }
        }
        // The final yield may be 0 when the data fills the buffer exactly.
        yield return job;
      }
    }

    public static Stream CreateCompressionStream(Stream outputStream)
    {
      // The caller must close the returned stream to finish the compressed data.
      DeflateStream stream = new DeflateStream(outputStream, Ionic.Zlib.CompressionMode.Compress, _level, true);
      stream.BufferSize = BuffLen;
      return stream;
    }

    private static CompressionLevel _level = CompressionLevel.BestSpeed;
  }
}
