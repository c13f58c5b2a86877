/*
 * Creates a BrameTia client for the address in the first argument, calls SetHash, sends the second
 * argument as UTF-8, then prints the shop id and the UTF-8 reply.
 */
using System;
using System.IO;
using System.Text;

namespace RalneNex.Example
{
  class Program
  {
    // RalneNex.Example.exe http://127.0.0.1:8090/ "text to send"
    static void Main(string[] args)
    {
      BrameTia client = new BrameTia(args[0], 0, null);
      int shopId = client.SetHash("SHOP", "1234", "Example shop", "example-hash");
      client.SendData(new MemoryStream(Encoding.UTF8.GetBytes(args[1])));
      Console.WriteLine("shop id: {0}", shopId);
      Console.WriteLine("received: {0}", Encoding.UTF8.GetString(client.ReceiveData()));
    }
  }
}
