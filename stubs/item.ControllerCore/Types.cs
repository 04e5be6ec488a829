// Stand-in for the outside item.ControllerCore driver library: the types that ControllerDaemon uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using item.Logger;
using item.ControllerCore.ScriptEngine;

namespace item.ControllerCore
{
	public enum ComDeviceType { None, Usb, Ethernet, Serial }

	public enum IlmuCmd { RIMO_CMD_VER_START, RIMO_CMD_VER_STOP }

	public enum LogErrorCodes { NoError, NotConnected, DeviceNotFound, NotEnabled, NotReferenced, NoSpeed, InvalidWaypoint }

	public enum PositioningMode { RIMO_AUTO_POS_MODE_APPEND, RIMO_AUTO_POS_MODE_PUSH, RIMO_AUTO_POS_MODE_IGNORE }

	public enum MovementMode { MoveOff, MoveAutoPos, MovePositionsReg, MoveJogLinear, MoveJogRotativ }

	public enum ReferenceDirection { RIMO_PLUS, RIMO_MINUS }

	public enum ControllerCoreMode { Detection, LocalDaemon }

	public enum LoggingMode { None, All }

	public enum AxisType { Unknown, Linear }

	public enum BetriebsArt : uint { Off, Positioning }

	[Flags]
	public enum StatusWord : uint { None = 0, Enabled = 1, Referenced = 2, Moving = 4, Error = 8 }

	public enum ComObjectType
	{
		ERRORS, STATUSWORD, BetriebsArt, MOVEMENTSTATUS, POSACTUAL, SPEEDACTUAL, TORQUEACTUAL, CURRENTACTUAL, WIRKLEISTUNGACTUAL, BLINDSTROMACTUAL, AXISTYPE, NAME,
		DIGITALINPUTS, DIGITALOUTPUTS, TEMPMOTOR, TEMPLEISTUNG, TEMPKONDENSATOR, PRODNOMOTOR, PRODNOLINEARUNIT, PRODNOGEARBOX, PRODNOLIMITSWITCH,
		I2TENDSTUFE, I2TMOTOR, I2TPFC, I2TBREMSCHOPPER, SOLL_POSITION, BAHN_SWENDE_LOW, BAHN_SWENDE_HIGH
	}

	public delegate void ControllerCoreEventHandler(IControllerCore sender);
	public delegate void MovementStatusChangedHandler(ControllerCore sender);
	public delegate void LogMessageHandler(IControllerCore sender, LogMessageEventArgs e);
	public delegate void RegisterChangedHandler(IControllerCore sender, ComObjectValue e);
	public delegate void ErrorsReportedHandler(IControllerCore sender, List<string> errors);
	public delegate void ScriptSignalHandler(IControllerCore sender, ScriptSignal e);

	/// <summary>
	/// Where an axis is attached. Two URLs are equal when the fields of their connection method are;
	/// ToString gives METHOD/field/field, which Parse reads back.
	/// </summary>
	public class ConnectionURL
	{
		public ComDeviceType ConnectMethod { get; set; }
		public string IP { get; set; } = "";
		public int Port { get; set; }
		public string COMPort { get; set; } = "";
		public int USBIndex { get; set; }

		public override string ToString()
		{
			switch (ConnectMethod)
			{
				case ComDeviceType.Usb: return "Usb/" + USBIndex;
				case ComDeviceType.Ethernet: return "Ethernet/" + IP + "/" + Port;
				case ComDeviceType.Serial: return "Serial/" + COMPort;
				default: return ConnectMethod.ToString();
			}
		}

		public static ConnectionURL Parse(string URL)
		{
			string[] parts = URL.Split('/');
			ConnectionURL result = new ConnectionURL();
			if (!Enum.TryParse(parts[0], true, out ComDeviceType method))
				return result;
			result.ConnectMethod = method;
			if (method == ComDeviceType.Usb && parts.Length > 1)
				result.USBIndex = int.TryParse(parts[1], out int index) ? index : -1;
			else if (method == ComDeviceType.Ethernet && parts.Length > 2)
			{
				result.IP = parts[1];
				result.Port = int.TryParse(parts[2], out int port) ? port : 0;
			}
			else if (method == ComDeviceType.Serial && parts.Length > 1)
				result.COMPort = parts[1];
			return result;
		}

		public override bool Equals(object obj)
		{
			return obj is ConnectionURL other && ToString().Equals(other.ToString(), StringComparison.OrdinalIgnoreCase);
		}

		public override int GetHashCode()
		{
			return ToString().ToUpperInvariant().GetHashCode();
		}

		public static bool operator ==(ConnectionURL a, ConnectionURL b)
		{
			return a is null ? b is null : a.Equals(b);
		}

		public static bool operator !=(ConnectionURL a, ConnectionURL b)
		{
			return !(a == b);
		}
	}

	public class ConnectionInfo
	{
		public ConnectionURL URL { get; set; }
		public uint Serial { get; set; }
		public string Name { get; set; }
	}

	public class ComObjectValue
	{
		public ComObjectType ID { get; set; }
		public object Value { get; set; }

		// The register's name as VARS lists it.
		public string Name { get { return ID.ToString().ToUpperInvariant(); } }

		public T GetValue<T>()
		{
			return (T)Convert.ChangeType(Value, typeof(T), CultureInfo.InvariantCulture);
		}

		public string GetValue_String()
		{
			return Convert.ToString(Value, CultureInfo.InvariantCulture);
		}
	}

	public class SubscriptionRequest
	{
		public ComObjectType ComObject;
		public bool SendHistory;
		public int IntervalInMS;
	}

	public class PositionInfo
	{
		public int Index;
		public PositioningMode PosMode;
		public double Endpos;
		public double Speed;
		public double Accel;
		public int Successor1 = -1;
		public int Successor2 = -1;
	}
}

namespace item.ControllerCore.ScriptEngine
{
	public class ScriptSignal
	{
		public uint Source;
		public uint Destination;
		public string Key;
		public object Value;
	}
}
