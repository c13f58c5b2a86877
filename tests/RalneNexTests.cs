/*
 * Starts a RalneNexServer on a loopback port for each test and talks to it through BrameTia
 * clients. A client built with service id 0 and no hash registers a shop with SetHash, which
 * answers a new id counting from 1 on each server. Clients later built with that id and hash send
 * and receive data for that shop only, and a wrong hash ends in a RalneNexException.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RalneNex;
using Xunit;

namespace Tests
{
    public class RalneNexTests : IDisposable
    {
        private readonly string _address;
        private readonly RalneNexServer.Server _server;

        public RalneNexTests()
        {
            // Port 0 makes the system pick a free port, which is read and then released so the
            // HTTP server can take it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _server = new RalneNexServer.Server(_address);
            _server.Start();
        }

        public void Dispose()
        {
            _server.Stop();
        }

        [Fact]
        public void SetHashAnswersTheServiceIdAndLaterCallsUseIt()
        {
            Assert.Equal(1, new BrameTia(_address, 0, null).SetHash("AAA", "1", "first", "h1"));
            BrameTia client = new BrameTia(_address, 0, null);
            Assert.Equal(2, client.SetHash("BBB", "2", "second", "h2"));
            client.SendData(new MemoryStream(Encoding.ASCII.GetBytes("second shop")));
            Assert.Equal("second shop", Encoding.ASCII.GetString(new BrameTia(_address, 2, "h2").ReceiveData()));
            Assert.Empty(new BrameTia(_address, 1, "h1").ReceiveData());
        }

        [Fact]
        public void SendDataThenReceiveDataGivesTheSameBytesBack()
        {
            // Longer than two buffers, so the transfer crosses buffer boundaries; the byte pattern
            // keeps the data varied.
            byte[] data = Enumerable.Range(0, CompressionHelper.BuffLen * 2 + 1000).Select(i => (byte)(i * 7 % 251)).ToArray();
            BrameTia client = new BrameTia(_address, 0, null);
            client.SetHash("SHOP", "1234", "shop", "hash");
            client.SendData(new MemoryStream(data));
            Assert.Equal(data, client.ReceiveData());
            // Despite the id 5 and the text passed here, the test expects the bytes to come back
            // on this client's own service.
            client.SendData(5, "ignored", new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, client.ReceiveData());
        }

        [Fact]
        public void WrongHashEndsInRalneNexExceptionWithTheServiceMessage()
        {
            new BrameTia(_address, 0, null).SetHash("SHOP", "1234", "shop", "hash");
            // Service 1 exists, but the wrong hash makes the server refuse, and the client throws
            // with the server's message.
            BrameTia.RalneNexException e = Assert.Throws<BrameTia.RalneNexException>(() => new BrameTia(_address, 1, "other").ReceiveData());
            Assert.Equal("Wrong hash for shop 1", e.Message);
        }
    }
}
