using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace item.ControllerDaemon.Tests
{
	public class CommandTests
	{
		/// <summary>
		/// The daemon sends this line with its answer to HELP, and again after the 400 for an
		/// unknown command, so the tests only check how it begins.
		/// </summary>
		private const string CommandList = "Commands: HELP LOGIN CONNECT";

		[Fact]
		public void HelpEmptyLineAndUnknownCommand()
		{
			// A config left with logins would make every later command in this test answer 403.
			File.Delete("config/ControllerDaemon.config");
			using Session s = new Session();
			Assert.Equal("200 OK", s.Ask("HELP", "200"));
			Assert.StartsWith(CommandList, s.Expect("Commands"));
			// An empty line is answered "200 OK", the same as a known command, not "400 BAD
			// REQUEST".
			Assert.Equal("200 OK", s.Ask("", "200"));
			Assert.Equal("400 BAD REQUEST", s.Ask("FOO", "400"));
			Assert.StartsWith(CommandList, s.Expect("Commands"));
		}

		[Fact]
		public void CommandsSplitOrJoinedInReadsAreEachAnswered()
		{
			using Session s = new Session();
			// VARS and LIST go in one write, so the daemon has to split a single read into two
			// commands.
			s.Send("VARS\r\nLIST");
			Assert.StartsWith("ERRORS STATUSWORD", s.Expect("ERRORS"));
			// The sleeps make "LI" arrive as a read of its own, with no line end, before the other
			// session's command.
			Thread.Sleep(200);
			s.Stream.Write(Encoding.ASCII.GetBytes("LI"));
			Thread.Sleep(200);
			using Session other = new Session(s, "127.0.0.2");
			Assert.Equal("400 BAD REQUEST", other.Ask("FOO", "4"));
			s.Send("ST");
			// The two "200 OK" lines awaited here answer the LIST that was joined to VARS and the
			// LIST that was split over two writes.
			Assert.Equal("200 OK", s.Expect("200"));
			Assert.Equal("200 OK", s.Expect("200"));
		}

		[Fact]
		public void UsageIsAnsweredForMissingArguments()
		{
			using Session s = new Session();
			Assert.Equal("Syntax: ENABLE ILMUSERIAL | ALL", s.Ask("ENABLE", "Syntax"));
			// MOVETO with a serial but no percentage still counts as missing arguments, so the
			// syntax line is answered.
			Assert.Equal("Syntax: MOVETO ILMUSERIAL PERCENTAGE [SPEED] [ACCEL] [A|R|I]", s.Ask("MOVETO 2846", "Syntax"));
			Assert.StartsWith("Syntax: CONNECT UDP|SERIAL|AUTO", s.Ask("CONNECT SERIAL", "Syntax"));
		}

		[Fact]
		public void LoginIsNeededWhereTheConfigNamesOne()
		{
			// Writing one login into the config makes the daemon refuse commands until that user
			// logs in.
			string path = "config/ControllerDaemon.config";
			ControllerDaemonConfig config = new ControllerDaemonConfig();
			config.Logins.Add(new Login() { User = "root", Pass = "secret" });
			config.SerializeToXML(path);
			try
			{
				using Session s = new Session();
				Assert.Equal("403 NO PERMISSION", s.Ask("LIST", "4"));
				// A wrong password gets the same 403 as sending no login at all.
				Assert.Equal("403 NO PERMISSION", s.Ask("LOGIN root wrong", "4"));
				Assert.Equal("200 OK", s.Ask("LOGIN root secret", "200"));
				Assert.Equal("200 OK", s.Ask("LIST", "200"));
				s.Ready();
				// Script mode is entered only after login; the lines that follow, up to ENDSCRIPT,
				// become the script for axis 2846.
				Assert.Equal("200 OK entered script mode", s.Ask("STARTSCRIPT 2846", "200"));
				using Session other = new Session(s, "127.0.0.2");
				// The other session never logged in, so its line is refused and does not join the
				// first session's script.
				Assert.Equal("403 NO PERMISSION", other.Ask("PRINT INJECTED", "4"));
				Assert.Equal("200 OK uploaded to ILMU: 2846", s.Ask("ENDSCRIPT", "200"));
				// The script read back holds only its STARTSCRIPT and ENDSCRIPT lines, which shows
				// that the PRINT line from the other session was not added.
				Assert.Equal("STARTSCRIPT", s.Expect("STARTSCRIPT"));
				Assert.Equal("ENDSCRIPT", s.Expect(""));
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void WebSocketHandshakeAndFramedCommand()
		{
			using Session s = new Session();
			// An HTTP upgrade request turns the session into a WebSocket connection.
			s.Send("GET / HTTP/1.1\r\nHost: localhost\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n");
			Assert.Equal("HTTP/1.1 101 Switching Protocols", s.Expect("HTTP"));
			// Under the WebSocket standard, the accept value is the base64 SHA-1 of the client key
			// joined with a fixed GUID, so it follows from the key sent above.
			Assert.Equal("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=", s.Expect("Sec-WebSocket-Accept"));
			Assert.Equal("", s.Expect(""));

			byte[] mask = { 1, 2, 3, 4 };
			// 0x81 marks a final text frame. 0x80 + 4 sets the mask bit with a payload length of
			// 4, and each byte of "LIST" is XORed with mask[i % 4], as client frames must be
			// masked.
			byte[] frame = new byte[] { 0x81, 0x80 + 4 }.Concat(mask).Concat(Encoding.ASCII.GetBytes("LIST").Select((b, i) => (byte)(b ^ mask[i % 4]))).ToArray();
			s.Stream.Write(frame);
			byte[] answer = new byte[10];
			// A stream read may return fewer bytes than asked for, so the loop reads until all 10
			// bytes are in.
			for (int read = 0; read < answer.Length;)
				read += s.Stream.Read(answer, read, answer.Length - read);
			// The reply is an unmasked text frame with length 8, which is exactly the bytes of
			// "200 OK\r\n".
			Assert.Equal(new byte[] { 0x81, 8 }.Concat(Encoding.ASCII.GetBytes("200 OK\r\n")), answer);
		}

		[Fact]
		public void VarsListsTheVariables()
		{
			using Session s = new Session();
			Assert.Equal("200 OK", s.Ask("VARS", "200"));
			// Register names are listed in upper case, so BetriebsArt is shown as BETRIEBSART.
			Assert.StartsWith("ERRORS STATUSWORD BETRIEBSART MOVEMENTSTATUS POSACTUAL", s.Expect("ERRORS"));
		}

		[Fact]
		public void ClientThatClosesCanConnectAgain()
		{
			using Session s = new Session();
			Assert.Equal("200 OK", s.Ask("LIST", "200"));
			// After the client closes and connects again, it gets normal answers, not an error
			// from its old connection.
			s.Connect();
			Assert.Equal("200 OK", s.Ask("LIST", "200"));
			s.Connect();
			Assert.Equal("200 OK", s.Ask("HELP", "200"));
		}

		[Fact]
		public void SearchListsTheAttachedAxes()
		{
			using Session s = new Session();
			// SEARCH without an address and port is a bad request, not an empty search.
			Assert.Equal("400 BAD REQUEST", s.Ask("SEARCH", "4"));
			s.Send("SEARCH 127.0.0.1 8802");
			// The Usb and Serial axes are listed along with the Ethernet axis found at the given
			// address and port.
			Assert.Equal("!!HW:Usb/0:2846:X-AXIS", s.Expect("!!HW:"));
			Assert.Equal("!!HW:Ethernet/127.0.0.1/8802:2847:Y-AXIS", s.Expect("!!HW:"));
			Assert.Equal("!!HW:Serial/COM1:2848:Z-AXIS", s.Expect("!!HW:"));
		}

		[Fact]
		public void ConnectAutoUdpSerialAndAnAddressWithNoAxis()
		{
			using Session s = new Session();
			Assert.Equal("!!CONNECT:2846:200 OK", s.Ask("CONNECT AUTO", "!!CONNECT"));
			Assert.Equal("!!CONNECT:2847:200 OK", s.Ask("CONNECT UDP 127.0.0.1 8802", "!!CONNECT"));
			Assert.Equal("!!CONNECT:2848:200 OK", s.Ask("CONNECT SERIAL COM1", "!!CONNECT"));
			// An address with no axis is answered on a "!!CONNECT" line with serial 0000 and the
			// URL that failed.
			Assert.Equal("!!CONNECT:0000:503 FAILED:Ethernet/127.0.0.1/8803", s.Ask("CONNECT UDP 127.0.0.1 8803", "!!CONNECT"));
			// CONNECT AUTO while 2846 is already connected answers a plain "200 OK" and no
			// "!!CONNECT" line.
			Assert.Equal("200 OK", s.Ask("CONNECT AUTO", "200"));
			Assert.Equal("200 OK", s.Ask("LIST", "200"));
			// LIST puts a space after each serial, so the three axes give "2846 2847 2848 " and no
			// axes give "".
			Assert.Equal("2846 2847 2848 ", s.Expect(""));
		}

		[Fact]
		public void DisconnectAndReconnectOneAndAll()
		{
			using Session s = new Session();
			s.Ready(true);
			Assert.Equal("!!DISCONNECTED:2846:200 OK", s.Ask("DISCONNECT 2846", "!!DISCONNECTED"));
			Assert.Equal("200 OK", s.Ask("LIST", "200"));
			// Only the axis named by DISCONNECT is dropped; 2847 stays connected.
			Assert.Equal("2847 ", s.Expect(""));
			Assert.Equal("!!CONNECT:2846:200 OK", s.Ask("RECONNECT 2846", "!!CONNECT"));
			// 2848 was never connected in this session, so there is nothing to reconnect and the
			// answer is 410.
			Assert.Equal("410 GONE", s.Ask("RECONNECT 2848", "4"));
			s.Send("DISCONNECT ALL");
			// The test fixes the order in which ALL reports the axes: 2847 first, then 2846, which
			// was reconnected later.
			Assert.Equal("!!DISCONNECTED:2847:200 OK", s.Expect("!!DISCONNECTED"));
			Assert.Equal("!!DISCONNECTED:2846:200 OK", s.Expect("!!DISCONNECTED"));
			Assert.Equal("200 OK", s.Ask("LIST", "200"));
			Assert.Equal("", s.Expect(""));
			s.Send("RECONNECT ALL");
			Assert.Equal("!!CONNECT:2846:200 OK", s.Expect("!!CONNECT"));
			Assert.Equal("!!CONNECT:2847:200 OK", s.Expect("!!CONNECT"));
		}

		[Fact]
		public void EnableDisableRefAndResetOneAndAll()
		{
			using Session s = new Session();
			Assert.Equal("!!CONNECT:2846:200 OK", s.Ask("CONNECT AUTO", "!!CONNECT"));
			// Referencing needs the axis to be enabled first.
			Assert.Equal("!!REF:2846:503 FAILED:NotEnabled", s.Ask("REF 2846", "!!REF"));
			Assert.Equal("!!ENABLE:2846:200 OK", s.Ask("ENABLE 2846", "!!ENABLE"));
			Assert.Equal("!!REF:2846:200 OK", s.Ask("REF 2846", "!!REF"));
			// The status word is answered by its flag names joined with commas, not as a number.
			Assert.Equal("!!V:2846:STATUSWORD:Enabled, Referenced", s.Ask("GET 2846 STATUSWORD", "!!V"));
			Assert.Equal("!!DISABLE:2846:200 OK", s.Ask("DISABLE 2846", "!!DISABLE"));
			Assert.Equal("!!V:2846:BETRIEBSART:Off", s.Ask("GET 2846 BETRIEBSART", "!!V"));
			Assert.Equal("!!RESET:2846:200 OK", s.Ask("RESET 2846", "!!RESET"));
			Assert.Equal("!!ENABLE:2846:200 OK", s.Ask("ENABLE ALL", "!!ENABLE"));
			Assert.Equal("!!REF:2846:200 OK", s.Ask("REF ALL", "!!REF"));
			Assert.Equal("!!RESET:2846:200 OK", s.Ask("RESET ALL", "!!RESET"));
			Assert.Equal("!!DISABLE:2846:200 OK", s.Ask("DISABLE ALL", "!!DISABLE"));
			// A serial that is not connected is answered with 410, the same as RECONNECT of an
			// unknown axis.
			Assert.Equal("410 GONE", s.Ask("ENABLE 9999", "4"));
		}

		[Fact]
		public void LimitsAreTheSoftwareEndsWithinTheStroke()
		{
			using Session s = new Session();
			s.Ready();
			// The software limits lie inside the stroke, at 1.0 and 499.0 for axis 2846.
			Assert.Equal("!!LIMITS:2846:1.0:499.0", s.Ask("LIMITS 2846", "!!LIMITS"));
		}

		[Fact]
		public void MoveBeforeReferencingFailsWithAnError()
		{
			using Session s = new Session();
			Assert.Equal("!!CONNECT:2846:200 OK", s.Ask("CONNECT AUTO", "!!CONNECT"));
			Assert.Equal("!!ENABLE:2846:200 OK", s.Ask("ENABLE 2846", "!!ENABLE"));
			Assert.Equal("!!NOERROR:2846", s.Ask("HASERROR 2846", "!!"));
			Assert.Equal("!!MOVETO:2846:503 FAILED:NotReferenced", s.Ask("MOVETO 2846 0.5", "!!MOVETO"));
			Assert.Equal("!!HASERROR:2846", s.Ask("HASERROR 2846", "!!HASERROR"));
			Assert.Equal("!!ERROR:2846:Axis not referenced", s.Ask("ERRORS 2846", "!!ERROR"));
			Assert.Equal("!!NOERROR:2846", s.Ask("RESET 2846", "!!NOERROR"));
			Assert.Equal("!!NOERROR:2846", s.Ask("ERRORS 2846", "!!NOERROR"));
		}

		[Fact]
		public void MoveToAndMoveToMMReachTheirPositionAndClamp()
		{
			using Session s = new Session();
			s.Ready();
			// A percentage of 0.5 gives 250, the middle of the 1.0 to 499.0 limits that LIMITS
			// reports.
			Assert.Equal("!!MOVETO:2846:200 OK", s.Ask("MOVETO 2846 0.5 1000", "!!MOVETO"));
			Assert.Equal("250", s.Position(2846, "250"));
			Assert.Equal("!!MOVETO:2846:200 OK", s.Ask("MOVETOMM 2846 100 1000", "!!MOVETO"));
			Assert.Equal("100", s.Position(2846, "100"));
			// A target beyond the limits is answered as a failure, but the axis still moves to the
			// limit it was clamped to, 499.
			Assert.Equal("!!MOVETO:2846:503 FAILED:Clamped to hardware limits", s.Ask("MOVETO 2846 2 1000", "!!MOVETO"));
			Assert.Equal("499", s.Position(2846, "499"));
			// -5 mm is below the lower limit, so the axis ends at 1.
			Assert.Equal("!!MOVETO:2846:503 FAILED:Clamped to hardware limits", s.Ask("MOVETOMM 2846 -5 1000", "!!MOVETO"));
			Assert.Equal("1", s.Position(2846, "1"));
		}

		[Fact]
		public void MovePortalMovesEveryAxis()
		{
			using Session s = new Session();
			s.Ready(true);
			// 2847 must be referenced before MOVEPORTAL can move it.
			Assert.Equal("!!REF:2847:200 OK", s.Ask("REF 2847", "!!REF:2847"));
			// The three values after MOVEPORTAL are shared by all the axes, and serial and
			// fraction pairs follow; each axis gets its own "!!MOVETO" answer.
			s.Send("MOVEPORTAL 1000 3000 R 2846 0.5 2847 0.5");
			Assert.Equal("!!MOVETO:2846:200 OK", s.Expect("!!MOVETO:2846"));
			Assert.Equal("!!MOVETO:2847:200 OK", s.Expect("!!MOVETO:2847"));
			Assert.Equal("250", s.Position(2846, "250"));
			// On 2847 the same fraction of 0.5 gives 150.
			Assert.Equal("150", s.Position(2847, "150"));
		}

		[Fact]
		public void WaypointsAreStoredReadAndMovedTo()
		{
			using Session s = new Session();
			s.Ready();
			Assert.Equal("!!SETWP:2846:200 OK", s.Ask("SETWP 2846 3 120 1000 3000 R 4 5", "!!SETWP"));
			// The waypoint reads back with one decimal place on its numbers, and with its mode and
			// both successors.
			Assert.Equal("!!GETWP:3:120.0:1000.0:3000.0:R:4:5", s.Ask("GETWP 2846 3", "!!GETWP"));
			Assert.Equal("!!MOVETOWP:2846:200 OK", s.Ask("MOVETOWP 2846 3", "!!MOVETOWP"));
			Assert.Equal("120", s.Position(2846, "120"));
			// A waypoint index of 256 is refused, so the highest index accepted is at most 255.
			Assert.StartsWith("400 BAD REQUEST", s.Ask("SETWP 2846 256 120 1000 3000 R", "4"));
		}

		[Fact]
		public void JogForwardAndBackUntilStopped()
		{
			using Session s = new Session();
			s.Ready();
			Assert.Equal("!!JOGFWD:2846:200 OK", s.Ask("MOVEFWD 2846", "!!JOGFWD"));
			// After half a second of jogging the axis has left 0, and STOP holds it where it is.
			Thread.Sleep(500);
			Assert.Equal("!!STOP:2846:200 OK", s.Ask("STOP 2846", "!!STOP"));
			string stopped = s.Ask("GET 2846 POSACTUAL", "!!V");
			Assert.True(double.Parse(stopped.Split(':')[3], CultureInfo.InvariantCulture) > 0);
			// 300 ms later the position is unchanged, which shows that STOP ended the jog and did
			// not only pause it.
			Thread.Sleep(300);
			Assert.Equal(stopped, s.Ask("GET 2846 POSACTUAL", "!!V"));
			Assert.Equal("!!JOGBACK:2846:200 OK", s.Ask("MOVEBACK 2846", "!!JOGBACK"));
			// Jogging back ends at 0, the low end of the travel, and not at the software limit of
			// 1.
			Assert.Equal("0", s.Position(2846, "0"));
		}

		[Fact]
		public void SubscribeAndUnsubscribe()
		{
			using Session s = new Session();
			s.Ready();
			// NAME cannot be subscribed to; the answer begins with the register's name.
			Assert.StartsWith("NAME can not be subscribed to", s.Ask("SUBSCRIBE 2846 NAME", "NAME"));
			Assert.Equal("!!SUBSCRIBE:2846:POSACTUAL", s.Ask("SUBSCRIBE 2846 POSACTUAL 50", "!!SUBSCRIBE"));
			Assert.Equal("!!V:2846:POSACTUAL:0", s.Expect("!!V:2846:POSACTUAL"));
			Assert.Equal("!!UNSUBSCRIBE:2846:POSACTUAL", s.Ask("UNSUBSCRIBE 2846 POSACTUAL", "!!UNSUBSCRIBE"));
			// One value already on its way may still come within 300 ms of UNSUBSCRIBE; after
			// that, none may come for 500 ms.
			s.Expect("!!V:2846:POSACTUAL", 300);
			Assert.Null(s.Expect("!!V:2846:POSACTUAL", 500));

			Assert.Equal("!!SUBSCRIBE:2846:MOVEMENTSTATUS", s.Ask("SUBSCRIBE 2846 MOVEMENTSTATUS", "!!SUBSCRIBE"));
			s.Send("MOVETOMM 2846 50 1000");
			// A MOVEMENTSTATUS subscription reports the change to MOVING and then the change back
			// to STOPPED.
			Assert.Equal("!!V:2846:MOVEMENTSTATUS:MOVING", s.Expect("!!V:2846:MOVEMENTSTATUS"));
			Assert.Equal("!!V:2846:MOVEMENTSTATUS:STOPPED", s.Expect("!!V:2846:MOVEMENTSTATUS"));
			Assert.Equal("!!UNSUBSCRIBE:2846:MOVEMENTSTATUS", s.Ask("UNSUBSCRIBE 2846 MOVEMENTSTATUS", "!!UNSUBSCRIBE"));
			s.Send("MOVETOMM 2846 100 1000");
			Assert.Null(s.Expect("!!V:2846:MOVEMENTSTATUS", 500));

			// With ERRORS unsubscribed, the failed MOVETO below must be answered before any error
			// report, so the next "!!" line is its own answer.
			Assert.Equal("!!UNSUBSCRIBE:2846:ERRORS", s.Ask("UNSUBSCRIBE 2846 ERRORS", "!!UNSUBSCRIBE"));
			Assert.Equal("!!DISABLE:2846:200 OK", s.Ask("DISABLE 2846", "!!DISABLE"));
			s.Send("MOVETO 2846 0.5");
			Assert.Equal("!!MOVETO:2846:503 FAILED:NotEnabled", s.Expect("!!"));
			Assert.Equal("!!SUBSCRIBE:2846:ERRORS", s.Ask("SUBSCRIBE 2846 ERRORS", "!!SUBSCRIBE"));
			// After ERRORS is subscribed again, RESET is answered with "!!NOERROR".
			Assert.Equal("!!NOERROR:2846", s.Ask("RESET 2846", "!!NOERROR"));
		}
	}
}
