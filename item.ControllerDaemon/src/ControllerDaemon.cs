/*
 * Runs a TCP command server that lets plain-text or WebSocket clients drive motion controllers,
 * each wrapped in an IControllerCore. Run loads and saves the XML config, applies port= and log=
 * arguments, starts TCP_Server and then idles until Stop clears Running. Incoming bytes pass
 * through CommandServer_OnDataReceived, which unwraps WebSocket frames, buffers text per socket,
 * splits it into CRLF lines, checks login and hands each line to ExecuteCommand, whose Command_
 * methods look up a core by serial and reply. Core events such as connect, register changes,
 * errors and script signals are pushed to all clients as lines prefixed with ASYNC. The core list,
 * the stored connection URLs and the subscriptions are shared between server threads and async
 * continuations, so each is guarded by its own lock object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using item.Logger;
using item.ControllerCore;
using item.ControllerCore.ScriptEngine;
using System.IO;
using System.Globalization;
using System.Xml.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Net;

namespace item.ControllerDaemon
{
	/// <summary>
	/// Owns the command server, the list of controller cores and all per-client state; Dispose
	/// stops the server and disconnects every core.
	/// </summary>
	public class ControllerDaemon : IDisposable
	{
		/// <summary>
		/// Printed in the startup banner only.
		/// </summary>
		private static string VERSION = "0.1";
		/// <summary>
		/// Relative folder, resolved against the working directory; the config file
		/// ControllerDaemon.config is read from it and written back to it.
		/// </summary>
		internal static string CONFIG_PATH = "config/";
		/// <summary>
		/// Static and shared by LogEvent and ParseCommandLine; Run fills it by deserialization
		/// before anything else reads it.
		/// </summary>
		private static ControllerDaemonConfig Config = null;
		//Server List
		TCP_Server CommandServer = null;
		//Controller Cores
		private List<IControllerCore> ControllerCores = new List<IControllerCore>();
		//Script Mode
		private bool ScriptEntryMode = false;
		/// <summary>
		/// Set when STARTSCRIPT names an unknown serial; the receive loop then drops the rest of
		/// that socket's buffer, so the script lines that follow are not run as commands.
		/// </summary>
		private bool DeleteQueue = false;
		/// <summary>
		/// The only client whose lines are captured while ScriptEntryMode is on; one script entry
		/// at a time can be active across all clients.
		/// </summary>
		private SocketInfo ScriptSocket = null;

		//State Info
		private ConcurrentDictionary<int, SocketInfo> Connections = new ConcurrentDictionary<int, SocketInfo>();
		/// <summary>
		/// Time of the last successful LOGIN for each client endpoint; an entry older than 8 hours
		/// counts as absent, so the client must log in again.
		/// </summary>
		private Dictionary<EndPoint, DateTime> AccessGranted = new Dictionary<EndPoint, DateTime>();
		/// <summary>
		/// Holds one entry per register and serial pair; ControllerCore_RegisterChanged uses its
		/// interval and LastUpdated to throttle broadcasts.
		/// </summary>
		private List<SubscriptionRequestEx> Subscriptions = new List<SubscriptionRequestEx>();
		/// <summary>
		/// Filled when a core reports Connected; lets RECONNECT rebuild a core after DISCONNECT has
		/// removed it from ControllerCores.
		/// </summary>
		private Dictionary<uint, string> ConnectionURLs = new Dictionary<uint, string>();
		/// <summary>
		/// Only the text returned by VARS; GET and SUBSCRIBE accept any ComObjectType name, not
		/// just these.
		/// </summary>
		private List<string> VariableList = new List<string>() { "ERRORS", "STATUSWORD", "BETRIEBSART", "MOVEMENTSTATUS", "POSACTUAL", "SPEEDACTUAL", "TORQUEACTUAL", "CURRENTACTUAL", "WIRKLEISTUNGACTUAL", "BLINDSTROMACTUAL", "AXISTYPE", "NAME", "DIGITALINPUTS", "DIGITALOUTPUTS", "TEMPMOTOR", "TEMPLEISTUNG", "TEMPKONDENSATOR", "PRODNOMOTOR", "PRODNOLINEARUNIT", "PRODNOGEARBOX", "PRODNOLIMITSWITCH", "I2TENDSTUFE", "I2TMOTOR", "I2TPFC", "I2TBREMSCHOPPER" };

		//Messages 
		private const string BADREQUEST = "400 BAD REQUEST\r\n";
		/// <summary>
		/// The status strings that end in CRLF start a reply whose explanation follows on the next
		/// line. SUCCESS and FAILED carry no line end, so they can sit inside colon-separated async
		/// replies.
		/// </summary>
		private const string SUCCESS = "200 OK";
		private const string NOPERMISSION = "403 NO PERMISSION\r\n";
		private const string FAILED = "503 FAILED";
		private const string GONE = "410 GONE\r\n";
		/// <summary>
		/// Prefix of every reply produced after an asynchronous hardware call or a core event, so
		/// clients can tell these lines apart from direct answers.
		/// </summary>
		private const string ASYNC = "!!";
		/// <summary>
		/// Sent for HELP, for empty lines and after an unknown command.
		/// </summary>
		private const string COMMANDS = "Commands: HELP LOGIN CONNECT RECONNECT DISCONNECT LIST ENABLE DISABLE REF LIMITS HASERROR ERRORS RESET MOVETO MOVETOMM MOVETOWP MOVEFWD MOVEBACK STOP SUBSCRIBE UNSUBSCRIBE GET VARS SEARCH GETWP SETWP STARTSCRIPT ENDSCRIPT EXECUTE SIGNAL";

		//Lockers
		private object ControllerCoreLocker = new object();
		/// <summary>
		/// ControllerCoreLocker guards ControllerCores, this one guards ConnectionURLs and
		/// SubscriptionsLocker guards Subscriptions; C# forbids await inside a lock, so none of
		/// them is held across an await.
		/// </summary>
		private object ConnectionURLLocker = new object();
		private object SubscriptionsLocker = new object();

		/// <summary>
		/// Blocks the calling thread until Stop is called. The steps run in order: load config,
		/// apply command-line overrides, save, print banner, start the server, idle, and finally
		/// stop the service.
		/// </summary>
		public void Run(string[] args)
		{
			//Start Logging
			Log.Initialize();

			//Try to load config, if not ignore errors
			try
			{
				// A missing or unreadable file is ignored; the exception is swallowed and Config
				// keeps its previous value.
				Config = ControllerDaemonConfig.DeserializeFromXML(CONFIG_PATH + "ControllerDaemon.config");
			}
			catch
			{
			}
			//Parse command line
			ParseCommandLine(args);
			// Writing back after parsing persists the port= and log= overrides, so they are also
			// used on the next start without arguments.
			Config.SerializeToXML(CONFIG_PATH + "ControllerDaemon.config");

			Console.WriteLine("-----------------------------------------------");
			Console.WriteLine("-         ControllerDaemon                    -");
			Console.WriteLine("-         Northwind Motion Systems            -");
			Console.WriteLine("-----------------------------------------------");
			Console.WriteLine("Version: " + VERSION);
			Console.WriteLine("Server Port: " + Config.CommandServerPort);
			Console.WriteLine("-----------------------------------------------");
			Console.WriteLine("Application is running. Press Ctrl+C to shut down.");

			// Set before StartService so the loop below does not exit at once; Stop and
			// StopService clear it from other threads, which is why the field is volatile.
			Running = true;
			StartService();
			while (Running)
			{
				// Heartbeat only sleeps one second, so shutdown is noticed within about a second
				// of Stop.
				Heartbeat();
			}

			// Runs on the Run thread after the loop ends; it disconnects all cores and marks the
			// instance disposed.
			StopService();
		}

		/// <summary>
		/// Terminate your code Here
		/// </summary>
		public void Stop()
		{
			// Only clears the flag; the teardown itself happens when Run's loop wakes up and calls
			// StopService.
			Running = false;
			Console.WriteLine("\nApplication is shutting down...");
		}

		#region IDisposable Implementation
		public void Dispose()
		{
			// StopService sets disposedValue, so Dispose after a normal Run exit does nothing.
			if (!this.disposedValue)
			{
				StopService();
			}
		}

		private bool disposedValue = false;
		#endregion

		#region App main 

		private volatile bool Running;
		private volatile bool IsConnecting;
		/// <summary>
		/// Target serial for the script being collected; the STARTSCRIPT parser writes it directly
		/// and the receive loop reads it when ENDSCRIPT arrives.
		/// </summary>
		private uint ScriptILMUSerial;
		/// <summary>
		/// Accumulates the script text, starting with a STARTSCRIPT line and ending with ENDSCRIPT,
		/// each line terminated by CRLF.
		/// </summary>
		private string ScriptCode;


		/// <summary>
		/// Creates the server on the configured port and wires all of its events before starting
		/// it, so no connection or data event can arrive unhandled.
		/// </summary>
		private void StartService()
		{
			CommandServer = new TCP_Server(true, Config.CommandServerPort);
			CommandServer.OnClientConnect += CommandServer_OnClientConnect;
			CommandServer.OnClientDisconnect += CommandServer_OnClientDisconnect;
			CommandServer.OnDataReceived += CommandServer_OnDataReceived;
			CommandServer.OnDataSent += CommandServer_OnDataSent;
			CommandServer.OnLogMessage += CommandServer_OnLogMessage;
			try
			{
				CommandServer?.StartServer();
			}
			catch (Exception)
			{
				// The failure is only logged as fatal; Run's loop still continues afterwards.
				LogEvent("Fatal error opening socket. The port is probably taken. Restart daemon after you stop the other application.", LogType.ReportFatal);
			}
		}

		private void Heartbeat()
		{
			Thread.Sleep(1000);
		}


		/// <summary>
		/// Also reached from Dispose. While the lock is held, each core is sent the stop device
		/// command and disconnected, and the list is then emptied so later lookups find nothing.
		/// </summary>
		private void StopService()
		{
			Running = false;
			//Stop Server
			CommandServer?.StopServer();
			CommandServer = null;
			lock (ControllerCoreLocker)
			{
				foreach (var core in ControllerCores)
				{
					// The task is not awaited; Disconnect is called right after issuing the
					// command.
					core.SendDeviceCommandToControllerAsync(IlmuCmd.RIMO_CMD_VER_STOP);
					core.Disconnect();
				}
				ControllerCores.Clear();
			}

			disposedValue = true;
		}
		#endregion

		#region Movement Helper

		/// <summary>
		/// Travel time for a profile that accelerates from CurrentVelocity to Velocity, cruises,
		/// and brakes to rest: 2(v-v0)/a + d/v - (v²-v0²)/(v·a). With v0 = 0 it reduces to v/a +
		/// d/v. For example, v = 100, a = 3000 and d = 200 give 0.033 + 2 = 2.033. A distance of 0
		/// still yields v/a.
		/// </summary>
		static private double GetEstimatedTimeToMove(double Velocity, double CurrentVelocity, double Accel, double Distance)
		{
			return 2.0 * ((Velocity - CurrentVelocity) / Accel) + Distance / Velocity - ((Velocity * Velocity - CurrentVelocity * CurrentVelocity) / (Velocity * Accel));
		}

		/// <summary>
		/// Inverse of GetEstimatedTimeToMove. With v0 = 0 it solves v/a + d/v = T for v, taking the
		/// smaller root of v² - aTv + ad = 0. Example: T = 2.0333, a = 3000 and d = 200 give 3050 -
		/// 2950 = 100; d = 100 gives about 49.6, and d = 0 gives 0. The factor -(|a|/a) keeps the
		/// same root choice when accel is negative.
		/// </summary>
		static private double GetNeededVelocity(double TimeToSpent, double CurrentVelocity, double Accel, double Distance)
		{
			return CurrentVelocity + 0.5 * Accel * TimeToSpent + (-(Math.Abs(Accel) / Accel) * Math.Sqrt(Math.Pow(0.5 * Accel * TimeToSpent + CurrentVelocity, 2) - CurrentVelocity * CurrentVelocity - Distance * Accel));
		}

		#endregion

		#region hardware various methods of access
		/// <summary>
		/// Counts only cores whose IsConnected is true; cores still in the list but disconnected
		/// are excluded.
		/// </summary>
		private int GetNumberofConnectedILMUs()
		{
			int Count = 0;
			lock (ControllerCoreLocker)
			{
				foreach (var core in ControllerCores)
				{
					if (core.IsConnected)
						Count++;
				}
			}
			return Count;
		}

		/// <summary>
		/// Returns the first core with that serial, or null if there is none; the lock keeps the
		/// list from changing during the scan.
		/// </summary>
		private IControllerCore GetControllerCoreBySerial(uint IlmuSerial)
		{
			lock (ControllerCoreLocker)
			{
				return (from x in ControllerCores where x.SerialNumber == IlmuSerial select x).FirstOrDefault();
			}
		}

		/// <summary>
		/// Finds a core created with the same connection parameters, compared with ConnectionURL's
		/// == operator; this lets a connect request reuse a core instead of adding a second one for
		/// the same device.
		/// </summary>
		private IControllerCore GetControllerCoreByConnectInfo(ConnectionURL ConnectInfo)
		{
			lock (ControllerCoreLocker)
			{
				return (from x in ControllerCores where x.ConnectInfo == ConnectInfo select x).FirstOrDefault();
			}
		}

		#endregion

		#region Config And Console

		/// <summary>
		/// Each argument has the form key=value. Unknown keys are ignored, and a value that fails
		/// int.Parse leaves the setting unchanged because the exception is swallowed. Example:
		/// 'port=3000 log=1' sets CommandServerPort to 3000 and LogLevel to 1.
		/// </summary>
		private static void ParseCommandLine(string[] args)
		{
			//Parse command line arguments
			// use "port=3000 log=1" to set port and log level
			if (args.Length == 0)
				return;

			foreach (var item in args)
			{
				try
				{
					// The length check skips a bare 'port=' with nothing after it.
					if (item.StartsWith("port=") && item.Length > 5)
					{
						Config.CommandServerPort = int.Parse(item.Substring(5));
						continue;
					}
					if (item.StartsWith("log=") && item.Length > 4)
					{
						Config.LogLevel = int.Parse(item.Substring(4));
						continue;
					}
				}
				catch (Exception)
				{

				}

			}

		}

		/// <summary>
		/// Forwards a logger event to Log by severity, with ReportServer going to Info. It also
		/// echoes the event to the console when its numeric type is at least Config.LogLevel and
		/// ReportToUser is set.
		/// </summary>
		internal void LogEvent(LogMessageEventArgs e)
		{
			switch (e.EventType)
			{
				case LogType.Debug:
					{
						Log.Debug(e.Message, e.Exception);
					}
					break;
				case LogType.Info:
					{
						Log.Info(e.Message, e.Exception);
					}
					break;
				case LogType.ReportServer:
					{
						Log.Info(e.Message, e.Exception);
					}
					break;
				case LogType.Warning:
					{
						Log.Warn(e.Message, e.Exception);
					}
					break;
				case LogType.Error:
					{
						Log.Error(e.Message, e.Exception);
					}
					break;
				case LogType.ReportFatal:
					Log.Fatal(e.Message, e.Exception);
					break;
				default:
					break;
			}
			// Example: with LogLevel 2, an event whose LogType value is 1 is still passed to Log
			// but not printed. The console line holds a UTC timestamp and the type name padded to
			// seven characters.
			if (Config.LogLevel <= (int)e.EventType && e.ReportToUser)
				Console.WriteLine(DateTime.UtcNow.ToString("dd.MM.yyyy HH:mm:ss") + " " + (e.EventType.ToString().PadRight(7)) + " " + e.Message);
		}

		/// <summary>
		/// Same severity mapping and console rule as the overload above, taking the message parts
		/// as separate arguments with Info and ReportToUser as defaults.
		/// </summary>
		internal void LogEvent(string _Message, LogType _EventType = LogType.Info, int ErrorCode = 0, bool ReportToUser = true, Exception ex = null)
		{
			switch (_EventType)
			{
				case LogType.Debug:
					{
						Log.Debug(_Message, ex);
					}
					break;
				case LogType.Info:
					{
						Log.Info(_Message, ex);
					}
					break;
				case LogType.ReportServer:
					{
						Log.Info(_Message, ex);
					}
					break;
				case LogType.Warning:
					{
						Log.Warn(_Message, ex);
					}
					break;
				case LogType.Error:
					{
						Log.Error(_Message, ex);
					}
					break;
				case LogType.ReportFatal:
					Log.Fatal(_Message, ex);
					break;
				default:
					break;
			}
			if (Config.LogLevel <= (int)_EventType && ReportToUser)
				Console.WriteLine(DateTime.UtcNow.ToString("dd.MM.yyyy HH:mm:ss") + " " + (_EventType.ToString().PadRight(7)) + " " + _Message);
		}

		#endregion

		#region Socket Server Handlers

		/// <summary>
		/// Drops the socket's buffer, so a partly received command from that socket is lost.
		/// </summary>
		void CommandServer_OnClientDisconnect(object sender, TCPEventArgs e)
		{
			Connections.TryRemove(e.SocketID, out _);
		}

		void CommandServer_OnClientConnect(object sender, TCPEventArgs e)
		{
			// Each new socket gets an empty SocketInfo whose CommandBuild collects text until CRLF
			// arrives; a connect with an already used ID replaces the old entry.
			Connections[e.SocketID] = new SocketInfo() { SocketID = e.SocketID };
		}
		void CommandServer_OnLogMessage(object sender, LogMessageEventArgs e)
		{
			// Server log messages are always offered to the console with ReportToUser set.
			LogEvent(e.Message, e.EventType, 0, true, e.Exception);
		}

		void CommandServer_OnDataSent(object sender, TCPEventArgs e)
		{
		}

		/// <summary>
		/// Handles one received chunk. WebSocket frames are decoded first, and a plain socket may
		/// instead be requesting an upgrade. The remaining text is appended to the socket's buffer
		/// and executed line by line. Lines need CRLF endings, so a command split across chunks
		/// waits in CommandBuild until its end arrives.
		/// </summary>
		void CommandServer_OnDataReceived(object sender, TCPReadMessageArgs e)
		{
			string msgin = Encoding.ASCII.GetString(e.Message);
			// The original-case text is kept because the handshake key must stay as sent. The
			// upper-cased copy makes command words, keywords such as ALL and login credentials
			// match regardless of case.
			string msg = msgin.ToUpper();

			if (CommandServer.IsWebSocket(e.SocketID))
			{
				//Websocket code
				WebSocketFrame decoded = DecodeWebSocketMessage(e.Message);
				if (decoded == null)
					return;
				// Opcode 9 is a ping. The low nibble of the first byte is replaced by 0xA (pong)
				// while FIN and the RSV bits stay, and the frame is sent straight back.
				if (decoded.OpCode == 0x9)
				{
					e.Message[0] = (byte)((e.Message[0] & 0xF0) + 0xA);
					CommandServer.SendData(e.SocketID, e.Message);
					Console.WriteLine("PING - PONG");
					return;
				}
				// The decoded text already ends in CRLF, so a single WebSocket message forms one
				// complete command line.
				msgin = decoded.Message;
				msg = msgin.ToUpper();
			}
			else
			{
				//Check if a webSocket connection is request from the client
				msgin = Encoding.ASCII.GetString(e.Message);
				msg = msgin.ToUpper();
				// Both header names are tested on the upper-cased copy, while the handshake itself
				// is built from the original text.
				if (msg.Contains("UPGRADE: WEBSOCKET") && msg.Contains("SEC-WEBSOCKET-KEY: "))
				{
					if (Command_WebSocket_Handshake(e.SocketID, msgin))
					{
						// The upgrade is applied only after the handshake reply has been handed to
						// SendData.
						CommandServer.UpgradeToWebSocket(e.SocketID);
					}
					// Handshake requests never reach command parsing, whatever the handshake
					// result.
					return;
				}
			}
			SocketInfo Info = Connections[e.SocketID];
			// Because msg is upper-cased, everything kept in CommandBuild is upper case, including
			// script lines collected later.
			Info.CommandBuild += msg;


			//get the index of the first occurrance of an line end character
			int Index = Info.CommandBuild.IndexOf("\r\n");
			// Each pass removes exactly one line from CommandBuild and finds the next CRLF. The
			// loop ends when no complete line is left, and any partial line waits for the next
			// chunk. Example: 'LIST\r\nGET 2846' runs LIST and keeps 'GET 2846' buffered.
			while (Index >= 0)
			{
				//detect empty command lines
				if (Index > 0)
				{
					//get the command
					string text = Info.CommandBuild.Substring(0, Index);

					//remove the command from the build cache
					if (Info.CommandBuild.Length > 2)
						Info.CommandBuild = Info.CommandBuild.Substring(Index + 2);
					else
						Info.CommandBuild = "";

					//get the index of the first occurrance of an line end character
					Index = Info.CommandBuild.IndexOf("\r\n");

					// While this socket is in script entry mode, its lines are appended to
					// ScriptCode instead of being executed. ENDSCRIPT closes the script, uploads
					// it, clears the buffer and ends the loop through Index = -1.
					if (ScriptEntryMode && ScriptSocket == Info)
					{
						if (!text.ToUpper().StartsWith("ENDSCRIPT"))
						{
							ScriptCode += text + "\r\n";
						}
						else
						{
							ScriptEntryMode = false;
							ScriptCode += "ENDSCRIPT\r\n";
							Command_StartScript(e.SocketID, ScriptILMUSerial, ScriptCode);
							Info.CommandBuild = "";
							Index = -1;
						}
						continue;
					}

					//split command line on commandline arguments
					string[] CommandInfo = text.Split(' ');
					//see if there are any commands
					if (CommandInfo.Length == 0)
					{
						continue;
					}

					// A line starting with a space yields an empty first token; like anything
					// starting with HELP, it gets the command list.
					if ((String.IsNullOrWhiteSpace(CommandInfo[0])) || (CommandInfo[0].StartsWith("HELP")))
					{
						SendData(e.SocketID, SUCCESS + "\r\n" + COMMANDS);
						continue;
					}

					//check if login data is required for this client and if not respond with NotAuthorized
					if ((Config.Logins.Count > 0) && ((!AccessGranted.ContainsKey(e.Endpoint)) || ((DateTime.UtcNow - AccessGranted[e.Endpoint]).TotalHours > 8.0)) && (CommandInfo[0] != "LOGIN"))
					{
						// Login is required only when the config lists logins. An endpoint then
						// needs a LOGIN no older than 8 hours, and LOGIN itself always passes so a
						// client can authenticate.
						SendData(e.SocketID, NOPERMISSION + "Please use the LOGIN command.");
						continue;
					}

					// ExecuteCommand returns false only for an unknown command word. The rest of
					// the buffer is then dropped, so later lines from the same chunk are not run.
					if (!ExecuteCommand(e.SocketID, CommandInfo, e.Endpoint))
					{
						SendData(e.SocketID, BADREQUEST + COMMANDS);
						Info.CommandBuild = "";
						return;
					}

					// Set by a rejected STARTSCRIPT, so the script body that follows in the buffer
					// is discarded.
					if (DeleteQueue)
					{
						DeleteQueue = false;
						Info.CommandBuild = "";
						return;
					}
				}
				else
				{
					//if the line was empty, remove it and find the next line.
					//remove the command from the build cache
					if (Info.CommandBuild.Length > 2)
						Info.CommandBuild = Info.CommandBuild.Substring(Index + 2);
					else
						Info.CommandBuild = "";

					//get the index of the first occurrance of an line end character
					Index = Info.CommandBuild.IndexOf("\r\n");

					// An empty line therefore acts like HELP.
					SendData(e.SocketID, SUCCESS + "\r\n" + COMMANDS);
				}
			}

		}

		#endregion Socket Server Handlers

		#region Socket Server Send Receive Utility

		/// <summary>
		/// Header fields of one received client frame plus its unmasked text; the receive handler
		/// reads only OpCode and Message.
		/// </summary>
		public class WebSocketFrame
		{
			public bool FinFlag;
			public bool RSV1Flag;
			public bool RSV2Flag;
			public bool RSV3Flag;
			public int OpCode;
			public bool Masked;
			public int Length;
			public string Message;
		}

		/// <summary>
		/// Decodes a single masked client frame in place. It returns null for frames that are too
		/// short, unmasked, or shorter than their declared length. The 7-bit length field decides
		/// the layout: up to 125 it is the length itself, 126 means a 16-bit length follows and 127
		/// a 64-bit length; four mask bytes and then the payload come after that.
		/// </summary>
		WebSocketFrame DecodeWebSocketMessage(byte[] message)
		{
			WebSocketFrame result = new WebSocketFrame();
			int byteSkip = 0;
			int indexFirstMask = 0;
			if (message == null || message.Length < 2)
				return null;
			result.FinFlag = ((message[0] & 0x80) != 0);
			result.RSV1Flag = ((message[0] & 0x40) != 0);
			result.RSV2Flag = ((message[0] & 0x20) != 0);
			result.RSV3Flag = ((message[0] & 0x10) != 0);
			result.OpCode = (message[0] & 0xF);
			result.Masked = ((message[1] & 0x80) != 0);
			// Subtracting 0x80 removes the mask bit, which is set in every frame accepted below.
			result.Length = message[1] - 0x80;
			if (!result.Masked) return null;


			if (result.Length <= 125)
			{
				indexFirstMask = 2;
				// The payload starts after 2 header bytes and 4 mask bytes. Example: a 5-byte
				// payload gives byteSkip 11, with the mask at 2..5 and the payload at 6..10.
				byteSkip = result.Length + 6;
			}
			else if (result.Length == 126)
			{
				if (message.Length < 8)
					return null;
				// The two length bytes come high byte first and are swapped into the
				// low-byte-first order that BitConverter reads on a little-endian machine.
				result.Length = BitConverter.ToUInt16(new byte[] { message[3], message[2] }, 0);
				indexFirstMask = 4;
				// The payload starts after 2 header bytes, 2 length bytes and 4 mask bytes.
				byteSkip = result.Length + 8;
			}
			else if (result.Length == 127)
			{
				if (message.Length < 14)
					return null;
				ulong longLength = BitConverter.ToUInt64(new byte[] { message[9], message[8], message[7], message[6], message[5], message[4], message[3], message[2] }, 0);
				// The eight length bytes are reversed the same way, and a length larger than the
				// bytes actually received is rejected before the cast to int.
				if (longLength > (ulong)(message.Length - 14))
					return null;
				result.Length = (int)longLength;
				indexFirstMask = 10;
				// The payload starts after 2 header bytes, 8 length bytes and 4 mask bytes.
				byteSkip = result.Length + 14;
			}
			if (message.Length < byteSkip)
				return null;

			// Unmasks by XORing each payload byte with mask byte (i - start) mod 4. This
			// overwrites the caller's array, so e.Message holds plain payload afterwards.
			byte[] Mask = new byte[] { message[indexFirstMask], message[indexFirstMask + 1], message[indexFirstMask + 2], message[indexFirstMask + 3] };
			int MaskIndex = 0;
			for (int i = indexFirstMask + 4; i < byteSkip; i++)
			{
				message[i] = (byte)(message[i] ^ Mask[MaskIndex % 4]);
				MaskIndex++;
			}
			// The appended CRLF makes each frame one complete command line for the line splitter;
			// only the first Length payload bytes are used even if the buffer holds more.
			result.Message = Encoding.ASCII.GetString(message, indexFirstMask + 4, result.Length) + "\r\n";

			return result;
		}

		/// <summary>
		/// Encode Message Bytes for WebSocket communication
		/// </summary>
		byte[] EncodeWebSocketMessage(string message)
		{
			// Builds an unmasked server frame. First byte 129 sets FIN plus the text opcode; the
			// second holds the length, or 126 or 127 followed by 2 or 8 big-endian length bytes.
			// Example: a 200-character message gets header 129, 126, 0, 200 and a 204-byte frame.
			int fullLength = 0;
			int dataStart = 0;
			byte[] bytesFormatted;
			#region Finding Correct Array length
			if (message.Length <= 125)
			{
				dataStart = 2;
				fullLength = message.Length + 2;
				bytesFormatted = new byte[fullLength];
				bytesFormatted[0] = 129;
				bytesFormatted[1] = (byte)message.Length;
			}
			else if (message.Length >= 126 && message.Length <= 65535)
			{
				dataStart = 4;
				fullLength = message.Length + 4;
				bytesFormatted = new byte[fullLength];
				bytesFormatted[0] = 129;
				bytesFormatted[1] = 126;
				bytesFormatted[2] = (byte)((message.Length & 65280) >> 8);
				bytesFormatted[3] = (byte)(message.Length & 255);
			}
			else
			{
				dataStart = 10;
				fullLength = message.Length + 10;
				bytesFormatted = new byte[fullLength];
				bytesFormatted[0] = 129;
				bytesFormatted[1] = 127;
				// Only the low 32 bits of the 64-bit length are filled, since a string length fits
				// in an int.
				bytesFormatted[2] = 0;
				bytesFormatted[3] = 0;
				bytesFormatted[4] = 0;
				bytesFormatted[5] = 0;
				bytesFormatted[6] = (byte)((message.Length & 0xFF000000) >> 24);
				bytesFormatted[7] = (byte)((message.Length & 0xFF0000) >> 16);
				bytesFormatted[8] = (byte)((message.Length & 0xFF00) >> 8);
				bytesFormatted[9] = (byte)(message.Length & 0xFF);
			}
			#endregion
			int indexStartRawData = 0;
			// Each character is cast to a byte, so only its low 8 bits are sent; the text is
			// expected to be ASCII.
			for (int i = dataStart; i < fullLength; i++)
			{
				bytesFormatted[i] = (byte)message[indexStartRawData];
				indexStartRawData++;
			}
			return bytesFormatted;
		}

		/// <summary>
		/// Hands the server both the plain text and a WebSocket frame of the same message for one
		/// socket. Does nothing once StopService has cleared CommandServer.
		/// </summary>
		public void SendData(int SocketID, string message)
		{
			CommandServer?.SendData(SocketID, message, EncodeWebSocketMessage(message));
		}

		/// <summary>
		/// Broadcast used for core events and GET results, so every connected client sees them, not
		/// only the one that asked.
		/// </summary>
		public void SendDataToAll(string message)
		{
			CommandServer?.SendDataToAll(message, EncodeWebSocketMessage(message));
		}
		#endregion

		#region Command Handling

		/// <summary>
		/// Dispatches one upper-cased, space-split line. Returns true for every known command word,
		/// even when its arguments were wrong (those get BADREQUEST with usage text), and false
		/// only for unknown words. Most handlers start async work and return at once, replying
		/// later with ASYNC lines.
		/// </summary>
		private bool ExecuteCommand(int SourceID, string[] CommandInfo, EndPoint e)
		{
			switch (CommandInfo[0])
			{
				#region script command
				// Each case throws its own 'Format Exception' on missing or unparseable arguments,
				// so a single catch block sends the usage text.
				case "EXECUTE":
					try
					{
						if (CommandInfo.Length < 2)
							throw new Exception("Format Exception");

						if (!uint.TryParse(CommandInfo[1], out uint IlmuSerial))
							throw new Exception("Format Exception");
						Command_ExecuteScript(SourceID, IlmuSerial);
					}
					catch
					{
						SendData(SourceID, BADREQUEST + "Purpose: Execute Script currently loaded into ILMU.\r\nSyntax: EXECUTE ILMUSERIAL\r\nExamples: EXECUTE 2846");
					}
					break;

				case "STARTSCRIPT":
					try
					{
						if (CommandInfo.Length < 2)
							throw new Exception("Format Exception");

						// Parses straight into the ScriptILMUSerial field so the receive loop
						// knows the target when ENDSCRIPT arrives.
						if (!uint.TryParse(CommandInfo[1], out ScriptILMUSerial))
							throw new Exception("Format Exception");
						Command_EnterScriptStart(SourceID, ScriptILMUSerial);
					}
					catch
					{
						SendData(SourceID, BADREQUEST + "Purpose: Start Script input mode. Everything you send after this command goes into a script string, send ENDSCRIPT to stop input mode.\r\nSyntax: STARTSCRIPT ILMUSERIAL\r\nExamples: STARTSCRIPT 2846");
					}
					break;
				#endregion
				#region miscellaneous commands
				case "VARS":
					Command_ListVars(SourceID);
					break;

				case "SEARCH":
					if (CommandInfo.Length < 2)
					{
						SendData(SourceID, BADREQUEST + "Purpose: Search for controllers\r\nSyntax: SEARCH [ALL] [USB] [SERIAL] [UDP IP] [UDP PORT]\r\nExamples: SEARCH ALL | SEARCH USB | SEARCH SERIAL | SEARCH USB SERIAL | SEARCH 192.168.0.0 | SEARCH 192.168.0.0 8802");
					}
					else
					{
						Command_SearchILMUs(SourceID, CommandInfo);
					}
					break;
				#endregion
				#region ILMU control commands
				case "CONNECT":
					if (CommandInfo.Length < 2)
					{
						SendData(SourceID, BADREQUEST + "Purpose: Connect with a controller\r\nSyntax: CONNECT USB|UDP|SERIAL|AUTO [USB INDEX|UDP IP|COM PORT]\r\nExamples: CONNECT AUTO | CONNECT USB 0 | CONNECT UDP 192.168.0.1 | CONNECT SERIAL COM0");
					}
					else
					{
						Command_ConnectToILMU(SourceID, CommandInfo);
					}
					break;

				case "RECONNECT":
					try
					{
						if (CommandInfo.Length < 2)
							throw new Exception("Format Exception");

						// 'ALL' matches even if typed in lower case because the line was
						// upper-cased; any other token must parse as a serial.
						if (CommandInfo[1] == "ALL")
						{
							Command_ReconnectAll(SourceID);
						}
						else
						{
							if (uint.TryParse(CommandInfo[1], out uint IlmuSerial))
								Command_ReconnectWithILMU(SourceID, IlmuSerial);
							else
								throw new Exception("Format Exception");
						}
					}
					catch
					{
						SendData(SourceID, BADREQUEST + "Purpose: Connect with a controller\r\nSyntax: RECONNECT ILMUSERIAL | ALL\r\nExamples: RECONNECT 2846 | RECONNECT ALL");
					}
					break;
				case "DISCONNECT":
					try
					{
						if (CommandInfo.Length < 2)
							throw new Exception("Format Exception");

						if (CommandInfo[1] == "ALL")
						{
							Command_DisconnectAll(SourceID);
						}
						else
						{
							if (uint.TryParse(CommandInfo[1], out uint IlmuSerial))
								Command_DisconnectFromILMU(SourceID, IlmuSerial);
							else
								throw new Exception("Format Exception");
						}
					}
					catch
					{
						SendData(SourceID, BADREQUEST + "Purpose: Disconnect from controller\r\nSyntax: DISCONNECT ILMUSERIAL | ALL\r\nExamples: DISCONNECT 2846 | DISCONNECT ALL");
					}
					break;

				case "ENABLE":
					try
					{
						if (CommandInfo.Length < 2)
							throw new Exception("Format Exception");

						if (CommandInfo[1] == "ALL")
						{
							Command_EnableAll(SourceID);
						}
						else
						{
							if (uint.TryParse(CommandInfo[1], out uint IlmuSerial))
								Command_EnableILMU(SourceID, IlmuSerial);
							else
								throw new Exception("Format Exception");
						}
					}
					catch
					{
						SendData(SourceID, BADREQUEST + "Purpose: Enable a controller\r\nSyntax: ENABLE ILMUSERIAL | ALL\r\nExamples: ENABLE 2846 | ENABLE ALL");
					}
					break;

				case "DISABLE":
					try
					{
						if (CommandInfo.Length < 2)
							throw new Exception("Format Exception");

						if (CommandInfo[1] == "ALL")
						{
							Command_DisableAll(SourceID);
						}
						else
						{
							if (uint.TryParse(CommandInfo[1], out uint IlmuSerial))
								Command_DisableILMU(SourceID, IlmuSerial);
							else
								throw new Exception("Format Exception");
						}
					}
					catch
					{
						SendData(SourceID, BADREQUEST + "Purpose: Disable a controller\r\nSyntax: DISABLE ILMUSERIAL | ALL\r\nExamples: DISABLE 2846 | DISABLE ALL");
					}
					break;

				case "REF":
					try
					{
						if (CommandInfo.Length < 2)
							throw new Exception("Format Exception");

						if (CommandInfo[1] == "ALL")
						{
							Command_ReferenceILMUAll(SourceID);
						}
						else
						{
							if (uint.TryParse(CommandInfo[1], out uint IlmuSerial))
								Command_ReferenceILMU(SourceID, IlmuSerial);
							else
								throw new Exception("Format Exception");
						}
					}
					catch
					{
						SendData(SourceID, BADREQUEST + "Purpose: Reference an ILMU prior moving\r\nSyntax: REF ILMUSERIAL | ALL\r\nExamples: REF 2846 | REF ALL");
					}
					break;

				case "LIMITS":
					try
					{
						if (CommandInfo.Length < 2)
							throw new Exception("Format Exception");

						if (uint.TryParse(CommandInfo[1], out uint IlmuSerial))
							Command_LimitsILMU(SourceID, IlmuSerial);
						else
							throw new Exception("Format Exception");

					}
					catch
					{
						SendData(SourceID, BADREQUEST + "Purpose: Get the upper and lower limits for moving\r\nSyntax: LIMITS ILMUSERIAL\r\nExamples: LIMITS 2846");
					}
					break;
				case "ERRORS":
					try
					{
						if (CommandInfo.Length < 2)
							throw new Exception("Format Exception");

						if (uint.TryParse(CommandInfo[1], out uint IlmuSerial))
							Command_ErrorsILMU(SourceID, IlmuSerial);
						else
							throw new Exception("Format Exception");

					}
					catch
					{
						SendData(SourceID, BADREQUEST + "Purpose: Get the current errors of the ILMU\r\nSyntax: ERRORS ILMUSERIAL\r\nExamples: ERRORS 2846");
					}
					break;
				case "HASERROR":
					try
					{
						if (CommandInfo.Length < 2)
							throw new Exception("Format Exception");

						if (uint.TryParse(CommandInfo[1], out uint IlmuSerial))
							Command_HasErrorILMU(SourceID, IlmuSerial);
						else
							throw new Exception("Format Exception");

					}
					catch
					{
						SendData(SourceID, BADREQUEST + "Purpose: Get info if the ILMU has an error\r\nSyntax: HASERROR ILMUSERIAL\r\nExamples: HASERROR 2846");
					}
					break;

				case "RESET":
					try
					{
						if (CommandInfo.Length < 2)
							throw new Exception("Format Exception");

						if (CommandInfo[1] == "ALL")
						{
							Command_ResetILMUAll(SourceID);
						}
						else
						{
							if (uint.TryParse(CommandInfo[1], out uint IlmuSerial))
								Command_ResetILMU(SourceID, IlmuSerial);
							else
								throw new Exception("Format Exception");
						}
					}
					catch
					{
						SendData(SourceID, BADREQUEST + "Purpose: Clear warnings and error of controller\r\nSyntax: RESET ILMUSERIAL | ALL\r\nExamples: RESET 2846 | RESET ALL");
					}
					break;
				#endregion
				#region movement commands
				case "LIST":
					Command_ListILMU(SourceID);
					break;

				case "MOVETO":
					try
					{
						if (CommandInfo.Length < 3)
							throw new Exception("Format Exception");

						if (!uint.TryParse(CommandInfo[1], out uint IlmuSerial))
							throw new Exception("Format Exception");
						double EndPos = 0.0;
						double Speed = 100.0;
						double Accel = 3000.0;
						PositioningMode mode = PositioningMode.RIMO_AUTO_POS_MODE_APPEND;

						// Commas are turned into dots so '0,5' parses as 0.5 under the invariant
						// culture. TryParse sets its out value to 0 on failure, so an unreadable
						// speed or accel becomes 0, not the default.
						double.TryParse(CommandInfo[2].Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out EndPos);
						if (CommandInfo.Length > 3)
							double.TryParse(CommandInfo[3].Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out Speed);

						if (CommandInfo.Length > 4)
							double.TryParse(CommandInfo[4].Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out Accel);

						if (CommandInfo.Length > 5)
						{
							if (CommandInfo[5] == "I")
								mode = PositioningMode.RIMO_AUTO_POS_MODE_IGNORE;
							else if (CommandInfo[5] == "R")
								mode = PositioningMode.RIMO_AUTO_POS_MODE_PUSH;

						}

						Command_MoveTo(SourceID, IlmuSerial, EndPos, Speed, Accel, mode);
					}

					catch
					{
						SendData(SourceID, BADREQUEST + "Purpose: Move to a specified percentage of ILMU length, value between 0 and 1. Mode: A = Append (default), R = Replace, I = Ignore.\r\nSyntax: MOVETO ILMUSERIAL PERCENTAGE [SPEED] [ACCEL] [A|R|I]\r\nExamples: MOVETO 2846 0.5 100 3000 A");
					}
					break;

				case "MOVEPORTAL":
					try
					{
						// At least one serial and position pair must follow speed, accel and mode.
						if (CommandInfo.Length < 6)
							throw new Exception("Format Exception");

						Dictionary<uint, double> Positions = new Dictionary<uint, double>();
						double Speed = 100.0;
						double Accel = 3000.0;
						PositioningMode mode = PositioningMode.RIMO_AUTO_POS_MODE_APPEND;

						double.TryParse(CommandInfo[1].Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out Speed);

						double.TryParse(CommandInfo[2].Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out Accel);

						if (CommandInfo[3] == "I")
							mode = PositioningMode.RIMO_AUTO_POS_MODE_IGNORE;
						else if (CommandInfo[3] == "R")
							mode = PositioningMode.RIMO_AUTO_POS_MODE_PUSH;

						try
						{
							// Reads serial and position pairs from token 4 onward. A trailing
							// unpaired token is ignored, pairs that don't parse are skipped, and a
							// repeated serial keeps its last position. Example: 'MOVEPORTAL 100
							// 3000 R 2846 0.5 2847 0.75' yields {2846: 0.5, 2847: 0.75}.
							for (int i = 4; CommandInfo.Length > i + 1; i += 2)
							{
								if (uint.TryParse(CommandInfo[i], out uint IlmuSerial) && double.TryParse(CommandInfo[i + 1].Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out double EndPos))
								{
									Positions[IlmuSerial] = EndPos;
								}
							}
						}
						catch
						{

						}

						Command_MovePortal(SourceID, Positions, Speed, Accel, mode);
					}

					catch
					{
						SendData(SourceID, BADREQUEST + "Purpose: Move multiple axis to a specified percentage of ILMU length, value between 0 and 1. Mode: A = Append (default), R = Replace, I = Ignore.\r\nSyntax: MOVEPORTAL SPEED ACCEL A|R|I ILMUSERIAL1 PERCENTAGE1 [ILMUSERIAL2 PERCENTAGE2] ... [ILMUSERIALX PERCENTAGEX]\r\nExamples: MOVEPORTAL 100 3000 R 2846 0.5 2847 0.75 2848 1.0");
					}
					break;

				case "MOVETOMM":
					try
					{
						if (CommandInfo.Length < 3)
							throw new Exception("Format Exception");

						if (!uint.TryParse(CommandInfo[1], out uint IlmuSerial))
							throw new Exception("Format Exception");
						double EndPos = 0.0;
						double Speed = 100.0;
						double Accel = 3000.0;
						PositioningMode mode = PositioningMode.RIMO_AUTO_POS_MODE_APPEND;

						double.TryParse(CommandInfo[2].Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out EndPos);
						if (CommandInfo.Length > 3)
							double.TryParse(CommandInfo[3].Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out Speed);

						if (CommandInfo.Length > 4)
							double.TryParse(CommandInfo[4].Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out Accel);

						if (CommandInfo.Length > 5)
						{
							if (CommandInfo[5] == "I")
								mode = PositioningMode.RIMO_AUTO_POS_MODE_IGNORE;
							else if (CommandInfo[5] == "R")
								mode = PositioningMode.RIMO_AUTO_POS_MODE_PUSH;

						}

						Command_MoveToMM(SourceID, IlmuSerial, EndPos, Speed, Accel, mode);
					}

					catch
					{
						SendData(SourceID, BADREQUEST + "Purpose: Move to a specified position in mm, observe the limits. Mode: A = Append (default), R = Replace, I = Ignore.\r\nSyntax: MOVETOMM ILMUSERIAL POSITION [SPEED] [ACCEL] [A|R|I]\r\nExamples: MOVETO 2846 200 100 3000 R");
					}
					break;

				case "MOVETOWP":
					try
					{
						if (CommandInfo.Length < 3)
							throw new Exception("Format Exception");

						if (!uint.TryParse(CommandInfo[1], out uint IlmuSerial))
							throw new Exception("Format Exception");

						// An unreadable waypoint number becomes 0; Command_MoveToWaypoint clamps
						// it to 0..255.
						int WP = 0;
						int.TryParse(CommandInfo[2], out WP);

						Command_MoveToWaypoint(SourceID, IlmuSerial, WP);
					}

					catch
					{
						SendData(SourceID, BADREQUEST + "Purpose: Move to a specified waypoint\r\nSyntax: MOVETOWP ILMUSERIAL WPINDEX\r\nExamples: MOVETOWP 2846 1");
					}
					break;
				case "MOVEBACK":
					try
					{
						if (CommandInfo.Length < 2)
							throw new Exception("Format Exception");

						if (!uint.TryParse(CommandInfo[1], out uint IlmuSerial))
							throw new Exception("Format Exception");

						Command_MoveBack(SourceID, IlmuSerial);
					}

					catch
					{
						SendData(SourceID, BADREQUEST + "Purpose: Move backwards\r\nSyntax: MOVEBACK ILMUSERIAL\r\nExamples: MOVEBACK 2846");
					}
					break;

				case "MOVEFWD":
					try
					{
						if (CommandInfo.Length < 2)
							throw new Exception("Format Exception");

						if (!uint.TryParse(CommandInfo[1], out uint IlmuSerial))
							throw new Exception("Format Exception");

						Command_MoveFwd(SourceID, IlmuSerial);
					}

					catch
					{
						SendData(SourceID, BADREQUEST + "Purpose: Move forward\r\nSyntax: MOVEFWD ILMUSERIAL\r\nExamples: MOVEFWD 2846");
					}
					break;

				case "STOP":
					try
					{
						if (CommandInfo.Length < 2)
							throw new Exception("Format Exception");
						if (!uint.TryParse(CommandInfo[1], out uint IlmuSerial))
							throw new Exception("Format Exception");

						Command_StopMovement(SourceID, IlmuSerial);
					}

					catch
					{
						SendData(SourceID, BADREQUEST + "Purpose: Stop movement\r\nSyntax: STOP ILMUSERIAL\r\nExamples: STOP 2846");
					}
					break;
				#endregion
				#region Info commands
				case "SUBSCRIBE":
					try
					{
						if (CommandInfo.Length < 3)
							throw new Exception("Format Exception");

						if (!uint.TryParse(CommandInfo[1], out uint IlmuSerial))
							throw new Exception("Format Exception");

						// Default interval is 50 ms; an unparseable interval becomes 0.
						int Interval = 50;
						if (CommandInfo.Length > 3) int.TryParse(CommandInfo[3], out Interval);
						Command_SubscribeToVariable(SourceID, IlmuSerial, CommandInfo[2], Interval);
					}

					catch
					{
						SendData(SourceID, BADREQUEST + "Purpose: Subscribe to data variables.\r\nSyntax: SUBSCRIBE ILMUSERIAL VARNAME [INTERVAL IN MS]\r\nExamples: SUBSCRIBE 2846 POSACTUAL 50");
					}
					break;
				case "UNSUBSCRIBE":
					try
					{
						if (CommandInfo.Length < 3)
							throw new Exception("Format Exception");

						if (!uint.TryParse(CommandInfo[1], out uint IlmuSerial))
							throw new Exception("Format Exception");

						Command_UnsubscribeFromVariable(SourceID, IlmuSerial, CommandInfo[2]);
					}

					catch
					{
						SendData(SourceID, BADREQUEST + "Purpose: Unsubscribe from data variable.\r\nSyntax: UNSUBSCRIBE ILMUSERIAL VARNAME\r\nExamples: UNSUBSCRIBE 2846 POSACTUAL");
					}
					break;
				case "LOGIN":
					{
						if (CommandInfo.Length < 3)
						{
							SendData(SourceID, BADREQUEST + "Purpose: Get permission to access hardware.\r\nSyntax: LOGIN USER PASSWORD\r\nExamples: LOGIN root password");
							break;
						}

						// The stored user and password are upper-cased because the command line
						// was, so both are matched regardless of case.
						Login _Login = Config.Logins.Where(x => x.User.ToUpper() == CommandInfo[1] && x.Pass.ToUpper() == CommandInfo[2]).FirstOrDefault();
						if (_Login != null)
						{
							// Stored per endpoint, not per socket; the receive handler checks this
							// time stamp against the 8-hour limit.
							AccessGranted[e] = DateTime.UtcNow;
							SendData(SourceID, SUCCESS);
						}
						else
						{
							SendData(SourceID, NOPERMISSION + "Please use the LOGIN command.");
						}
					}
					break;

				case "GET":
					try
					{
						if (CommandInfo.Length < 3)
							throw new Exception("Format Exception");

						if (!uint.TryParse(CommandInfo[1], out uint IlmuSerial))
							throw new Exception("Format Exception");

						Command_GetVariable(SourceID, IlmuSerial, CommandInfo[2]);
					}

					catch
					{
						SendData(SourceID, BADREQUEST + "Purpose: Read data variable.\r\nSyntax: GET ILMUSERIAL VARNAME\r\nExamples: GET 2846 TEMPMOTOR");
					}
					break;
				#endregion
				#region Configuration commands
				case "SETWP":
					try
					{
						if (CommandInfo.Length < 7)
							throw new Exception("Format Exception");

						if (!uint.TryParse(CommandInfo[1], out uint IlmuSerial))
							throw new Exception("Format Exception");

						if (!int.TryParse(CommandInfo[2], out int WPIndex))
							throw new Exception("Format Exception");

						// Waypoint indices are limited to 0..255 for both SETWP and GETWP.
						if (WPIndex > 255 || WPIndex < 0)
							throw new Exception("Format Exception");

						double EndPos = 0.0;
						double Speed = 100.0;
						double Accel = 3000.0;
						PositioningMode mode = PositioningMode.RIMO_AUTO_POS_MODE_APPEND;

						// Successors default to -1 when not given, while a given but unparseable
						// value becomes 0 through TryParse.
						int Successor1 = -1;
						int Successor2 = -1;

						double.TryParse(CommandInfo[3].Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out EndPos);
						double.TryParse(CommandInfo[4].Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out Speed);
						double.TryParse(CommandInfo[5].Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out Accel);

						if (CommandInfo[6] == "I")
							mode = PositioningMode.RIMO_AUTO_POS_MODE_IGNORE;
						else if (CommandInfo[6] == "R")
							mode = PositioningMode.RIMO_AUTO_POS_MODE_PUSH;

						if (CommandInfo.Length > 7)
							int.TryParse(CommandInfo[7], out Successor1);

						if (CommandInfo.Length > 8)
							int.TryParse(CommandInfo[8], out Successor2);

						Command_SetPos(SourceID, IlmuSerial, WPIndex, EndPos, Speed, Accel, mode, Successor1, Successor2);
					}

					catch
					{
						SendData(SourceID, BADREQUEST + "Purpose: Set a waypoint to specific values. Mode: A = Append (default), R = Replace, I = Ignore.\r\nSyntax: SETWP ILMUSERIAL WPINDEX POSITION SPEED ACCEL A|R|I [SUCCESSOR1] [SUCCESSOR2]\r\nExamples: SETWP 2846 0 200 100 3000 A 1 0");
					}
					break;
				case "GETWP":
					try
					{
						if (CommandInfo.Length < 3)
							throw new Exception("Format Exception");

						if (!uint.TryParse(CommandInfo[1], out uint IlmuSerial))
							throw new Exception("Format Exception");

						if (!int.TryParse(CommandInfo[2], out int WPIndex))
							throw new Exception("Format Exception");

						if (WPIndex > 255 || WPIndex < 0)
							throw new Exception("Format Exception");

						Command_GetPos(SourceID, IlmuSerial, WPIndex);
					}

					catch
					{
						SendData(SourceID, BADREQUEST + "Purpose: Get the values of a waypoint. Mode: A = Append (default), R = Replace, I = Ignore.\r\nSyntax: GETWP ILMUSERIAL WPINDEX\r\nExamples: GETWP 2846 0");
					}
					break;

				case "SIGNAL":
					try
					{
						if (CommandInfo.Length < 3)
							throw new Exception("Format Exception");

						if (!uint.TryParse(CommandInfo[1], out uint IlmuSerial))
							throw new Exception("Format Exception");

						if (!int.TryParse(CommandInfo[2], out int SignalID))
							throw new Exception("Format Exception");


						Command_SignalILMU(SourceID, IlmuSerial, SignalID);
					}

					catch
					{
						SendData(SourceID, BADREQUEST + "Purpose: Set a signal for a running script.\r\nSyntax: SIGNAL ILMUSERIAL SIGNALID\r\nExamples: SIGNAL 2846 106");
					}
					break;
				#endregion
				default:
					return false;
			}
			return true;
		}

		/// <summary>
		/// Enters script mode only if the serial belongs to a known core; otherwise DeleteQueue
		/// makes the receive loop drop the buffered script lines.
		/// </summary>
		private void Command_EnterScriptStart(int SocketID, uint IlmuSerial)
		{
			IControllerCore core = GetControllerCoreBySerial(IlmuSerial);
			if (core != null)
			{
				ScriptEntryMode = true;
				// Binding the mode to this SocketInfo lets other clients' commands keep executing
				// normally while the script is collected.
				ScriptSocket = Connections[SocketID];
				ScriptCode = "STARTSCRIPT\r\n";
				SendData(SocketID, SUCCESS + " entered script mode");
			}
			else
			{
				DeleteQueue = true;
				SendData(SocketID, GONE + "ILMU SERIAL not valid - can't accept script");
			}
		}

		/// <summary>
		/// Answers the WebSocket upgrade request. The Sec-WebSocket-Key value is joined with the
		/// fixed GUID from the WebSocket standard, hashed with SHA-1, and Base64-encoded into
		/// Sec-WebSocket-Accept. It always returns true, so the caller always upgrades the socket.
		/// </summary>
		private bool Command_WebSocket_Handshake(int SocketID, string Message)
		{
			// The regex runs on the original-case text and matches the header name
			// case-sensitively.
			var keyHashed = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(new Regex("Sec-WebSocket-Key: (.*)").Match(Message).Groups[1].Value.Trim() + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
			var resp = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + keyHashed + "\r\n";

			SendData(SocketID, resp);
			return true;
		}


		#endregion

		#region Command Implementation
		private void Command_ListVars(int SocketID)
		{
			SendData(SocketID, SUCCESS + "\r\n" + string.Join(" ", VariableList));
		}

		/// <summary>
		/// Reads one register once and broadcasts it with SendDataToAll. Enum-typed registers are
		/// shown by enum name and the rest through GetValue_String. A name that isn't a
		/// ComObjectType gets no reply at all.
		/// </summary>
		private async void Command_GetVariable(int SocketID, uint IlmuSerial, string Variable)
		{
			if (Enum.TryParse(Variable, true, out ComObjectType VarType))
			{
				IControllerCore core = GetControllerCoreBySerial(IlmuSerial);
				if (core != null)
				{
					ComObjectValue CurrentValue = await core.GetComObjectAsync(VarType);
					switch (CurrentValue.ID)
					{
						case ComObjectType.AXISTYPE:
							AxisType axis = (AxisType)CurrentValue.GetValue<int>();
							SendDataToAll(ASYNC + "V:" + IlmuSerial.ToString() + ":" + CurrentValue.Name + ":" + axis.ToString());
							break;
						case ComObjectType.BetriebsArt:
							BetriebsArt bet = (BetriebsArt)CurrentValue.GetValue<uint>();
							SendDataToAll(ASYNC + "V:" + IlmuSerial.ToString() + ":" + CurrentValue.Name + ":" + bet.ToString());
							break;
						case ComObjectType.STATUSWORD:
							StatusWord sw = (StatusWord)CurrentValue.GetValue<uint>();
							SendDataToAll(ASYNC + "V:" + IlmuSerial.ToString() + ":" + CurrentValue.Name + ":" + sw.ToString());
							break;
						default:
							SendDataToAll(ASYNC + "V:" + IlmuSerial.ToString() + ":" + CurrentValue.Name + ":" + CurrentValue.GetValue_String());
							break;
					}
				}
				else
				{
					SendData(SocketID, GONE + "ILMU SERIAL not valid");
				}
			}

		}

		/// <summary>
		/// NAME and AXISTYPE can only be read through GET. MOVEMENTSTATUS and ERRORS are delivered
		/// by core events, so subscribing attaches the handler. Any other ComObjectType creates or
		/// updates a polled subscription.
		/// </summary>
		private void Command_SubscribeToVariable(int SocketID, uint IlmuSerial, string Variable, int Interval)
		{
			if (Variable == "NAME" || Variable == "AXISTYPE")
			{
				SendData(SocketID, BADREQUEST + Variable + " can not be subscribed to, only GET works");
				return;
			}
			else if (Variable == "MOVEMENTSTATUS")
			{
				IControllerCore core = GetControllerCoreBySerial(IlmuSerial);
				if (core != null)
				{
					// Removing before adding keeps a single handler however many times a client
					// subscribes.
					core.MovementStatusChanged -= ControllerCore_MovementStatusChanged;
					core.MovementStatusChanged += ControllerCore_MovementStatusChanged;
					SendData(SocketID, ASYNC + "SUBSCRIBE:" + IlmuSerial + ":" + Variable);
				}
				else
				{
					SendData(SocketID, GONE + "ILMU SERIAL not valid");
				}
			}
			else if (Variable == "ERRORS")
			{
				IControllerCore core = GetControllerCoreBySerial(IlmuSerial);
				if (core != null)
				{
					core.ErrorsReported -= ControllerCore_ErrorStatusChanged;
					core.ErrorsReported += ControllerCore_ErrorStatusChanged;
					SendData(SocketID, ASYNC + "SUBSCRIBE:" + IlmuSerial + ":" + Variable);
				}
				else
				{
					SendData(SocketID, GONE + "ILMU SERIAL not valid");
				}
			}
			else if (Enum.TryParse(Variable, true, out ComObjectType VarType))
			{
				IControllerCore core = GetControllerCoreBySerial(IlmuSerial);
				if (core != null)
				{
					SubscriptionRequestEx CurrentSubscription;
					lock (SubscriptionsLocker)
					{
						// One subscription per serial and register is shared by all clients, so a
						// second SUBSCRIBE only changes its interval.
						CurrentSubscription = Subscriptions.Where(x => x.ComObject == VarType && x.IlmuSerial == IlmuSerial).FirstOrDefault();
						if (CurrentSubscription == null)
						{
							CurrentSubscription = new SubscriptionRequestEx() { ComObject = VarType, SendHistory = false, IntervalInMS = Interval, IlmuSerial = IlmuSerial };
							Subscriptions.Add(CurrentSubscription);
						}
						else
						{
							CurrentSubscription.IntervalInMS = Interval;
						}
					}
					//subscribing to one of the registers that is already handled by the movement handler just updates the alwaysread interval  
					if (VarType != ComObjectType.POSACTUAL && VarType != ComObjectType.SPEEDACTUAL && VarType != ComObjectType.SOLL_POSITION)
						core.Subscribe(CurrentSubscription);
					else if (Interval < core.AlwaysReadInterval)
						core.AlwaysReadInterval = Interval;
					// For POSACTUAL, SPEEDACTUAL and SOLL_POSITION, the core's AlwaysReadInterval
					// is only ever lowered, so the fastest requested rate wins.
					SendData(SocketID, ASYNC + "SUBSCRIBE:" + IlmuSerial + ":" + Variable);
				}
				else
				{
					SendData(SocketID, GONE + "ILMU SERIAL not valid");
				}
			}
		}

		/// <summary>
		/// Mirrors the subscribe cases, and NAME and AXISTYPE return without a reply. For polled
		/// registers the shared subscription is removed for every client before the core is told to
		/// stop reading it.
		/// </summary>
		private void Command_UnsubscribeFromVariable(int SocketID, uint IlmuSerial, string Variable)
		{
			if (Variable == "NAME" || Variable == "AXISTYPE")
			{
				return;
			}
			else if (Variable == "MOVEMENTSTATUS")
			{
				IControllerCore core = GetControllerCoreBySerial(IlmuSerial);
				if (core != null)
				{
					core.MovementStatusChanged -= ControllerCore_MovementStatusChanged;
					SendData(SocketID, ASYNC + "UNSUBSCRIBE:" + IlmuSerial + ":" + Variable);
				}
				else
				{
					SendData(SocketID, GONE + "ILMU SERIAL not valid");
				}
			}
			else if (Variable == "ERRORS")
			{
				IControllerCore core = GetControllerCoreBySerial(IlmuSerial);
				if (core != null)
				{
					core.ErrorsReported -= ControllerCore_ErrorStatusChanged;
					SendData(SocketID, ASYNC + "UNSUBSCRIBE:" + IlmuSerial + ":" + Variable);
				}
				else
				{
					SendData(SocketID, GONE + "ILMU SERIAL not valid");
				}
			}
			else if (Enum.TryParse(Variable, true, out ComObjectType VarType))
			{
				lock (SubscriptionsLocker)
				{
					SubscriptionRequestEx CurrentSubscription = Subscriptions.Where(x => x.ComObject == VarType && x.IlmuSerial == IlmuSerial).FirstOrDefault();
					if (CurrentSubscription != null)
					{
						Subscriptions.Remove(CurrentSubscription);
					}
				}
				IControllerCore core = GetControllerCoreBySerial(IlmuSerial);
				if (core != null)
				{
					core.Unsubscribe(VarType);
					SendData(SocketID, ASYNC + "UNSUBSCRIBE:" + IlmuSerial + ":" + Variable);
				}
				else
				{
					SendData(SocketID, GONE + "ILMU SERIAL not valid");
				}
			}
		}

		/// <summary>
		/// Tokens USB, SERIAL and ALL set flags; a token with a dot is taken as the IP and any
		/// other as the port. The flags only decide whether a search runs, since the detection call
		/// receives only the IP and port. Each device found is reported as an ASYNC HW line.
		/// </summary>
		private async void Command_SearchILMUs(int SocketID, string[] commandInfo)
		{
			bool usb = false;
			bool serial = false;
			bool udp = false;
			string ip = "192.168.0.0";
			int port = 8802;

			foreach (var e in commandInfo)
			{
				if (e == "USB") usb = true;
				else if (e == "SERIAL") serial = true;
				else if (e == "ALL")
				{
					usb = true;
					serial = true;
					udp = true;
				}
				else
				{
					if (e == "SEARCH") continue;
					else if (e.Contains(".")) { ip = e; udp = true; }
					else { int.TryParse(e, out port); udp = true; }
				}
			}

			if (usb | serial | udp)
			{
				// A separate detection-mode core is created just for the search and is not added
				// to ControllerCores.
				IControllerCore svc = new item.ControllerCore.ControllerCore(ControllerCoreMode.Detection, LoggingMode.All, false, "EN");
				Dictionary<string, ConnectionInfo> found = await svc.DetectILMUHardwareAsync(new List<string>() { ip }, new List<int>() { port });
				if (found.Count > 0)
				{
					foreach (var u in found.Values)
					{
						SendData(SocketID, ASYNC + "HW:" + u.URL + ":" + u.Serial + ":" + u.Name);
					}
				}
				else
					SendData(SocketID, ASYNC + "HW NOT FOUND");
			}
		}

		/// <summary>
		/// AUTO reuses the first existing core if there is one, UDP takes an IP and optional port,
		/// and SERIAL takes a COM port name. Success is reported through the Connected event, and
		/// failure through a CONNECT failure line.
		/// </summary>
		private void Command_ConnectToILMU(int SocketID, string[] commandInfo)
		{
			try
			{
				switch (commandInfo[1])
				{
					case "AUTO":
						// With cores present and at least one connected, AUTO just answers OK.
						if (ControllerCores.Count > 0)
						{
							//already exists, let existing one connect by failsafe

							if (GetNumberofConnectedILMUs() > 0)
							{
								SendData(SocketID, SUCCESS);
							}
							else
							{
								ControllerCores[0].Connect(ComDeviceType.Usb, "192.168.0.82", 8802, "AUTO", 0);
								SendData(SocketID, SUCCESS);
							}
						}
						else
						{
							CreateNewControllerCoreConnection(SocketID, ComDeviceType.Usb, "192.168.0.82", 8802, "AUTO", 0);
						}
						break;
					case "UDP":
						if (commandInfo.Length < 3)
							throw new Exception("Format Exception");
						int UDP_Port = 8802;
						if (commandInfo.Length >= 4)
							int.TryParse(commandInfo[3], out UDP_Port);
						CreateNewControllerCoreConnection(SocketID, ComDeviceType.Ethernet, commandInfo[2], UDP_Port, "AUTO", 0);
						break;
					case "SERIAL":
						if (commandInfo.Length >= 4)
							throw new Exception("Format Exception");

						CreateNewControllerCoreConnection(SocketID, ComDeviceType.Serial, "", 0, commandInfo[2], 0);
						break;
					default:
						throw new Exception("Format Exception");
				}
			}
			catch
			{
				SendData(SocketID, BADREQUEST + "Syntax: CONNECT UDP|SERIAL|AUTO [UDPIP UDPPORT|COM PORT] - Examples: CONNECT AUTO | CONNECT UDP 192.168.0.1 8802 | CONNECT SERIAL COM0");
			}
		}

		/// <summary>
		/// Handles three cases. If no core has the serial, it was removed, so a new core is built
		/// from the URL saved at its last Connected event. A disconnected core is asked to connect
		/// again. A connected core is left alone with no reply.
		/// </summary>
		private async Task Command_ReconnectWithILMU(int SocketID, uint IlmuSerial)
		{
			var core = GetControllerCoreBySerial(IlmuSerial);
			if (core == null)
			{
				//recreate from store

				string ConnectURL = "";
				lock (ConnectionURLLocker)
				{
					if (ConnectionURLs.ContainsKey(IlmuSerial))
					{
						ConnectURL = ConnectionURLs[IlmuSerial];
					}
					else
					{
						SendData(SocketID, GONE + "ILMU SERIAL not valid");
						return;
					}
				}
				CreateNewControllerCoreConnection(SocketID, ConnectURL);
			}
			else if (!core.IsConnected)
			{
				//try reconnect (new tcp connecton)
				LogErrorCodes result = await core.ConnectAsync(ComDeviceType.None, "192.168.0.82", 8802, "AUTO", 0);
				if (result != LogErrorCodes.NoError)
					SendData(SocketID, ASYNC + "CONNECT:0000:" + FAILED + ":" + core.ConnectInfo);
			}

		}

		/// <summary>
		/// Reconnects every serial that has ever connected, awaiting each reconnect before starting
		/// the next.
		/// </summary>
		private async void Command_ReconnectAll(int SocketID)
		{
			uint[] ilmus;

			lock (ConnectionURLLocker)
			{
				ilmus = ConnectionURLs.Keys.ToArray();
			}
			foreach (var i in ilmus)
			{
				await Command_ReconnectWithILMU(SocketID, i);
			}
		}

		/// <summary>
		/// Waits for the stop device command before disconnecting, then removes the core. Its URL
		/// stays in ConnectionURLs, so RECONNECT can bring it back.
		/// </summary>
		private async void Command_DisconnectFromILMU(int SocketID, uint IlmuSerial)
		{
			IControllerCore core = GetControllerCoreBySerial(IlmuSerial);
			if (core == null)
			{
				SendData(SocketID, GONE + "ILMU SERIAL not valid");
				return;
			}
			await core.SendDeviceCommandToControllerAsync(IlmuCmd.RIMO_CMD_VER_STOP);
			await core.DisconnectAsync();
			lock (ControllerCoreLocker)
			{
				ControllerCores.Remove(core);
			}
		}

		/// <summary>
		/// The list is copied and cleared under the lock before any await. The cores are then
		/// stopped and disconnected one by one.
		/// </summary>
		private async void Command_DisconnectAll(int SocketID)
		{
			IControllerCore[] cores;
			lock (ControllerCoreLocker)
			{
				cores = ControllerCores.ToArray();
				ControllerCores.Clear();
			}
			foreach (var core in cores)
			{
				await core.SendDeviceCommandToControllerAsync(IlmuCmd.RIMO_CMD_VER_STOP);
				await core.DisconnectAsync();
			}
		}

		/// <summary>
		/// Sends the start device command; the failure reply points the user to the digital inputs.
		/// </summary>
		private async void Command_EnableILMU(int SocketID, uint IlmuSerial)
		{
			IControllerCore core = GetControllerCoreBySerial(IlmuSerial);
			if (core != null)
			{
				LogErrorCodes result = await core.SendDeviceCommandToControllerAsync(IlmuCmd.RIMO_CMD_VER_START);
				if (result == LogErrorCodes.NoError)
					SendData(SocketID, ASYNC + "ENABLE:" + IlmuSerial + ":" + SUCCESS);
				else
					SendData(SocketID, ASYNC + "ENABLE:" + IlmuSerial + ":" + FAILED + ":Check DINs allow enabling");
			}
			else
			{
				SendData(SocketID, GONE + "ILMU SERIAL not valid");
			}
		}

		/// <summary>
		/// Works on a snapshot of the list, so cores added or removed meanwhile don't disturb the
		/// loop; each core gets its own ENABLE reply.
		/// </summary>
		private async void Command_EnableAll(int SocketID)
		{
			IControllerCore[] cores;
			lock (ControllerCoreLocker)
			{
				cores = ControllerCores.ToArray();
			}
			foreach (var core in cores)
			{
				LogErrorCodes result = await core.SendDeviceCommandToControllerAsync(IlmuCmd.RIMO_CMD_VER_START);
				if (result == LogErrorCodes.NoError)
					SendData(SocketID, ASYNC + "ENABLE:" + core.SerialNumber + ":" + SUCCESS);
				else
					SendData(SocketID, ASYNC + "ENABLE:" + core.SerialNumber + ":" + FAILED + ":Check DINs allow enabling");
			}
		}

		private async void Command_DisableILMU(int SocketID, uint IlmuSerial)
		{
			IControllerCore core = GetControllerCoreBySerial(IlmuSerial);
			if (core != null)
			{
				LogErrorCodes result = await core.SendDeviceCommandToControllerAsync(IlmuCmd.RIMO_CMD_VER_STOP);
				if (result == LogErrorCodes.NoError)
					SendData(SocketID, ASYNC + "DISABLE:" + IlmuSerial + ":" + SUCCESS);
				else
					SendData(SocketID, ASYNC + "DISABLE:" + IlmuSerial + ":" + FAILED + ":" + result.ToString());
			}
			else
			{
				SendData(SocketID, GONE + "ILMU SERIAL not valid");
			}
		}

		/// <summary>
		/// Same snapshot pattern as Command_EnableAll, sending the stop device command instead.
		/// </summary>
		private async void Command_DisableAll(int SocketID)
		{
			IControllerCore[] cores;
			lock (ControllerCoreLocker)
			{
				cores = ControllerCores.ToArray();
			}
			foreach (var core in cores)
			{
				LogErrorCodes result = await core.SendDeviceCommandToControllerAsync(IlmuCmd.RIMO_CMD_VER_STOP);

				if (result == LogErrorCodes.NoError)
					SendData(SocketID, ASYNC + "DISABLE:" + core.SerialNumber + ":" + SUCCESS);
				else
					SendData(SocketID, ASYNC + "DISABLE:" + core.SerialNumber + ":" + FAILED + ":" + result.ToString());
			}
		}

		private async void Command_ResetILMU(int SocketID, uint IlmuSerial)
		{
			IControllerCore core = GetControllerCoreBySerial(IlmuSerial);
			if (core != null)
			{
				LogErrorCodes result = await core.ClearWarningsAndErrorsAsync();
				if (result == LogErrorCodes.NoError)
					SendData(SocketID, ASYNC + "RESET:" + IlmuSerial + ":" + SUCCESS);
				else
					SendData(SocketID, ASYNC + "RESET:" + IlmuSerial + ":" + FAILED + ":" + result.ToString());
			}
			else
			{
				SendData(SocketID, GONE + "ILMU SERIAL not valid");
			}
		}

		private async void Command_ResetILMUAll(int SocketID)
		{
			IControllerCore[] cores;
			lock (ControllerCoreLocker)
			{
				cores = ControllerCores.ToArray();
			}
			foreach (var core in cores)
			{
				LogErrorCodes result = await core.ClearWarningsAndErrorsAsync();
				if (result == LogErrorCodes.NoError)
					SendData(SocketID, ASYNC + "RESET:" + core.SerialNumber + ":" + SUCCESS);
				else
					SendData(SocketID, ASYNC + "RESET:" + core.SerialNumber + ":" + FAILED + ":" + result.ToString());
			}
		}

		/// <summary>
		/// Reports the usable travel range, with each software end register moved 1 mm inward.
		/// Example: raw limits 0 and 500 give 'LIMITS:serial:1.0:499.0'. The numbers use the
		/// process culture's decimal separator.
		/// </summary>
		private async void Command_LimitsILMU(int SocketID, uint IlmuSerial)
		{
			IControllerCore core = GetControllerCoreBySerial(IlmuSerial);
			if (core != null)
			{
				double swendlow = (await core.GetComObjectValueAsync<double>(ComObjectType.BAHN_SWENDE_LOW)) + 1.0;    //Koordinate des Unteren Softwareende bzw. Referenzpunktes [mm]
				double swendhigh = (await core.GetComObjectValueAsync<double>(ComObjectType.BAHN_SWENDE_HIGH)) - 1.0;  //Koordinate des Oberen Softwareende der Bahn   [mm]
				SendData(SocketID, ASYNC + "LIMITS:" + IlmuSerial + ":" + swendlow.ToString("0.0") + ":" + swendhigh.ToString("0.0"));
			}
			else
			{
				SendData(SocketID, GONE + "ILMU SERIAL not valid");
			}
		}

		/// <summary>
		/// Uses the core's current error list, so no hardware read is awaited; errors are joined
		/// with '|'.
		/// </summary>
		private void Command_ErrorsILMU(int SocketID, uint IlmuSerial)
		{
			IControllerCore core = GetControllerCoreBySerial(IlmuSerial);
			if (core != null)
			{
				var state = core.CurrentErrorCodes;
				if (state.Count > 0) SendData(SocketID, ASYNC + "ERROR:" + IlmuSerial + ":" + string.Join("|", state));
				else SendData(SocketID, ASYNC + "NOERROR:" + IlmuSerial);
			}
			else
			{
				SendData(SocketID, GONE + "ILMU SERIAL not valid");
			}
		}

		private void Command_HasErrorILMU(int SocketID, uint IlmuSerial)
		{
			IControllerCore core = GetControllerCoreBySerial(IlmuSerial);
			if (core != null)
			{
				if (core.HasError) SendData(SocketID, ASYNC + "HASERROR:" + IlmuSerial);
				else SendData(SocketID, ASYNC + "NOERROR:" + IlmuSerial);
			}
			else
			{
				SendData(SocketID, GONE + "ILMU SERIAL not valid");
			}
		}

		private async void Command_ReferenceILMU(int SocketID, uint IlmuSerial)
		{
			IControllerCore core = GetControllerCoreBySerial(IlmuSerial);
			if (core != null)
			{
				LogErrorCodes result = await core.StartReferencingAsync(ReferenceDirection.RIMO_PLUS, true);
				if (result == LogErrorCodes.NoError)
					SendData(SocketID, ASYNC + "REF:" + IlmuSerial + ":" + SUCCESS);
				else
					SendData(SocketID, ASYNC + "REF:" + IlmuSerial + ":" + FAILED + ":" + result.ToString());
			}
			else
			{
				SendData(SocketID, GONE + "ILMU SERIAL not valid");
			}
		}

		private async void Command_ReferenceILMUAll(int SocketID)
		{
			IControllerCore[] cores;
			lock (ControllerCoreLocker)
			{
				cores = ControllerCores.ToArray();
			}
			foreach (var core in cores)
			{
				LogErrorCodes result = await core.StartReferencingAsync(ReferenceDirection.RIMO_PLUS, true);
				if (result == LogErrorCodes.NoError)
					SendData(SocketID, ASYNC + "REF:" + core.SerialNumber + ":" + SUCCESS);
				else
					SendData(SocketID, ASYNC + "REF:" + core.SerialNumber + ":" + FAILED + ":" + result.ToString());
			}
		}

		/// <summary>
		/// Lists only connected cores, space-separated after the OK line; with none connected the
		/// reply is just the OK line.
		/// </summary>
		private void Command_ListILMU(int SocketID)
		{
			string Answer = SUCCESS + "\r\n";
			lock (ControllerCoreLocker)
			{
				foreach (var core in ControllerCores.Where(x => x.IsConnected))
				{
					Answer += core.SerialNumber + " ";
				}
			}
			SendData(SocketID, Answer);
		}

		/// <summary>
		/// Maps a fraction 0..1 onto the range between the software ends, each moved 1 mm inward,
		/// and sends an auto-position move. Example: raw ends 0 and 501 give 1..500, so 0.5 targets
		/// 250.5 mm. Out-of-range fractions are clamped and the move still runs, but the reply says
		/// FAILED with 'Clamped to hardware limits'.
		/// </summary>
		private async Task Command_MoveTo(int SocketID, uint IlmuSerial, double Position, double Speed, double Accel, PositioningMode mode)
		{
			IControllerCore core = GetControllerCoreBySerial(IlmuSerial);
			if (core != null)
			{
				double swendlow = (await core.GetComObjectValueAsync<double>(ComObjectType.BAHN_SWENDE_LOW)) + 1.0;    //Koordinate des Unteren Softwareende bzw. Referenzpunktes [mm]
				double swendhigh = (await core.GetComObjectValueAsync<double>(ComObjectType.BAHN_SWENDE_HIGH)) - 1.0;  //Koordinate des Oberen Softwareende der Bahn   [mm]
				double endpos = (Math.Min(1.0, Math.Max(0.0, Position))) * (swendhigh - swendlow) + swendlow;
				LogErrorCodes result = await core.SendMovementCommandToControllerAsync(MovementMode.MoveAutoPos, endpos, Speed, Accel, mode, true);
				if (result == LogErrorCodes.NoError)
				{
					if (Position < 0.0 || Position > 1.0)
						SendData(SocketID, ASYNC + "MOVETO:" + IlmuSerial + ":" + FAILED + ":Clamped to hardware limits");
					else
						SendData(SocketID, ASYNC + "MOVETO:" + IlmuSerial + ":" + SUCCESS);

				}
				else
					SendData(SocketID, ASYNC + "MOVETO:" + IlmuSerial + ":" + FAILED + ":" + result.ToString());
			}
			else
			{
				SendData(SocketID, GONE + "ILMU SERIAL not valid");
			}
		}

		/// <summary>
		/// Same as Command_MoveTo, but the position is in mm and is clamped directly to the
		/// narrowed range. Example: with 1..500, a request for 600 moves to 500 and reports the
		/// clamp. Replies also use the MOVETO tag.
		/// </summary>
		private async void Command_MoveToMM(int SocketID, uint IlmuSerial, double Position, double Speed, double Accel, PositioningMode mode)
		{
			IControllerCore core = GetControllerCoreBySerial(IlmuSerial);
			if (core != null)
			{
				double swendlow = (await core.GetComObjectValueAsync<double>(ComObjectType.BAHN_SWENDE_LOW)) + 1.0;    //Koordinate des Unteren Softwareende bzw. Referenzpunktes [mm]
				double swendhigh = (await core.GetComObjectValueAsync<double>(ComObjectType.BAHN_SWENDE_HIGH)) - 1.0;  //Koordinate des Oberen Softwareende der Bahn   [mm]
				double endpos = Math.Min(swendhigh, Math.Max(swendlow, Position));
				LogErrorCodes result = await core.SendMovementCommandToControllerAsync(MovementMode.MoveAutoPos, endpos, Speed, Accel, mode, true);
				if (result == LogErrorCodes.NoError)
				{
					if (endpos != Position)
						SendData(SocketID, ASYNC + "MOVETO:" + IlmuSerial + ":" + FAILED + ":Clamped to hardware limits");
					else
						SendData(SocketID, ASYNC + "MOVETO:" + IlmuSerial + ":" + SUCCESS);

				}
				else
					SendData(SocketID, ASYNC + "MOVETO:" + IlmuSerial + ":" + FAILED + ":" + result.ToString());
			}
			else
			{
				SendData(SocketID, GONE + "ILMU SERIAL not valid");
			}
		}

		private async void Command_MoveToWaypoint(int SocketID, uint IlmuSerial, int WP)
		{
			IControllerCore core = GetControllerCoreBySerial(IlmuSerial);
			if (core != null)
			{
				// The waypoint index travels in the position argument, clamped to 0..255, while
				// speed and accel are passed as 0.
				LogErrorCodes result = await core.SendMovementCommandToControllerAsync(MovementMode.MovePositionsReg, Math.Min(255, Math.Max(0, WP)), 0, 0, PositioningMode.RIMO_AUTO_POS_MODE_IGNORE, true);
				if (result == LogErrorCodes.NoError)
					SendData(SocketID, ASYNC + "MOVETOWP:" + IlmuSerial + ":" + SUCCESS);
				else
					SendData(SocketID, ASYNC + "MOVETOWP:" + IlmuSerial + ":" + FAILED + ":" + result.ToString());
			}
			else
			{
				SendData(SocketID, GONE + "ILMU SERIAL not valid");
			}
		}

		private async void Command_StopMovement(int SocketID, uint IlmuSerial)
		{
			IControllerCore core = GetControllerCoreBySerial(IlmuSerial);
			if (core != null)
			{
				// Stops by sending MoveOff with all motion parameters zero.
				LogErrorCodes result = await core.SendMovementCommandToControllerAsync(MovementMode.MoveOff, 0, 0, 0, PositioningMode.RIMO_AUTO_POS_MODE_IGNORE, true);
				if (result == LogErrorCodes.NoError)
					SendData(SocketID, ASYNC + "STOP:" + IlmuSerial + ":" + SUCCESS);
				else
					SendData(SocketID, ASYNC + "STOP:" + IlmuSerial + ":" + FAILED + ":" + result.ToString());
			}
			else
			{
				SendData(SocketID, GONE + "ILMU SERIAL not valid");
			}
		}

		private async void Command_MoveBack(int SocketID, uint IlmuSerial)
		{
			IControllerCore core = GetControllerCoreBySerial(IlmuSerial);
			if (core != null)
			{
				// MOVEBACK uses MoveJogLinear and replies with a JOGBACK tag; MOVEFWD below uses
				// MoveJogRotativ and JOGFWD.
				LogErrorCodes result = await core.SendMovementCommandToControllerAsync(MovementMode.MoveJogLinear, 0, 0, 0, PositioningMode.RIMO_AUTO_POS_MODE_IGNORE, true);
				if (result == LogErrorCodes.NoError)
					SendData(SocketID, ASYNC + "JOGBACK:" + IlmuSerial + ":" + SUCCESS);
				else
					SendData(SocketID, ASYNC + "JOGBACK:" + IlmuSerial + ":" + FAILED + ":" + result.ToString());
			}
			else
			{
				SendData(SocketID, GONE + "ILMU SERIAL not valid");
			}
		}

		private async void Command_MoveFwd(int SocketID, uint IlmuSerial)
		{
			IControllerCore core = GetControllerCoreBySerial(IlmuSerial);
			if (core != null)
			{
				LogErrorCodes result = await core.SendMovementCommandToControllerAsync(MovementMode.MoveJogRotativ, 0, 0, 0, PositioningMode.RIMO_AUTO_POS_MODE_IGNORE, true);
				if (result == LogErrorCodes.NoError)
					SendData(SocketID, ASYNC + "JOGFWD:" + IlmuSerial + ":" + SUCCESS);
				else
					SendData(SocketID, ASYNC + "JOGFWD:" + IlmuSerial + ":" + FAILED + ":" + result.ToString());
			}
			else
			{
				SendData(SocketID, GONE + "ILMU SERIAL not valid");
			}
		}

		//move iteratively because there might be different limits
		private async void Command_MovePortal(int socketID, Dictionary<uint, double> positions, double speed, double accel, PositioningMode mode)
		{
			// First pass: for each connected axis, read the actual position and limits, then
			// compute the distance and its travel time at full speed, keeping the longest. Second
			// pass: give each axis the speed that makes its move take that same time, so all axes
			// arrive together. Example: with accel 3000 and speed 100, 200 mm takes 2.033 s, and a
			// 100 mm axis then gets about 49.6.
			double LongestTime = 0;
			double posactual = 0;
			double NeededTime = 0;
			double NeededSpeed = 0;
			double swendlow = 0;
			double swendhigh = 0;
			double endpos = 0;
			double distance = 0;

			Dictionary<uint, double> Distance = new Dictionary<uint, double>();

			foreach (var Pos in positions)
			{
				IControllerCore core = GetControllerCoreBySerial(Pos.Key);
				if (core != null && core.IsConnected)
				{
					posactual = await core.GetComObjectValueAsync<double>(ComObjectType.POSACTUAL);  //Aktuelle Position im Scanner     [mm]
					swendlow = (await core.GetComObjectValueAsync<double>(ComObjectType.BAHN_SWENDE_LOW)) + 1.0;    //Koordinate des Unteren Softwareende bzw. Referenzpunktes [mm]
					swendhigh = (await core.GetComObjectValueAsync<double>(ComObjectType.BAHN_SWENDE_HIGH)) - 1.0;  //Koordinate des Oberen Softwareende der Bahn   [mm]
					// Same fraction-to-mm mapping as Command_MoveTo, needed here only to measure
					// the distance.
					endpos = (Math.Min(1.0, Math.Max(0.0, Pos.Value))) * (swendhigh - swendlow) + swendlow;
					distance = Math.Abs(posactual - endpos);
					Distance[Pos.Key] = distance;
					// The current velocity is passed as 0, so each axis is treated as starting
					// from rest.
					NeededTime = GetEstimatedTimeToMove(speed, 0.0, accel, distance);
					if (NeededTime > LongestTime) LongestTime = NeededTime;
				}
			}
			foreach (var Pos in positions)
			{
				IControllerCore core = GetControllerCoreBySerial(Pos.Key);
				// Axes skipped in the first pass, because they are unknown or disconnected, have
				// no distance and are not moved.
				if (core != null && Distance.ContainsKey(Pos.Key))
				{
					distance = Distance[Pos.Key];
					NeededSpeed = GetNeededVelocity(LongestTime, 0.0, accel, distance);
					// Command_MoveTo is started without awaiting, so all axes get their commands
					// in quick succession; it re-reads the limits and converts the fraction again.
					Command_MoveTo(socketID, Pos.Key, Pos.Value, NeededSpeed, accel, mode);
				}
			}
		}

		/// <summary>
		/// Writes one waypoint through SetPositionAsync and reports SETWP success or the error
		/// code.
		/// </summary>
		private async Task Command_SetPos(int SocketID, uint IlmuSerial, int WPIndex, double Position, double Speed, double Accel, PositioningMode mode, int Successor1, int Successor2)
		{
			IControllerCore core = GetControllerCoreBySerial(IlmuSerial);
			if (core != null)
			{
				LogErrorCodes result = await core.SetPositionAsync(WPIndex, mode, Position, Speed, Accel, 5.0, Successor1, Successor2, 0.0);
				if (result == LogErrorCodes.NoError)
					SendData(SocketID, ASYNC + "SETWP:" + IlmuSerial + ":" + SUCCESS);
				else
					SendData(SocketID, ASYNC + "SETWP:" + IlmuSerial + ":" + FAILED + ":" + result.ToString());
			}
			else
			{
				SendData(SocketID, GONE + "ILMU SERIAL not valid");
			}
		}

		/// <summary>
		/// Reads a waypoint and formats its numbers with the invariant culture and one decimal; the
		/// mode is mapped back to the letters SETWP accepts, with PUSH shown as R.
		/// </summary>
		private async Task Command_GetPos(int SocketID, uint IlmuSerial, int WPIndex)
		{
			IControllerCore core = GetControllerCoreBySerial(IlmuSerial);
			if (core != null)
			{
				PositionInfo waypoint = await core.ReadPositionAsync(WPIndex);
				string mode = "A";
				if (waypoint.PosMode == PositioningMode.RIMO_AUTO_POS_MODE_IGNORE)
					mode = "I";
				else if (waypoint.PosMode == PositioningMode.RIMO_AUTO_POS_MODE_PUSH)
					mode = "R";
				SendData(SocketID, ASYNC + "GETWP:" + waypoint.Index + ":" + waypoint.Endpos.ToString("0.0", CultureInfo.InvariantCulture) + ":" + waypoint.Speed.ToString("0.0", CultureInfo.InvariantCulture) + ":" + waypoint.Accel.ToString("0.0", CultureInfo.InvariantCulture) + ":" + mode + ":" + waypoint.Successor1 + ":" + waypoint.Successor2);
			}
			else
			{
				SendData(SocketID, GONE + "ILMU SERIAL not valid");
			}
		}

		/// <summary>
		/// Called when ENDSCRIPT arrives. LoadScript returns errors keyed by line number. If there
		/// are any, they are listed and nothing starts; otherwise the stored script is echoed back
		/// and started.
		/// </summary>
		private void Command_StartScript(int SocketID, uint IlmuSerial, string script)
		{
			IControllerCore core = GetControllerCoreBySerial(IlmuSerial);
			if (core != null)
			{

				Dictionary<int, string> ScriptErrors = core.LoadScript(script);

				if (ScriptErrors.Count > 0)
				{
					string ErrorList = "";
					foreach (var e in ScriptErrors)
					{
						ErrorList += "Line " + e.Key + ": " + e.Value + "\r\n";
					}
					SendData(SocketID, FAILED + ":SCRIPT ERRORS\r\n" + ErrorList + "----- SCRIPT ERRORS END -----");
				}
				else
				{
					SendData(SocketID, SUCCESS + " uploaded to ILMU: " + IlmuSerial + "\r\n----- SCRIPT START -----\r\n" + core.GetScript() + "----- SCRIPT END -----");
					core.StartScript();
				}
			}
			else
			{
				SendData(SocketID, GONE + "ILMU SERIAL not valid");
			}
		}

		/// <summary>
		/// Sends a script signal with Source 0 and key SIGNAL; no reply is sent in either case.
		/// </summary>
		private void Command_SignalILMU(int SocketID, uint ILMUSerial, int SignalID)
		{
			IControllerCore core = GetControllerCoreBySerial(ILMUSerial);
			if (core != null)
			{
				core.SendScriptSignal(new ScriptSignal() { Destination = ILMUSerial, Source = 0, Key = "SIGNAL", Value = SignalID });
			}
		}

		/// <summary>
		/// Starts the script already loaded in the core, without sending a reply.
		/// </summary>
		private void Command_ExecuteScript(int SocketID, uint ILMUSerial)
		{
			IControllerCore core = GetControllerCoreBySerial(ILMUSerial);
			if (core != null)
			{
				core.StartScript();
			}
		}

		#endregion
		#region Core Event Handlers

		/// <summary>
		/// Builds a ConnectionURL from the parameters and reuses a matching core if one exists.
		/// Otherwise it creates a daemon-mode core, wires its events and adds it to the list before
		/// connecting, so events raised during the connect are already handled and lookups can find
		/// the core. Success is reported through ControllerCore_Connected; only failure is answered
		/// here, with serial 0000.
		/// </summary>
		private async void CreateNewControllerCoreConnection(int SocketID, ComDeviceType ConnectMethod = ComDeviceType.Usb, string UDP_IPAddress = "192.168.0.82", int UDP_Port = 8802, string COMPort = "AUTO", int USBIndex = 0)
		{
			ConnectionURL c = new ConnectionURL() { ConnectMethod = ConnectMethod, IP = UDP_IPAddress, Port = UDP_Port, COMPort = COMPort, USBIndex = USBIndex };

			//bevor creation, dermine if the index exists already, if existing call connect
			IControllerCore found = GetControllerCoreByConnectInfo(c);
			if (found != null)
			{
				LogErrorCodes result = await found.ConnectAsync(c.ToString());
				if (result != LogErrorCodes.NoError)
					SendData(SocketID, ASYNC + "CONNECT:0000:" + FAILED + ":" + c.ToString());
				return;
			}

			IControllerCore core = new item.ControllerCore.ControllerCore(ControllerCoreMode.LocalDaemon, LoggingMode.All, false, "EN");
			core.Connected += ControllerCore_Connected;
			core.Disconnected += ControllerCore_Disconnected;
			core.LogMessage += ControllerCore_LogMessage;
			core.RegisterChanged += ControllerCore_RegisterChanged;
			core.ErrorsReported += ControllerCore_ErrorStatusChanged;
			core.ScriptSignal += ControllerCore_ScriptSignal;
			core.LogScriptOutput += ControllerCore_LogScriptOutput;

			lock (ControllerCoreLocker)
			{
				ControllerCores.Add(core);
			}
			LogErrorCodes result2 = await core.ConnectAsync(c.ToString());
			if (result2 != LogErrorCodes.NoError)
				SendData(SocketID, ASYNC + "CONNECT:0000:" + FAILED + ":" + c.ToString());
		}

		/// <summary>
		/// Same as the overload above, but connects with a stored URL string and skips the reuse
		/// check; RECONNECT uses it after a core was removed.
		/// </summary>
		private async void CreateNewControllerCoreConnection(int SocketID, string ConnectURL)
		{
			IControllerCore core = new item.ControllerCore.ControllerCore(ControllerCoreMode.LocalDaemon, LoggingMode.All, false, "EN");
			core.Connected += ControllerCore_Connected;
			core.Disconnected += ControllerCore_Disconnected;
			core.LogMessage += ControllerCore_LogMessage;
			core.RegisterChanged += ControllerCore_RegisterChanged;
			core.ErrorsReported += ControllerCore_ErrorStatusChanged;
			core.ScriptSignal += ControllerCore_ScriptSignal;
			core.LogScriptOutput += ControllerCore_LogScriptOutput;
			lock (ControllerCoreLocker)
			{
				ControllerCores.Add(core);
			}
			LogErrorCodes result = await core.ConnectAsync(ConnectURL);
			if (result != LogErrorCodes.NoError)
				SendData(SocketID, ASYNC + "CONNECT:0000:" + FAILED + ":" + ConnectURL);

		}

		private void ControllerCore_LogMessage(IControllerCore sender, LogMessageEventArgs e)
		{
			LogEvent(e.Message, e.EventType, 0, true, e.Exception);
		}

		/// <summary>
		/// Broadcast to every client, while the core stays in ControllerCores.
		/// </summary>
		private void ControllerCore_Disconnected(IControllerCore sender)
		{
			SendDataToAll(ASYNC + "DISCONNECTED:" + sender.SerialNumber + ":" + SUCCESS);
		}

		/// <summary>
		/// Broadcasts the serial and records the connection URL under it, overwriting any earlier
		/// entry for that serial.
		/// </summary>
		private void ControllerCore_Connected(IControllerCore sender)
		{
			//Connected means valid serial number in this application

			uint Serial = sender.SerialNumber;
			SendDataToAll(ASYNC + "CONNECT:" + Serial + ":" + SUCCESS);
			lock (ConnectionURLLocker)
			{
				ConnectionURLs[Serial] = sender.ConnectInfo.ToString();
			}

		}
		/// <summary>
		/// Throttles polled values: a change is broadcast only if nothing for that serial and
		/// register was sent within IntervalInMS. Example: with 50 ms, changes arriving 20 ms apart
		/// go out at most about every 50 ms, and the others are dropped, not queued.
		/// </summary>
		private void ControllerCore_RegisterChanged(IControllerCore sender, ComObjectValue e)
		{

			SubscriptionRequestEx CurrentSubscription;
			lock (SubscriptionsLocker)
			{
				CurrentSubscription = Subscriptions.Where(x => x.ComObject == e.ID && x.IlmuSerial == sender.SerialNumber).FirstOrDefault();
			}
			if (CurrentSubscription != null)
			{
				if ((DateTime.UtcNow - CurrentSubscription.LastUpdated).TotalMilliseconds > CurrentSubscription.IntervalInMS)
				{
					CurrentSubscription.LastUpdated = DateTime.UtcNow;
					switch (e.ID)
					{
						case ComObjectType.AXISTYPE:
							AxisType axis = (AxisType)e.GetValue<int>();
							SendDataToAll(ASYNC + "V:" + sender.SerialNumber + ":" + e.Name + ":" + axis.ToString());
							break;
						case ComObjectType.BetriebsArt:
							BetriebsArt bet = (BetriebsArt)e.GetValue<uint>();
							SendDataToAll(ASYNC + "V:" + sender.SerialNumber + ":" + e.Name + ":" + bet.ToString());
							break;
						case ComObjectType.STATUSWORD:
							StatusWord sw = (StatusWord)e.GetValue<uint>();
							SendDataToAll(ASYNC + "V:" + sender.SerialNumber + ":" + e.Name + ":" + sw.ToString());
							break;
						default:
							SendDataToAll(ASYNC + "V:" + sender.SerialNumber + ":" + e.Name + ":" + e.GetValue_String());
							break;
					}
				}
			}

		}

		/// <summary>
		/// Attached only by SUBSCRIBE MOVEMENTSTATUS; it takes the concrete ControllerCore type.
		/// </summary>
		private void ControllerCore_MovementStatusChanged(item.ControllerCore.ControllerCore sender)
		{
			SendDataToAll(ASYNC + "V:" + sender.SerialNumber + ":" + "MOVEMENTSTATUS" + ":" + sender.MovementStatus.ToString());
		}

		/// <summary>
		/// Attached for every new core and re-attached by SUBSCRIBE ERRORS; an empty list is
		/// reported as NOERROR.
		/// </summary>
		private void ControllerCore_ErrorStatusChanged(IControllerCore sender, List<string> errors)
		{
			if (errors.Count > 0) SendDataToAll(ASYNC + "ERROR:" + sender.SerialNumber + ":" + string.Join("|", errors));
			else SendDataToAll(ASYNC + "NOERROR:" + sender.SerialNumber);
		}

		private void ControllerCore_LogScriptOutput(IControllerCore sender, LogMessageEventArgs e)
		{
			SendDataToAll(ASYNC + "SCRIPT:" + sender.SerialNumber + ":" + e.Message);
		}

		/// <summary>
		/// Echoes the signal through SendData with socket ID -1, then routes it. Destination 0 goes
		/// to every core, including the sender; any other value goes only to the core with that
		/// serial.
		/// </summary>
		private void ControllerCore_ScriptSignal(IControllerCore sender, ScriptSignal e)
		{
			SendData(-1, ASYNC + "SCRIPT:" + sender.SerialNumber + ":" + e.Destination + ":" + e.Key + ":" + ((e.Value == null) ? "NULL" : e.Value.ToString()));
			if (e.Destination == 0)
			{
				lock (ControllerCoreLocker)
				{
					foreach (var core in ControllerCores)
					{
						core.SendScriptSignal(e);
					}
				}
			}
			else
			{
				IControllerCore core = GetControllerCoreBySerial(e.Destination);
				if (core != null)
				{
					core.SendScriptSignal(e);
				}
			}
		}

		#endregion

		/// <summary>
		/// Adds the serial and the time of the last broadcast to a SubscriptionRequest, so one
		/// daemon-wide list can throttle each device separately.
		/// </summary>
		public class SubscriptionRequestEx : SubscriptionRequest
		{
			/// <summary>
			/// Starts at DateTime's default value, so the first change is always broadcast.
			/// </summary>
			public DateTime LastUpdated;
			public uint IlmuSerial;
		}
	}
}
