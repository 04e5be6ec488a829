// Stand-in for the outside item.ControllerCore driver library: a plain script engine for the simulated axis.
// One command a line, between the STARTSCRIPT and ENDSCRIPT lines: PRINT text | SIGNAL serial value | WAITSIGNAL value.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using item.Logger;

namespace item.ControllerCore
{
	public partial class ControllerCore
	{
		public event ScriptSignalHandler ScriptSignal;
		public event LogMessageHandler LogScriptOutput;

		private string LoadedScript = "";
		private List<Func<Task>> ScriptSteps = new List<Func<Task>>();
		private readonly List<int> ReceivedSignals = new List<int>();

		/// <summary>
		/// Loads the script where it has no errors; returns the errors by line number, the STARTSCRIPT line being line 1.
		/// </summary>
		public Dictionary<int, string> LoadScript(string Script)
		{
			Dictionary<int, string> errors = new Dictionary<int, string>();
			List<Func<Task>> steps = new List<Func<Task>>();
			string[] lines = Script.Split("\r\n");
			for (int i = 0; i < lines.Length; i++)
			{
				string[] words = lines[i].Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 0 || words[0] == "STARTSCRIPT" || words[0] == "ENDSCRIPT")
					continue;
				string text = lines[i].Trim().Substring(words[0].Length).Trim();
				if (words[0] == "PRINT")
					steps.Add(() => Raise(() => LogScriptOutput?.Invoke(this, new LogMessageEventArgs() { Message = text, EventType = LogType.Info })));
				else if (words[0] == "SIGNAL" && words.Length == 3 && uint.TryParse(words[1], out uint destination) && int.TryParse(words[2], out int value))
					steps.Add(() => Raise(() => ScriptSignal?.Invoke(this, new ScriptEngine.ScriptSignal() { Source = SerialNumber, Destination = destination, Key = "SIGNAL", Value = value })));
				else if (words[0] == "WAITSIGNAL" && words.Length == 2 && int.TryParse(words[1], out int awaited))
					steps.Add(() => WaitSignal(awaited));
				else
					errors[i + 1] = "expected PRINT text, SIGNAL serial value or WAITSIGNAL value: " + lines[i];
			}
			if (errors.Count == 0)
			{
				lock (Locker)
				{
					LoadedScript = Script;
					ScriptSteps = steps;
				}
			}
			return errors;
		}

		public string GetScript()
		{
			return LoadedScript;
		}

		/// <summary>
		/// Runs the loaded script in the background; signals that came in before are dropped.
		/// </summary>
		public void StartScript()
		{
			List<Func<Task>> steps;
			lock (Locker)
			{
				steps = ScriptSteps;
				ReceivedSignals.Clear();
			}
			Task.Run(async () =>
			{
				try
				{
					foreach (Func<Task> step in steps)
						await step();
				}
				catch (Exception ex)
				{
					LogMessage?.Invoke(this, new LogMessageEventArgs() { Message = "ILMU " + SerialNumber + ": script stopped: " + ex.Message, EventType = LogType.Error, Exception = ex });
				}
			});
		}

		public void SendScriptSignal(ScriptEngine.ScriptSignal Signal)
		{
			lock (Locker)
			{
				ReceivedSignals.Add(Convert.ToInt32(Signal.Value));
			}
		}

		private static Task Raise(Action Event)
		{
			Event();
			return Task.CompletedTask;
		}

		private async Task WaitSignal(int Value)
		{
			while (true)
			{
				lock (Locker)
				{
					if (ReceivedSignals.Remove(Value))
						return;
				}
				await Task.Delay(20);
			}
		}
	}
}
