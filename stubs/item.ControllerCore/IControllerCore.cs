// Stand-in for the outside item.ControllerCore driver library: the members of a controller that ControllerDaemon calls.
using System.Collections.Generic;
using System.Threading.Tasks;
using item.ControllerCore.ScriptEngine;

namespace item.ControllerCore
{
	public interface IControllerCore
	{
		event ControllerCoreEventHandler Connected;
		event ControllerCoreEventHandler Disconnected;
		event LogMessageHandler LogMessage;
		event RegisterChangedHandler RegisterChanged;
		event ErrorsReportedHandler ErrorsReported;
		event MovementStatusChangedHandler MovementStatusChanged;
		event ScriptSignalHandler ScriptSignal;
		event LogMessageHandler LogScriptOutput;

		bool IsConnected { get; }
		uint SerialNumber { get; }
		ConnectionURL ConnectInfo { get; }
		int AlwaysReadInterval { get; set; }
		List<string> CurrentErrorCodes { get; }
		bool HasError { get; }

		LogErrorCodes Connect(ComDeviceType ConnectMethod, string UDP_IPAddress, int UDP_Port, string COMPort, int USBIndex);
		Task<LogErrorCodes> ConnectAsync(ComDeviceType ConnectMethod, string UDP_IPAddress, int UDP_Port, string COMPort, int USBIndex);
		Task<LogErrorCodes> ConnectAsync(string ConnectURL);
		void Disconnect();
		Task DisconnectAsync();
		Task<Dictionary<string, ConnectionInfo>> DetectILMUHardwareAsync(List<string> IPAddresses, List<int> Ports);

		Task<LogErrorCodes> SendDeviceCommandToControllerAsync(IlmuCmd Command);
		Task<LogErrorCodes> StartReferencingAsync(ReferenceDirection Direction, bool Wait);
		Task<LogErrorCodes> SendMovementCommandToControllerAsync(MovementMode Mode, double Position, double Speed, double Accel, PositioningMode PosMode, bool Wait);
		Task<LogErrorCodes> ClearWarningsAndErrorsAsync();
		Task<LogErrorCodes> SetPositionAsync(int Index, PositioningMode PosMode, double Endpos, double Speed, double Accel, double Decel, int Successor1, int Successor2, double Delay);
		Task<PositionInfo> ReadPositionAsync(int Index);

		Task<ComObjectValue> GetComObjectAsync(ComObjectType ComObject);
		Task<T> GetComObjectValueAsync<T>(ComObjectType ComObject);
		void Subscribe(SubscriptionRequest Request);
		void Unsubscribe(ComObjectType ComObject);

		Dictionary<int, string> LoadScript(string Script);
		string GetScript();
		void StartScript();
		void SendScriptSignal(ScriptSignal Signal);
	}
}
