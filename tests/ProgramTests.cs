/*
 * Tests run the built Program.dll as a separate dotnet process in a new temporary folder. Each
 * folder holds a subscriptions.txt and, optionally, the SelfService.sh script copied to the client
 * path. Run reads standard output up to the "Press [enter]" prompt and checks whether the program
 * then waits and which exit code it returns. Logged polls apps.log for text that may appear after
 * the program has exited.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace Citrix_Storefront_Auto_App_Launcher.Tests
{
	// One class, so the tests run one after another: the restart kills processes by name.
	public class ProgramTests
	{
		private const string ClientPath = "C:\\Program Files\\Citrix\\ICA Client\\SelfServicePlugin\\SelfService.exe";
		private const UnixFileMode Executable = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

		// A fresh working folder that lists the given apps, with the client stand-in laid if asked.
		private static string Folder(string subscriptions, bool clientLaid)
		{
			string folder = Directory.CreateTempSubdirectory().FullName;
			File.WriteAllText(Path.Combine(folder, "subscriptions.txt"), subscriptions);
			if(clientLaid)
			{
				// Off Windows, the backslashes are not separators and the drive prefix is not a
				// root, so the whole client path becomes one file name directly inside the folder,
				// and no subdirectories are needed.
				string client = Path.Combine(folder, ClientPath);
				File.Copy(Path.Combine(AppContext.BaseDirectory, "SelfService.sh"), client);
				File.SetUnixFileMode(client, Executable);
			}
			return folder;
		}

		// The shortcut of a listed app, written beforehand by the stand-in itself.
		private static string FolderWithShortcut()
		{
			string folder = Folder("Notepad\n", true);
			Process client = Process.Start(new ProcessStartInfo(Path.Combine(folder, ClientPath)) { WorkingDirectory = folder });
			// Waiting for exit ensures the script has finished before the program starts.
			client.WaitForExit();
			return folder;
		}

		// Runs the program to its closing prompt; if it waits for enter, checks it waits and sends it.
		// Checks the exit code: 1 on failure, 0 on success.
		private static string Run(string folder, bool waitsForEnter, int exitCode, params string[] args)
		{
			ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
			info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Program.dll"));
			foreach(string arg in args)
				info.ArgumentList.Add(arg);
			Process program = Process.Start(info);
			try
			{
				StringBuilder output = new StringBuilder();
				string line;
				// Stops at end of stream or at the prompt line, so the prompt itself and anything
				// after it are left out of the returned text.
				while((line = program.StandardOutput.ReadLine()) != null && !line.Contains("Press [enter]"))
					output.AppendLine(line);
				if(waitsForEnter)
				{
					// Still running after 3 seconds means the program is blocked on the prompt
					// rather than exiting.
					Assert.False(program.WaitForExit(3000));
					program.StandardInput.WriteLine();
				}
				Assert.True(program.WaitForExit(60000));
				Assert.Equal(exitCode, program.ExitCode);
				return output.ToString();
			}
			finally
			{
				// Runs even when an assertion fails, so no program or child process is left
				// behind.
				program.Kill(true);
			}
		}

		private static bool Logged(string folder, string text)
		{
			string log = Path.Combine(folder, "apps.log");
			// 300 polls at 100 ms give about 30 seconds before the check gives up and returns
			// false.
			for(int i = 0; i < 300; i++)
			{
				if(File.Exists(log) && File.ReadAllText(log).Contains(text))
					return true;
				Thread.Sleep(100);
			}
			return false;
		}

		[Fact]
		public void NoArgumentEndsWithMessageAfterEnter()
		{
			string output = Run(Folder("", false), true, 1);

			Assert.Contains("No arguement provided", output);
		}

		[Fact]
		public void ShortcutAlreadyThereStartsOnFirstAttempt()
		{
			string folder = FolderWithShortcut();

			string output = Run(folder, false, 0, "Notepad.lnk", "Silent:True");

			Assert.Contains("Attempt 1 of 6.\n\nDetected shortcut", output);
			Assert.True(Logged(folder, "Notepad started"));
		}

		[Fact]
		public void SwitchInOtherCaseIsIgnored()
		{
			// With the lower-case switch, silent mode stays off, so the program is expected to
			// wait for enter.
			string output = Run(FolderWithShortcut(), true, 0, "Notepad.lnk", "silent:true");

			Assert.DoesNotContain("Silent mode enabled", output);
		}

		[Fact]
		public void MissingShortcutRestartsClientAndStartsWhatItBrings()
		{
			string folder = Folder("Notepad\n", true);
			string receiverPath = Path.Combine(folder, "Receiver");
			// A process named Receiver that sleeps 600 seconds; HasExited afterwards shows that
			// the restart ended it.
			File.Copy("/bin/sleep", receiverPath);
			File.SetUnixFileMode(receiverPath, Executable);
			Process receiver = Process.Start(receiverPath, "600");
			try
			{
				string output = Run(folder, false, 0, "Notepad.lnk", "Silent:True");

				Assert.True(receiver.HasExited);
				Assert.Contains("Restarting Citrix", output);
				// The whole log must be exactly one line, so the client was started once, with
				// only that argument.
				Assert.Equal("-ShowAppPicker\n", File.ReadAllText(Path.Combine(folder, "selfservice.log")));
				Assert.True(Logged(folder, "Notepad started"));
			}
			finally
			{
				// Ends the sleeper if an assertion failed before the restart did.
				receiver.Kill();
			}
		}

		[Fact]
		public void MissingClientEndsWithoutEnterWhenIgnoringErrors()
		{
			string output = Run(Folder("Notepad\n", false), false, 1, "Notepad.lnk", "IgnoreErrors:True");

			Assert.Contains("Receiver.exe not found!", output);
		}

		[Fact]
		public void ShortcutThatNeverComesEndsAfterSecondPass()
		{
			// An empty subscription list means no shortcut is produced, so all six attempts fail.
			// The selfservice.log check shows the client was still started.
			string folder = Folder("", true);

			string output = Run(folder, false, 1, "Notepad.lnk", "IgnoreErrors:True", "Silent:True");

			Assert.Contains("Attempt 6 of 6.\n\nFailed to find desktop shortcut. Program terminating.", output);
			Assert.True(File.Exists(Path.Combine(folder, "selfservice.log")));
		}
	}
}
