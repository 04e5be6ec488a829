// Stand-in for the outside item.ControllerCore driver library: a plain simulation of one ILMU axis.
// The attached axes are read from SimulatedAxes.txt beside this assembly; nothing is sent over any network.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using item.Logger;

namespace item.ControllerCore
{
	public partial class ControllerCore : IControllerCore
	{
		private const double JogSpeed = 50.0;

		public event ControllerCoreEventHandler Connected;
		public event ControllerCoreEventHandler Disconnected;
		public event LogMessageHandler LogMessage;
		public event RegisterChangedHandler RegisterChanged;
		public event ErrorsReportedHandler ErrorsReported;
		public event MovementStatusChangedHandler MovementStatusChanged;

		private readonly object Locker = new object();
		private Timer ReadTimer;
		private DateTime LastTick;
		private int ReadInterval = 100;
		private string Name = "";
		private double Stroke;
		private bool Enabled;
		private bool Referenced;
		private double Position;
		private double Target;
		private double Speed;
		private bool WasMoving;
		private readonly Queue<(double Position, double Speed)> QueuedMoves = new Queue<(double, double)>();
		private readonly List<string> Errors = new List<string>();
		private readonly PositionInfo[] Waypoints = new PositionInfo[256];
		private readonly HashSet<ComObjectType> Subscribed = new HashSet<ComObjectType>();

		public ControllerCore(ControllerCoreMode Mode, LoggingMode Logging, bool UseCache, string Language)
		{
		}

		public bool IsConnected { get; private set; }
		public uint SerialNumber { get; private set; }
		public ConnectionURL ConnectInfo { get; private set; }

		public string MovementStatus
		{
			get { lock (Locker) { return IsMoving ? "MOVING" : "STOPPED"; } }
		}

		private bool IsMoving
		{
			get { return Position != Target || QueuedMoves.Count > 0; }
		}

		public int AlwaysReadInterval
		{
			get { return ReadInterval; }
			set
			{
				ReadInterval = value;
				ReadTimer?.Change(value, value);
			}
		}

		public List<string> CurrentErrorCodes
		{
			get { lock (Locker) { return new List<string>(Errors); } }
		}

		public bool HasError
		{
			get { lock (Locker) { return Errors.Count > 0; } }
		}

		#region Connection

		private class SimulatedAxis
		{
			public uint Serial;
			public string Name;
			public double Stroke;
			public ConnectionURL URL;
		}

		private static List<SimulatedAxis> LoadAxes()
		{
			string path = Path.Combine(Path.GetDirectoryName(typeof(ControllerCore).Assembly.Location), "SimulatedAxes.txt");
			List<SimulatedAxis> axes = new List<SimulatedAxis>();
			foreach (string line in File.ReadAllLines(path))
			{
				string[] f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (f.Length < 5 || line.StartsWith("#"))
					continue;
				axes.Add(new SimulatedAxis()
				{
					Serial = uint.Parse(f[0]),
					Name = f[1],
					Stroke = double.Parse(f[2], CultureInfo.InvariantCulture),
					URL = ConnectionURL.Parse((f[3] == "UDP" ? "Ethernet" : f[3]) + "/" + string.Join("/", f.Skip(4)))
				});
			}
			return axes;
		}

		public LogErrorCodes Connect(ComDeviceType ConnectMethod, string UDP_IPAddress, int UDP_Port, string COMPort, int USBIndex)
		{
			if (ConnectMethod == ComDeviceType.None)
				return Connect(ConnectInfo);
			return Connect(new ConnectionURL() { ConnectMethod = ConnectMethod, IP = UDP_IPAddress, Port = UDP_Port, COMPort = COMPort, USBIndex = USBIndex });
		}

		public Task<LogErrorCodes> ConnectAsync(ComDeviceType ConnectMethod, string UDP_IPAddress, int UDP_Port, string COMPort, int USBIndex)
		{
			return Task.FromResult(Connect(ConnectMethod, UDP_IPAddress, UDP_Port, COMPort, USBIndex));
		}

		public Task<LogErrorCodes> ConnectAsync(string ConnectURL)
		{
			return Task.FromResult(Connect(ConnectionURL.Parse(ConnectURL)));
		}

		private LogErrorCodes Connect(ConnectionURL URL)
		{
			if (URL == null)
				return LogErrorCodes.DeviceNotFound;
			ConnectInfo = URL;
			SimulatedAxis axis = LoadAxes().Find(x => x.URL == URL);
			if (axis == null)
				return LogErrorCodes.DeviceNotFound;
			lock (Locker)
			{
				SerialNumber = axis.Serial;
				Name = axis.Name;
				Stroke = axis.Stroke;
				IsConnected = true;
				LastTick = DateTime.UtcNow;
				if (ReadTimer == null)
					ReadTimer = new Timer(Tick, null, ReadInterval, ReadInterval);
			}
			Connected?.Invoke(this);
			return LogErrorCodes.NoError;
		}

