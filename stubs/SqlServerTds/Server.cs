// Stand-in for SQL Server's network endpoint, the TDS protocol over TCP that System.Data.SqlClient
// speaks: it listens on 127.0.0.1 only, answers the pre-login without encryption, accepts any SQL
// login and answers every SQL batch as done. It runs no T-SQL: each batch's text is written to the
// console and kept in Batches.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerTds
{
  public class Server
  {
    private readonly TcpListener _listener;

    public readonly List<string> Batches = new List<string>();

    // SqlServerTds.exe 1433
    static void Main(string[] args)
    {
      Server server = new Server(Int32.Parse(args[0]));
      server.Start();
      Console.WriteLine("SQL Server TDS stand-in listening on 127.0.0.1,{0}", server.Port);
      Thread.Sleep(Timeout.Infinite);
    }

    public Server(int port)
    {
      _listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port
    {
      get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
    }

    public void Start()
    {
      _listener.Start();
      new Thread(Accept) { IsBackground = true }.Start();
    }

    public void Stop()
    {
      _listener.Stop();
    }

    private void Accept()
    {
      while (true)
      {
        TcpClient client;
        try
        {
          client = _listener.AcceptTcpClient();
        }
        catch (Exception)
        {
          return;
        }
        new Thread(() => Serve(client)) { IsBackground = true }.Start();
      }
    }

    private void Serve(TcpClient client)
    {
      using (client)
      using (NetworkStream stream = client.GetStream())
      {
        byte type;
        byte[] message;
        while ((message = Receive(stream, out type)) != null)
        {
          if (type == 0x12)
            Reply(stream, PreLogin());
          else if (type == 0x10)
            Reply(stream, Login(message));
          else
          {
            if (type == 0x01)
            {
              // ALL_HEADERS comes first; its total length is its own first 4 bytes.
              int headers = BitConverter.ToInt32(message, 0);
              string batch = Encoding.Unicode.GetString(message, headers, message.Length - headers);
              Console.WriteLine(batch);
              lock (Batches)
                Batches.Add(batch);
            }
            Reply(stream, Done());
          }
        }
      }
    }

    /// <summary>
    /// Reads one message, joining its packets until the one whose status marks the end. Answers
    /// null when the client has closed the connection.
    /// </summary>
    private static byte[] Receive(Stream stream, out byte type)
    {
      MemoryStream message = new MemoryStream();
      byte[] header = new byte[8];
      type = 0;
      do
      {
        if (!ReadFully(stream, header, 8))
          return null;
        type = header[0];
        byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
        if (!ReadFully(stream, data, data.Length))
          return null;
        message.Write(data, 0, data.Length);
      }
      while ((header[1] & 0x01) == 0);
      return message.ToArray();
    }

    private static bool ReadFully(Stream stream, byte[] buffer, int count)
    {
      for (int read = 0, got; read < count; read += got)
        if ((got = stream.Read(buffer, read, count - read)) == 0)
          return false;
      return true;
    }

    /// <summary>
    /// Sends a reply, type 0x04, as one packet marked as the last.
    /// </summary>
    private static void Reply(Stream stream, byte[] data)
    {
      int length = data.Length + 8;
      stream.Write(new byte[] { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, 0, 8);
      stream.Write(data, 0, data.Length);
    }

    // Options VERSION (6 bytes at offset 11) and ENCRYPTION (1 byte at offset 17: not supported).
    private static byte[] PreLogin()
    {
      return new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 };
    }

    /// <summary>
    /// LOGINACK, ENVCHANGE to the database the login names (master when it names none), then DONE.
    /// </summary>
    private static byte[] Login(byte[] login)
    {
      // The database's offset and length in characters stand at bytes 68 and 70 of LOGIN7.
      int length = BitConverter.ToUInt16(login, 70);
      string database = length == 0 ? "master" : Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), length * 2);
      MemoryStream tokens = new MemoryStream();
      BinaryWriter writer = new BinaryWriter(tokens);
      byte[] program = Encoding.Unicode.GetBytes("SqlServerTds");
      writer.Write((byte)0xAD);
      writer.Write((ushort)(1 + 4 + 1 + program.Length + 4));
      writer.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(program.Length / 2) });
      writer.Write(program);
      writer.Write(new byte[] { 16, 0, 0, 0 });
      byte[] name = Encoding.Unicode.GetBytes(database);
      writer.Write((byte)0xE3);
      writer.Write((ushort)(1 + 2 * (1 + name.Length)));
      writer.Write((byte)1);
      for (int i = 0; i < 2; i++)
      {
        writer.Write((byte)database.Length);
        writer.Write(name);
      }
      writer.Write(Done());
      return tokens.ToArray();
    }

    // DONE: status, current command, 8-byte row count, all zero.
    private static byte[] Done()
    {
      byte[] done = new byte[13];
      done[0] = 0xFD;
      return done;
    }
  }
}
