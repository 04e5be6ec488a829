using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Config is static in ControllerDaemon, so the daemons of the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace item.ControllerDaemon.Tests
{
	/// <summary>
	/// A daemon started in-process through ControllerDaemon.Run on a free port, and a TCP connection to it.
	/// </summary>
	public sealed class Session : IDisposable
	{
		private readonly ControllerDaemon Daemon;
		private readonly Thread Runner;
		private readonly int Port;
		private readonly IPAddress Local = IPAddress.Loopback;
		private TcpClient Client;
		private string Pending = "";
		public NetworkStream Stream;

		public Session()
		{
			Port = FreePort();
			Daemon = new ControllerDaemon();
			Runner = new Thread(() => Daemon.Run(new[] { "port=" + Port, "log=1" }));
			Runner.Start();
			Connect();
		}

		/// <summary>
		/// Another client of the daemon of Other, connecting from LocalAddress, an address of this machine.
		/// </summary>
		public Session(Session Other, string LocalAddress)
		{
			Port = Other.Port;
			Local = IPAddress.Parse(LocalAddress);
			Connect();
		}

		public static int FreePort()
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		/// <summary>
		/// Opens a new connection, waiting for the daemon to listen.
		/// </summary>
		public void Connect()
		{
			Client?.Close();
			Client = null;
			for (int i = 0; Client?.Connected != true; i++)
			{
				try
				{
					Client = new TcpClient(new IPEndPoint(Local, 0));
					Client.Connect(IPAddress.Loopback, Port);
				}
				catch (SocketException) when (i < 50)
				{
					Thread.Sleep(100);
				}
			}
			Stream = Client.GetStream();
			Pending = "";
		}

		public void Send(string Line)
		{
			Stream.Write(Encoding.ASCII.GetBytes(Line + "\r\n"));
		}

		/// <summary>
		/// Returns the next received line that starts with Start, or null when none came within Milliseconds.
		/// </summary>
		public string Expect(string Start, int Milliseconds = 3000)
		{
			DateTime end = DateTime.UtcNow.AddMilliseconds(Milliseconds);
			byte[] buffer = new byte[65536];
			while (true)
			{
				int index;
				while ((index = Pending.IndexOf("\r\n")) >= 0)
				{
					string line = Pending.Substring(0, index);
					Pending = Pending.Substring(index + 2);
					if (line.StartsWith(Start))
						return line;
				}
				int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
				if (left <= 0)
					return null;
				Client.ReceiveTimeout = left;
				try
				{
					Pending += Encoding.ASCII.GetString(buffer, 0, Stream.Read(buffer));
				}
				catch (IOException)
				{
					return null;
				}
			}
		}

		public string Ask(string Line, string Start)
		{
			Send(Line);
			return Expect(Start);
		}

		/// <summary>
		/// Reads POSACTUAL of the axis until it shows Expected or five seconds have passed; returns the last value.
		/// </summary>
		public string Position(uint Serial, string Expected)
		{
			string value = null;
			for (int i = 0; i < 50 && value != Expected; i++)
			{
				Thread.Sleep(100);
				value = Ask("GET " + Serial + " POSACTUAL", "!!V:" + Serial + ":POSACTUAL:")?.Split(':')[3];
			}
			return value;
		}

		/// <summary>
		/// Connects the simulated X-AXIS 2846 and, where asked, the Y-AXIS 2847, enabled and referenced.
		/// </summary>
		public void Ready(bool SecondAxis = false)
		{
			Assert.Equal("!!CONNECT:2846:200 OK", Ask("CONNECT AUTO", "!!CONNECT"));
			if (SecondAxis)
				Assert.Equal("!!CONNECT:2847:200 OK", Ask("CONNECT UDP 127.0.0.1 8802", "!!CONNECT"));
			Assert.Equal("!!ENABLE:2846:200 OK", Ask("ENABLE ALL", "!!ENABLE:2846"));
			Assert.Equal("!!REF:2846:200 OK", Ask("REF ALL", "!!REF:2846"));
		}

		public void Dispose()
		{
			Client.Close();
			Daemon?.Stop();
			Runner?.Join();
		}
	}
}
