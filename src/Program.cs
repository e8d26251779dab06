/*
 * Launches the desktop shortcut named by the first argument once it appears on the current user's
 * desktop. It polls for the shortcut, and if it never appears, it kills and restarts the
 * self-service client processes and polls again. Main parses optional mode flags into two static
 * fields, then calls WaitForAndStartApp; on failure it calls RestartCitrix and then a longer
 * second WaitForAndStartApp. The flags only decide whether the console waits for enter before
 * exiting: the silent flag on the success path, the ignore-errors flag on the failure paths.
 * Success exits with 0.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.IO;

namespace Citrix_Storefront_Auto_App_Launcher
{
	class Program
	{
		/*SETTINGS*/
		private static bool silentMode = false;
		/// <summary>
		/// Both flags start false, and the enable methods only ever set them to true, from Main's
		/// argument parsing before any waiting begins.
		/// </summary>
		private static bool ignoreErrorsMode = false;
		/*SETTINGS*/


		static void Main(string[] args)
	    {
			if(args.Length >= 1)
			{
				if(args.Length > 1)
				{
					// Each of args[1] and args[2] is matched exactly and sets at most one mode, so
					// setting both modes needs both arguments, in either order; any other text is
					// ignored.
					if(args[1] == "Silent:True")
					{
						enableSilentMode();
					}
					else if(args[1] == "IgnoreErrors:True")
					{
						enableIgnoreErrorsMode();
					}
				}
				
				if(args.Length > 2)
				{
					if(args[2] == "IgnoreErrors:True")
					{
						enableIgnoreErrorsMode();
					}
					else if(args[2] == "Silent:True")
					{
						enableSilentMode();
					}
				}
				
				if(!WaitForAndStartApp(6, 6, args[0])) //started through desktop shortcut, wait attempt launching citrix and if sucessful attempt to launch app, otherwise try restarting citrix and doing it again
				{
					Console.ForegroundColor = ConsoleColor.Red;
					Console.WriteLine("\nFailed to find desktop shortcut. Restarting Citrix...");
					Console.ResetColor();
					
					RestartCitrix();
					
					// The second pass allows longer: 6 tries at 10 seconds, up to about 60
					// seconds, against about 36 seconds for the first pass.
					if(!WaitForAndStartApp(10, 6, args[0]))
					{
						Console.ForegroundColor = ConsoleColor.Red;
						Console.WriteLine("\nFailed to find desktop shortcut. Program terminating.");
						Console.ResetColor();
						
						Console.WriteLine("\n\nPress [enter] to exit.");
						
						if(!getIgnoreErrorsModeEnabled())
							Console.ReadLine();
						
						// This failure exits with 1, so calling scripts can tell it from success.
						Environment.Exit(1);
					}
				}
				
				Console.WriteLine("\nAll files have been processed.");
			
				Console.WriteLine("\n\nPress [enter] to exit.");
			
				// On success only the silent flag skips the prompt; the ignore-errors flag has no
				// effect here.
				if(!getSilentModeEnabled())
					Console.ReadLine();
			
				Environment.Exit(0);
			}
			else
			{
				Console.ForegroundColor = ConsoleColor.Red;
				Console.WriteLine("No arguement provided.\n\nThe arguement should be set to the Citrix icon name you wish to have automatically started once populated by Citrix.");
				Console.ResetColor();
			
				Console.WriteLine("\n\nPress [enter] to exit.");
			
				if(!getIgnoreErrorsModeEnabled())
					Console.ReadLine();
			
				Environment.Exit(1);
			}
			
			
	    }
	
	
		//Wait until starting Citrix to start app from Citrix (required for citrix icons)
	
		private static bool WaitForAndStartApp(int intervalInSeconds, int tries, string appIconName){
		
			// Converted to milliseconds for Thread.Sleep, so 6 becomes 6000.
			intervalInSeconds = intervalInSeconds * 1000;
			// The path is an exact file name under the user's Desktop folder, so the argument must
			// include any extension such as .lnk for File.Exists to match.
			String appIconPath = "C:\\Users\\" + getCurrentUser() + "\\Desktop\\" + appIconName;
			int currentTry = 0;
			
			// The do-while runs at least once even when tries is zero or less. It sleeps after
			// every miss, including the last, so a full failure takes tries times the interval.
			do{
				currentTry += 1;
				Console.WriteLine("\nAttempt " + currentTry + " of " + tries + ".");
				
				if(File.Exists(appIconPath))
				{
					Process appStarter = new Process();
					appStarter.StartInfo.FileName = appIconPath;
					// Shell execute lets the shortcut file be opened by its association instead of
					// being run as an executable.
					appStarter.StartInfo.UseShellExecute = true;
					appStarter.Start();
					
					Console.ForegroundColor = ConsoleColor.Green;
					Console.WriteLine("\nDetected shortcut, attempted to launch application using desktop shortcut.");
					Console.ResetColor();
					
					return true;
				}
				
				Thread.Sleep(intervalInSeconds);
			}while(currentTry < tries);
			
			return false;
		}
	
		//refresh Citrix app list if program failed to find icon shortcut the first time
	
		private static void RestartCitrix(){
					
			/*Kill Citrix Processesand Wait, required to get icons to refresh with proper info*/
			try
			{
				Console.WriteLine("\nAttempting to kill Citrix process...");
				
				Process[] proc;
				
				try
				{
					proc = Process.GetProcessesByName("Receiver");
					// Every process with this name is killed. An empty array throws IndexOutOfRange
					// at proc[0], which the catch reports as not found.
					proc[0].Kill();
					// A Kill that throws also skips the remaining processes of that name, since
					// the loop sits inside the same try.
					for(int i = 1; i < proc.Length; i++)
						proc[i].Kill();
				}
				catch
				{
					Console.ForegroundColor = ConsoleColor.Yellow;
					Console.WriteLine("\nFailed to find or close Receiver.exe");
					Console.ResetColor();
				}
				
				try
				{
					proc = Process.GetProcessesByName("SelfServicePlugin");
					proc[0].Kill();
					for(int i = 1; i < proc.Length; i++)
						proc[i].Kill();
				}
				catch
				{
					Console.ForegroundColor = ConsoleColor.Yellow;
					Console.WriteLine("\nFailed to find or close SelfServicePlugin.exe");
					Console.ResetColor();
				}
				
				try
				{
					proc = Process.GetProcessesByName("SelfService");
					proc[0].Kill();
					for(int i = 1; i < proc.Length; i++)
						proc[i].Kill();
				}
				catch
				{
					Console.ForegroundColor = ConsoleColor.Yellow;
					Console.WriteLine("\nFailed to find or close SelfService.exe");
					Console.ResetColor();
				}
				
				try
				{
					proc = Process.GetProcessesByName("wfcrun32");
					proc[0].Kill();
					for(int i = 1; i < proc.Length; i++)
						proc[i].Kill();
				}
				catch
				{
					Console.ForegroundColor = ConsoleColor.Yellow;
					Console.WriteLine("\nFailed to find or close wfcrun32.exe");
					Console.ResetColor();
				}

				try
				{
					proc = Process.GetProcessesByName("concentr");
					proc[0].Kill();
					for(int i = 1; i < proc.Length; i++)
						proc[i].Kill();
				}
				catch
				{
					Console.ForegroundColor = ConsoleColor.Yellow;
					Console.WriteLine("\nFailed to find or close concentr.exe");
					Console.ResetColor();
				}

				try
				{
					proc = Process.GetProcessesByName("AuthManSvr");
					proc[0].Kill();
					for(int i = 1; i < proc.Length; i++)
						proc[i].Kill();
				}
				catch
				{
					Console.ForegroundColor = ConsoleColor.Yellow;
					Console.WriteLine("\nFailed to find or close AuthManSvr.exe");
					Console.ResetColor();
				}
				
				// Waits 5 seconds after the kills before relaunching.
				Thread.Sleep(5000);
				
				Console.ForegroundColor = ConsoleColor.Green;
				Console.WriteLine("\nSuccessfully killed Citrix processes, attempting to restart now...");
				Console.ResetColor();
			}
			catch(Exception e)
			{
				Console.ForegroundColor = ConsoleColor.Red;
				Console.WriteLine("\nFailed to terminate Citrix processes.\n\nException: " + e);
				Console.ResetColor();
				
				Console.WriteLine("\n\nPress [enter] to exit.");
				
				if(!getIgnoreErrorsModeEnabled())
					Console.ReadLine();
				
				Environment.Exit(0);
			}
			/*Kill Citrix Processes and Wait, required to get icons to refresh with proper info*/
			
			
			
			/*Start Citrix*/
			String Citrix32Path = "C:\\Program Files\\Citrix\\ICA Client\\SelfServicePlugin\\SelfService.exe"; //32 bit
			String Citrix64Path = "C:\\Program Files (x86)\\Citrix\\ICA Client\\SelfServicePlugin\\SelfService.exe"; //64 bit
			
			// The first path is preferred and the second is checked only when the first is absent;
			// without either, the program exits with 1.
			if(File.Exists(Citrix32Path))
			{
				Console.ForegroundColor = ConsoleColor.Green;
				Console.WriteLine("\nAttempting to launch Citrix...");
				Console.ResetColor();
				
				Process appStarter = new Process();
				appStarter.StartInfo.FileName = Citrix32Path;
				// The client is started with -ShowAppPicker, and the method returns without
				// waiting for it; Main's second poll gives it time to repopulate the desktop.
				appStarter.StartInfo.Arguments = "-ShowAppPicker";
				appStarter.Start();
			}
			else if(File.Exists(Citrix64Path))
			{
				Console.ForegroundColor = ConsoleColor.Green;
				Console.WriteLine("\nAttempting to launch Citrix...");
				Console.ResetColor();
				
				Process appStarter = new Process();
				appStarter.StartInfo.FileName = Citrix64Path;
				appStarter.StartInfo.Arguments = "-ShowAppPicker";
				appStarter.Start();
			}
			else
			{
				Console.ForegroundColor = ConsoleColor.Red;
				Console.WriteLine("\nReceiver.exe not found!\n\nApplication terminated.");
				Console.ResetColor();
				
				Console.WriteLine("\n\nPress [enter] to exit.");
				
				if(!getIgnoreErrorsModeEnabled())
					Console.ReadLine();
				
				Environment.Exit(1);
			}
			/*Start Citrix*/
		}
		
		/// <summary>
		/// Returns Environment.UserName, or an empty string if reading it throws.
		/// </summary>
		public static string getCurrentUser(){
			
			string currentUser = string.Empty;
			
			try
			{
				currentUser = Environment.UserName;
			}
			catch
			{
				//return string.empty
			}
		
			return currentUser;
		}
		
		/// <summary>
		/// Also prints a notice, so the mode shows in the console before any polling output.
		/// </summary>
		private static void enableSilentMode(){
			
			silentMode = true;
			Console.WriteLine("\nSilent mode enabled.");
		}
		
		private static bool getSilentModeEnabled(){
			
			return silentMode;
		}
		
		private static void enableIgnoreErrorsMode(){
			
			ignoreErrorsMode = true;
			Console.WriteLine("\nIgnore errors mode enabled.");
		}
		
		private static bool getIgnoreErrorsModeEnabled(){
			
			return ignoreErrorsMode;
		}
		
	}
	
}
