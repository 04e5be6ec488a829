/*
 * Tests the TCP transport classes directly, without a daemon: a TCP_Server at MaxConnections must
 * close any further connection, and a TCP_Client connected twice must stay connected.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace item.ControllerDaemon.Tests
{
	public class TransportTests
	{
		[Fact]
		public void FullServerClosesTheConnectionItDenies()
		{
			TCP_Server server = new TCP_Server(true, Session.FreePort()) { MaxConnections = 1 };
			server.StartServer();
			try
			{
				using TcpClient first = new TcpClient("127.0.0.1", server.Port);
				// Waits up to five seconds for the first connection to be counted, so the second
				// one arrives over the limit.
				for (int i = 0; i < 50 && server.CurrentConnections == 0; i++)
					Thread.Sleep(100);
				using TcpClient second = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
				second.Connect(IPAddress.Loopback, server.Port);
				second.ReceiveTimeout = 3000;
				// A read of 0 bytes means the server closed the stream. The 3000 ms timeout stops
				// a missing close from hanging the test.
				Assert.Equal(0, second.GetStream().Read(new byte[1]));
			}
			finally
			{
				server.StopServer();
			}
		}

		[Fact]
		public void ClientConnectedAgainKeepsTheNewConnection()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			TCP_Client client = new TCP_Client(0);
			client.Connect("127.0.0.1", port);
			using Socket first = listener.AcceptSocket();
			client.Connect("127.0.0.1", port);
			using Socket second = listener.AcceptSocket();
			Thread.Sleep(300);
			Assert.True(client.IsConnected);
			client.Disconnect();
			listener.Stop();
		}
	}
}
