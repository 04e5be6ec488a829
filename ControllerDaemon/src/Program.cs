/*
 * Runs the controller daemon with the command-line arguments and asks it to stop on Ctrl+C or
 * process exit.
 */
using System;
using System.Threading.Tasks;

namespace item.ControllerDaemon {
	class Program {
		private static ControllerDaemon daemon;


		public static async Task Main( string[] args ) {
			AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
			Console.CancelKeyPress += Console_CancelKeyPress;

			daemon = new ControllerDaemon();
			daemon.Run(args);
		}

		private static void Console_CancelKeyPress( object sender, ConsoleCancelEventArgs e ) {
			daemon.Stop();
			// Cancelling the event keeps the runtime from ending the process at once after Stop is
			// called.
			e.Cancel = true;
		}


		private static void CurrentDomain_ProcessExit( object sender, EventArgs e ) {
			daemon.Stop();
		}
	}
}
