// Stand-in for the RalneNex.ashx service that RalneNex.BrameTia talks to: a small HTTP server on a
// loopback address that keeps shops, their hashes and their data in memory for as long as it runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;

namespace RalneNexServer
{
  public class Server
  {
    private readonly HttpListener _listener = new HttpListener();
    private readonly Dictionary<string, int> _shopIds = new Dictionary<string, int>();
    private readonly Dictionary<int, string> _hashes = new Dictionary<int, string>();
    private readonly Dictionary<int, byte[]> _data = new Dictionary<int, byte[]>();

    // RalneNexServer.exe http://127.0.0.1:8090/
    static void Main(string[] args)
    {
      new Server(args[0]).Start();
      Console.WriteLine("RalneNex.ashx stand-in listening on {0}RalneNex.ashx", args[0]);
      Thread.Sleep(Timeout.Infinite);
    }

    public Server(string prefix)
    {
      _listener.Prefixes.Add(prefix);
    }

    public void Start()
    {
      _listener.Start();
      new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Stop()
    {
      _listener.Close();
    }

    private void Serve()
    {
      while (_listener.IsListening)
      {
        HttpListenerContext context;
        try
        {
          context = _listener.GetContext();
        }
        catch (Exception)
        {
          return;
        }
        HttpListenerResponse response = context.Response;
        try
        {
          byte[] body = Answer(context.Request);
          response.ContentLength64 = body.Length;
          response.OutputStream.Write(body, 0, body.Length);
        }
        catch (ServiceError e)
        {
          byte[] message = Encoding.UTF8.GetBytes(e.Message);
          response.StatusCode = e.Status;
          response.ContentLength64 = message.Length;
          response.OutputStream.Write(message, 0, message.Length);
        }
        response.Close();
      }
    }

    private byte[] Answer(HttpListenerRequest request)
    {
      if (!request.Url.AbsolutePath.EndsWith("/RalneNex.ashx"))
        throw new ServiceError(404, "Not found");
      lock (_shopIds)
      {
        switch (request.QueryString["comm"])
        {
          case "SetHash":
            return Encoding.ASCII.GetBytes(SetHash(request).ToString());
          case "SendData":
            int shopId = CheckShop(request);
            using (DeflateStream inflate = new DeflateStream(request.InputStream, CompressionMode.Decompress))
            using (MemoryStream data = new MemoryStream())
            {
              inflate.CopyTo(data);
              _data[shopId] = data.ToArray();
            }
            return new byte[0];
          case "ReceiveData":
            byte[] kept;
            _data.TryGetValue(CheckShop(request), out kept);
            using (MemoryStream packed = new MemoryStream())
            {
              using (DeflateStream deflate = new DeflateStream(packed, CompressionMode.Compress))
                deflate.Write(kept ?? new byte[0], 0, kept == null ? 0 : kept.Length);
              return packed.ToArray();
            }
          default:
            throw new ServiceError(293, "Unknown command: " + request.QueryString["comm"]);
        }
      }
    }

    private int SetHash(HttpListenerRequest request)
    {
      string acronym = request.QueryString["acronym"];
      if (String.IsNullOrEmpty(acronym) || String.IsNullOrEmpty(request.QueryString["pin"]))
        throw new ServiceError(294, "Acronym and pin are required");
      string key = acronym + "\n" + request.QueryString["name"];
      int shopId;
      if (!_shopIds.TryGetValue(key, out shopId))
      {
        shopId = _shopIds.Count + 1;
        _shopIds[key] = shopId;
      }
      _hashes[shopId] = request.QueryString["hash"];
      return shopId;
    }

    private int CheckShop(HttpListenerRequest request)
    {
      int shopId;
      string hash;
      if (!Int32.TryParse(request.QueryString["shopId"], out shopId) || !_hashes.TryGetValue(shopId, out hash))
        throw new ServiceError(291, "Unknown shop: " + request.QueryString["shopId"]);
      if (hash != request.QueryString["hash"])
        throw new ServiceError(292, "Wrong hash for shop " + shopId);
      return shopId;
    }

    private class ServiceError : Exception
    {
      public readonly int Status;

      public ServiceError(int status, string message)
        : base(message)
      {
        Status = status;
      }
    }
  }
}
