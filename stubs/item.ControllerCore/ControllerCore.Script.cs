// Stand-in for the outside item.ControllerCore driver library: the script members of the simulated axis.
using System.Collections.Generic;
using item.ControllerCore.ScriptEngine;

namespace item.ControllerCore
{
	public partial class ControllerCore
	{
		public event ScriptSignalHandler ScriptSignal;
		public event LogMessageHandler LogScriptOutput;

		public Dictionary<int, string> LoadScript(string Script) { return new Dictionary<int, string>(); }
		public string GetScript() { return ""; }
		public void StartScript() { }
		public void SendScriptSignal(ScriptEngine.ScriptSignal Signal) { }
	}
}
