/*
 * Exercises the daemon's script mode over a Session. Each test connects the simulated axes with
 * Ready, uploads through Upload, then reads the daemon's lines. Upload checks the STARTSCRIPT
 * reply, sends the script lines without waiting for answers, and returns the very next line after
 * ENDSCRIPT, which is the upload verdict.
 */
using Xunit;

namespace item.ControllerDaemon.Tests
{
	public class ScriptTests
	{
		private static string Upload(Session s, string Serial, params string[] Lines)
		{
			Assert.Equal("200 OK entered script mode", s.Ask("STARTSCRIPT " + Serial, "200"));
			foreach (string line in Lines)
				s.Send(line);
			return s.Ask("ENDSCRIPT", "");
		}

		[Fact]
		public void UploadedScriptRunsAndPrints()
		{
			using Session s = new Session();
			s.Ready();
			// The lowercase line comes back uppercase in the listing and in the output, which has
			// the form "!!SCRIPT:serial:text".
			Assert.Equal("200 OK uploaded to ILMU: 2846", Upload(s, "2846", "print hello"));
			Assert.Equal("----- SCRIPT START -----", s.Expect(""));
			Assert.Equal("STARTSCRIPT", s.Expect(""));
			Assert.Equal("PRINT HELLO", s.Expect(""));
			Assert.Equal("ENDSCRIPT", s.Expect(""));
			Assert.Equal("----- SCRIPT END -----", s.Expect(""));
			Assert.Equal("!!SCRIPT:2846:HELLO", s.Expect(""));
		}

		[Fact]
		public void ScriptWithABadLineIsRefusedAndDoesNotRun()
		{
			using Session s = new Session();
			s.Ready();
			Assert.Equal("503 FAILED:SCRIPT ERRORS", Upload(s, "2846", "PRINT HELLO", "WAITSIGNAL", "JUMP 3"));
			Assert.Equal("Line 3: expected PRINT text, SIGNAL serial value or WAITSIGNAL value: WAITSIGNAL", s.Expect(""));
			Assert.Equal("Line 4: expected PRINT text, SIGNAL serial value or WAITSIGNAL value: JUMP 3", s.Expect(""));
			Assert.Equal("----- SCRIPT ERRORS END -----", s.Expect(""));
			// No script output within 500 ms shows that the refused script never ran.
			Assert.Null(s.Expect("!!SCRIPT", 500));
		}

		[Fact]
		public void StartScriptForAnUnknownSerialIsGone()
		{
			using Session s = new Session();
			s.Ready();
			// Ready connected only 2846, so serial 2848 is refused.
			s.Send("STARTSCRIPT 2848\r\nPRINT HELLO");
			Assert.Equal("410 GONE", s.Expect(""));
			// The answer to LIST shows the connection stayed in command mode after the refusal.
			Assert.Equal("200 OK", s.Ask("LIST", "200"));
		}

		[Fact]
		public void ExecuteRunsTheLoadedScriptAgain()
		{
			using Session s = new Session();
			s.Ready();
			Upload(s, "2846", "PRINT HELLO");
			// Expect skips the listing lines and returns the output line.
			Assert.Equal("!!SCRIPT:2846:HELLO", s.Expect("!!SCRIPT"));
			Assert.Equal("!!SCRIPT:2846:HELLO", s.Ask("EXECUTE 2846", "!!SCRIPT"));
		}

		[Fact]
		public void SignalReleasesAWaitingScript()
		{
			using Session s = new Session();
			s.Ready();
			Upload(s, "2846", "WAITSIGNAL 5", "PRINT RELEASED");
			Assert.Null(s.Expect("!!SCRIPT", 300));
			s.Send("SIGNAL 2846 4");
			// A signal with a different value leaves the script waiting.
			Assert.Null(s.Expect("!!SCRIPT", 300));
			Assert.Equal("!!SCRIPT:2846:RELEASED", s.Ask("SIGNAL 2846 5", "!!SCRIPT"));
		}

		[Fact]
		public void ScriptSignalReleasesTheScriptOfAnotherAxis()
		{
			using Session s = new Session();
			s.Ready(true);
			Upload(s, "2847", "WAITSIGNAL 7", "PRINT RELEASED");
			Upload(s, "2846", "SIGNAL 2847 7");
			Assert.Equal("!!SCRIPT:2847:RELEASED", s.Expect("!!SCRIPT"));
		}
	}
}