		public void Disconnect()
		{
			lock (Locker)
			{
				IsConnected = false;
				ReadTimer?.Dispose();
				ReadTimer = null;
				Halt();
			}
			Disconnected?.Invoke(this);
		}

		public Task DisconnectAsync()
		{
			Disconnect();
			return Task.CompletedTask;
		}

		public Task<Dictionary<string, ConnectionInfo>> DetectILMUHardwareAsync(List<string> IPAddresses, List<int> Ports)
		{
			Dictionary<string, ConnectionInfo> found = new Dictionary<string, ConnectionInfo>();
			foreach (SimulatedAxis axis in LoadAxes())
			{
				if (axis.URL.ConnectMethod != ComDeviceType.Ethernet || (IPAddresses.Contains(axis.URL.IP) && Ports.Contains(axis.URL.Port)))
					found[axis.URL.ToString()] = new ConnectionInfo() { URL = axis.URL, Serial = axis.Serial, Name = axis.Name };
			}
			return Task.FromResult(found);
		}

		#endregion

		#region Commands and movement

		public Task<LogErrorCodes> SendDeviceCommandToControllerAsync(IlmuCmd Command)
		{
			lock (Locker)
			{
				if (!IsConnected)
					return Task.FromResult(LogErrorCodes.NotConnected);
				Enabled = Command == IlmuCmd.RIMO_CMD_VER_START;
				if (!Enabled)
					Halt();
			}
			return Task.FromResult(LogErrorCodes.NoError);
		}

		public Task<LogErrorCodes> StartReferencingAsync(ReferenceDirection Direction, bool Wait)
		{
			lock (Locker)
			{
				if (!IsConnected)
					return Task.FromResult(LogErrorCodes.NotConnected);
				if (!Enabled)
					return Task.FromResult(LogErrorCodes.NotEnabled);
				QueuedMoves.Clear();
				Position = Target = 0.0;
				Referenced = true;
			}
			return Task.FromResult(LogErrorCodes.NoError);
		}

		public Task<LogErrorCodes> SendMovementCommandToControllerAsync(MovementMode Mode, double Position, double Speed, double Accel, PositioningMode PosMode, bool Wait)
		{
			LogErrorCodes result = LogErrorCodes.NoError;
			string error = null;
			lock (Locker)
			{
				if (!IsConnected)
					result = LogErrorCodes.NotConnected;
				else if (Mode == MovementMode.MoveOff)
					Halt();
				else if (!Enabled)
				{
					result = LogErrorCodes.NotEnabled;
					error = "Axis not enabled";
				}
				else if (!Referenced)
				{
					result = LogErrorCodes.NotReferenced;
					error = "Axis not referenced";
				}
				else if (Mode == MovementMode.MoveAutoPos)
					result = Move(Position, Speed, PosMode);
				else if (Mode == MovementMode.MovePositionsReg)
				{
					int index = (int)Position;
					if (index < 0 || index > 255)
						result = LogErrorCodes.InvalidWaypoint;
					else
					{
						PositionInfo waypoint = Waypoints[index] ?? new PositionInfo() { Index = index };
						result = Move(waypoint.Endpos, waypoint.Speed, waypoint.PosMode);
					}
				}
				else
					result = Move(Mode == MovementMode.MoveJogLinear ? 0.0 : Stroke, JogSpeed, PositioningMode.RIMO_AUTO_POS_MODE_PUSH);

				if (error != null)
					Errors.Add(error);
			}
			if (error != null)
			{
				LogMessage?.Invoke(this, new LogMessageEventArgs() { Message = "ILMU " + SerialNumber + ": " + error, EventType = LogType.Warning });
				ErrorsReported?.Invoke(this, CurrentErrorCodes);
			}
			return Task.FromResult(result);
		}

		// Called with Locker held.
		private LogErrorCodes Move(double EndPos, double MoveSpeed, PositioningMode PosMode)
		{
			bool running = IsMoving;
			if (running && PosMode == PositioningMode.RIMO_AUTO_POS_MODE_IGNORE)
				return LogErrorCodes.NoError;
			if (MoveSpeed <= 0.0 && EndPos != Position)
				return LogErrorCodes.NoSpeed;
			if (running && PosMode == PositioningMode.RIMO_AUTO_POS_MODE_APPEND)
			{
				QueuedMoves.Enqueue((EndPos, MoveSpeed));
				return LogErrorCodes.NoError;
			}
			QueuedMoves.Clear();
			Target = EndPos;
			Speed = MoveSpeed;
			return LogErrorCodes.NoError;
		}

