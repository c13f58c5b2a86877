/*
 * Client for one HTTP handler, RalneNex.ashx, which sits relative to a base URL. Each call puts a
 * command name and its arguments in the query string, and CheckForErrors checks each response.
 * SetHash sends registration data, reads back a shop id, and stores that id and the hash.
 * ReceiveData and SendData then send the stored pair, so either the constructor or SetHash must
 * supply them first. Payloads travel deflate-compressed through CompressionHelper: uploads go in a
 * POST body, and downloads are inflated into a byte array.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Web;

namespace RalneNex
{
  public class BrameTia
  {
    /// <summary>
    /// The address is resolved once in the constructor and reused by every request.
    /// </summary>
    private Uri _url;
    /// <summary>
    /// These two values identify the caller on receive and send requests, and SetHash replaces them
    /// after it succeeds.
    /// </summary>
    private string _hash;
    private int _shopId;

    public BrameTia(string url, int shopId, string hash)
    {
      // Relative resolution keeps a base path ending in a slash but drops its last segment
      // otherwise, so "/app/" gives "/app/RalneNex.ashx" while "/app" gives "/RalneNex.ashx".
      _url = new Uri(new Uri(url), "RalneNex.ashx");
      _hash = hash;
      _shopId = shopId;
    }

    public int SetHash(string acronym, string pin, string shopName, string hash)
    {
      int resultShopId = -1;
      // An empty parse gives a collection whose ToString URL-encodes each added pair, so values
      // with spaces or '&' stay intact in the query.
      System.Collections.Specialized.NameValueCollection queryArgs = HttpUtility.ParseQueryString(string.Empty);
      queryArgs.Add(RalneNexConsts.QueryCommand, RalneNexConsts.QueryCommandSetHash);
      queryArgs.Add(RalneNexConsts.QueryPin, pin);
      queryArgs.Add(RalneNexConsts.QueryHash, hash);
      queryArgs.Add(RalneNexConsts.QueryShopName, shopName);
      queryArgs.Add(RalneNexConsts.QueryAcronym, acronym);
      HttpWebRequest request;
      request = (HttpWebRequest)HttpWebRequest.Create(_url.ToString() + "?" + queryArgs.ToString());
      request.Timeout = RalneNexConsts.TimeoutMsec;
      request.ReadWriteTimeout = RalneNexConsts.TimeoutMsec;
      // A GET request with no body; only the query string carries the arguments.
      request.ContentLength = 0;
      request.AllowWriteStreamBuffering = false;
      using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
      {
        CheckForErrors(response);
        using (Stream responseStream = response.GetResponseStream())
        {
          // Reads to the end, as the body may come chunked with no Content-Length, or in several
          // reads.
          MemoryStream responseData = new MemoryStream();
          responseStream.CopyTo(responseData);
          // The whole body must be ASCII digits of an int, otherwise int.Parse throws.
          resultShopId = int.Parse(Encoding.ASCII.GetString(responseData.ToArray()));
        }
        response.Close();
      }
      // These assignments come after the parse, so a failed call leaves the earlier hash and shop
      // id in place.
      _hash = hash;
      _shopId = resultShopId;
      return resultShopId;
    }

    public byte[] ReceiveData()
    {
      System.Collections.Specialized.NameValueCollection queryArgs = HttpUtility.ParseQueryString(string.Empty);
      queryArgs.Add(RalneNexConsts.QueryCommand, RalneNexConsts.QueryCommandReceiveData);
      queryArgs.Add(RalneNexConsts.QueryShopId, _shopId.ToString());
      queryArgs.Add(RalneNexConsts.QueryHash, _hash);
      HttpWebRequest request;
      request = (HttpWebRequest)HttpWebRequest.Create(_url.ToString() + "?" + queryArgs.ToString());
      request.Timeout = RalneNexConsts.TimeoutMsec;
      request.ReadWriteTimeout = RalneNexConsts.TimeoutMsec;
      request.ContentLength = 0;
      request.AllowWriteStreamBuffering = false;
      byte[] result;
      using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
      {
        CheckForErrors(response);
        MemoryStream resultStream = new MemoryStream();
        byte[] buff = new byte[CompressionHelper.BuffLen];
        using (Stream responseStream = response.GetResponseStream())
        {
          CompressionHelper decompressionHelper = new CompressionHelper(responseStream);
          // Each yielded length refers to what buff holds at that moment, so it must be written
          // out before the next iteration refills the same buffer.
          foreach (int readLen in decompressionHelper.Decompress(buff, 0, buff.Length))
          {
            resultStream.Write(buff, 0, readLen);
          }
          responseStream.Close();
        }
        response.Close();
        result = resultStream.ToArray();
      }
      return result;
    }

    public void SendData(int shopId, string hash, byte[] data)
    {
      // Sends the bytes using the stored shop id and hash, not the arguments.
      using(MemoryStream outputStream = new MemoryStream(data))
      {
        SendData(outputStream);
        outputStream.Close();
      }
    }
    public void SendData(Stream data)
    {
      System.Collections.Specialized.NameValueCollection queryArgs = HttpUtility.ParseQueryString(string.Empty);
      queryArgs.Add(RalneNexConsts.QueryCommand, RalneNexConsts.QueryCommandSendData);
      queryArgs.Add(RalneNexConsts.QueryShopId, _shopId.ToString());
      queryArgs.Add(RalneNexConsts.QueryHash, _hash);
      HttpWebRequest request;
      request = (HttpWebRequest)HttpWebRequest.Create(_url.ToString() + "?" + queryArgs.ToString());
      request.Timeout = RalneNexConsts.TimeoutMsec;
      request.ReadWriteTimeout = RalneNexConsts.TimeoutMsec;
      request.Method = "POST";
      // The compressed size is not known in advance, so the body is buffered and its length is set
      // when the request is sent.
      request.AllowWriteStreamBuffering = true;
      using (Stream requestStream = request.GetRequestStream())
      {
        CompressionHelper compressionHelper = new CompressionHelper(data);
        compressionHelper.CompressAndStream(requestStream);
        requestStream.Flush();
        requestStream.Close();
      }
      // The request goes out only here, after the request stream is closed.
      using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
      {
        CheckForErrors(response);
        response.Close();
      }
    }

    private void CheckForErrors(HttpWebResponse response)
    {
      // GetResponse throws WebException for 4xx and 5xx codes, so only codes it returns reach this
      // check; 291 to 299 are treated as errors whose body carries a message.
      if ((int)response.StatusCode > 290 && (int)response.StatusCode < 300)
        using (Stream responseStream = response.GetResponseStream())
        {
          byte[] exceptionData = new byte[8192];
          // The message is the UTF-8 text from one read of up to 8192 bytes.
          int readLen = responseStream.Read(exceptionData, 0, exceptionData.Length);
          throw new RalneNexException(Encoding.UTF8.GetString(exceptionData, 0, readLen));
        }
    }

    public class RalneNexException : Exception 
    {
      internal RalneNexException(string message)
        : base(message)
      {
      }
    }
  }

  public static class RalneNexConsts
  {
    /// <summary>
    /// 90 * 60 = 5400 seconds, which is 5,400,000 ms for the request timeouts.
    /// </summary>
    public const int Timeout = 90 * 60; //[sec]
    public const int TimeoutMsec = Timeout * 1000;
    public const string QueryCommand = "comm";
    public const string QueryCommandSetHash = "SetHash";
    public const string QueryCommandSendData = "SendData";
    public const string QueryCommandReceiveData = "ReceiveData";
    public const string QueryAcronym = "acronym";
    public const string QueryPin = "pin";
    public const string QueryShopId = "shopId";
    public const string QueryShopName = "name";
    public const string QueryHash = "hash";
  }
}