		// Called with Locker held.
		private void Halt()
		{
			QueuedMoves.Clear();
			Target = Position;
		}

		public Task<LogErrorCodes> ClearWarningsAndErrorsAsync()
		{
			lock (Locker)
			{
				Errors.Clear();
			}
			ErrorsReported?.Invoke(this, new List<string>());
			return Task.FromResult(LogErrorCodes.NoError);
		}

		public Task<LogErrorCodes> SetPositionAsync(int Index, PositioningMode PosMode, double Endpos, double Speed, double Accel, double Decel, int Successor1, int Successor2, double Delay)
		{
			if (Index < 0 || Index > 255)
				return Task.FromResult(LogErrorCodes.InvalidWaypoint);
			lock (Locker)
			{
				Waypoints[Index] = new PositionInfo() { Index = Index, PosMode = PosMode, Endpos = Endpos, Speed = Speed, Accel = Accel, Successor1 = Successor1, Successor2 = Successor2 };
			}
			return Task.FromResult(LogErrorCodes.NoError);
		}

		public Task<PositionInfo> ReadPositionAsync(int Index)
		{
			lock (Locker)
			{
				return Task.FromResult(Waypoints[Index] ?? new PositionInfo() { Index = Index });
			}
		}

		/// <summary>
		/// Runs every AlwaysReadInterval ms: moves the axis and reports its registers.
		/// </summary>
		private void Tick(object state)
		{
			bool statusChanged;
			List<ComObjectType> report = new List<ComObjectType>() { ComObjectType.POSACTUAL, ComObjectType.SPEEDACTUAL, ComObjectType.SOLL_POSITION };
			lock (Locker)
			{
				DateTime now = DateTime.UtcNow;
				double step = Speed * (now - LastTick).TotalSeconds;
				LastTick = now;
				if (Position == Target && QueuedMoves.Count > 0)
					(Target, Speed) = QueuedMoves.Dequeue();
				// A move starts at the tick after the one that reports it.
				if (WasMoving)
					Position = Math.Abs(Target - Position) <= step ? Target : Position + Math.Sign(Target - Position) * step;
				statusChanged = WasMoving != IsMoving;
				WasMoving = IsMoving;
				report.AddRange(Subscribed);
			}
			if (statusChanged)
				MovementStatusChanged?.Invoke(this);
			foreach (ComObjectType register in report)
				RegisterChanged?.Invoke(this, Read(register));
		}

		#endregion

		#region Registers

		private ComObjectValue Read(ComObjectType ComObject)
		{
			object value;
			lock (Locker)
			{
				StatusWord status = (Enabled ? StatusWord.Enabled : StatusWord.None) | (Referenced ? StatusWord.Referenced : StatusWord.None) | (IsMoving ? StatusWord.Moving : StatusWord.None) | (Errors.Count > 0 ? StatusWord.Error : StatusWord.None);
				switch (ComObject)
				{
					case ComObjectType.POSACTUAL: value = Position; break;
					case ComObjectType.SPEEDACTUAL: value = IsMoving ? Speed : 0.0; break;
					case ComObjectType.SOLL_POSITION: value = Target; break;
					case ComObjectType.BAHN_SWENDE_LOW: value = 0.0; break;
					case ComObjectType.BAHN_SWENDE_HIGH: value = Stroke; break;
					case ComObjectType.STATUSWORD: value = (uint)status; break;
					case ComObjectType.BetriebsArt: value = (uint)(Enabled ? BetriebsArt.Positioning : BetriebsArt.Off); break;
					case ComObjectType.AXISTYPE: value = (int)AxisType.Linear; break;
					case ComObjectType.NAME: value = Name; break;
					case ComObjectType.MOVEMENTSTATUS: value = MovementStatus; break;
					case ComObjectType.ERRORS: value = string.Join("|", Errors); break;
					default: value = 0; break;
				}
			}
			return new ComObjectValue() { ID = ComObject, Value = value };
		}

		public Task<ComObjectValue> GetComObjectAsync(ComObjectType ComObject)
		{
			return Task.FromResult(Read(ComObject));
		}

		public Task<T> GetComObjectValueAsync<T>(ComObjectType ComObject)
		{
			return Task.FromResult(Read(ComObject).GetValue<T>());
		}

		public void Subscribe(SubscriptionRequest Request)
		{
			lock (Locker)
			{
				Subscribed.Add(Request.ComObject);
			}
		}

		public void Unsubscribe(ComObjectType ComObject)
		{
			lock (Locker)
			{
				Subscribed.Remove(ComObject);
			}
		}

		#endregion
	}
}
