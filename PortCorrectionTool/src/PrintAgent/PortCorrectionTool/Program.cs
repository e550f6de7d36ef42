using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using ElteLix.Library;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Reflection;

namespace ElteLix.PrintAgent.PortCorrectionTool
{
	class Program
	{
		/// <summary>
		/// Created with initial ownership; only one process on the machine can hold this name.
		/// </summary>
		private static readonly Mutex Singleton = new Mutex(true, "ElteLix.PrintAgent.PortCorrectionTool");

		static bool showHelp = false;
		static bool invalidArgs = false;

		static bool schedule = false;
		static bool unschedule = false;
		static TimeSpan scheduleTime;

		static IPrintHelper printHelper;

		/// <summary>
		/// The Win32 API function to determine if the current user belongs to the administrator group.
		/// </summary>
		[DllImport("shell32.dll", EntryPoint = "IsUserAnAdmin", SetLastError = true, CharSet = CharSet.Auto)]
		internal static extern int ApiIsUserAnAdmin();

		static void Main(string[] args)
		{
			// A zero timeout makes a second instance exit at once instead of waiting.
			if (!Singleton.WaitOne(TimeSpan.Zero, true))
			{
				Console.WriteLine("Another instance of this application is already running.");
				return;
			}

			try
			{
				Log.ReadConfig();  // Read the log configuration

				//ApplicationData path logging correction
				try
				{
					string productFolder = "GarnoDor";
					using (RegistryKey indCmp = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ElteLix\InstalledComponents\Tracker"))
					{
						if (indCmp != null)
						{
							productFolder = (string)indCmp.GetValue("PathLeafName", productFolder);
						}
					}

					using (RegistryKey indCmp = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ElteLix\InstalledComponents"))
					{
						if (indCmp != null)
						{
							string productPath = (string)indCmp.GetValue("ApplicationDataPath", "");

							// Only a relative log file name is moved under
							// ApplicationDataPath\<product>\Logs; a rooted path is kept as
							// configured.
							if (!String.IsNullOrEmpty(productPath) && !Path.IsPathRooted(Log.FileName))
							{
								Log.FileName = Path.Combine(Path.Combine(Path.Combine(productPath, productFolder), "Logs"), Log.FileName);
								Console.WriteLine("Log file set to:{0}", Log.FileName);
							}
						}
					}
				}
				catch (SystemException)
				{
					//no logging a critical section...
				}

				//Must run with elevated UAC permission/adminstrator
				if(!IsUserAnAdmin)
				{
					//We must use the log file as the destination as without elevated permission there will be no console
					Log.ReportError("The user must be a member of the administrators group to run this tool");
					return;
				}

				printHelper = new PrintHelper();

				ParseArgs(args);

				if (showHelp)
				{
					ShowHelp();
				}
				else if (unschedule)
				{
					Console.WriteLine("Removing the Scheduled Port Correction Tool task");

					// Runs asynchronously; the tool does not wait for SchTasks or check its
					// result.
					Process.Start("SchTasks.exe", "/delete /tn \"Printer Port Correction\" /F");
				}
				else if (schedule)
				{
					//param is the time
					var executable = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;

					Console.WriteLine("Scheduling the Port Correction Tool to run at {0}", scheduleTime);
					Console.WriteLine("Executable path='{0}'",executable);

					// The delete is to avoid the error "A task is already running with the specified name!" OR "The system cannot find the file specified."
					//this first time it runs there is no existing task
					Process.Start("SchTasks.exe","/delete /tn \"Printer Port Correction\" /F").WaitForExit();
						
					//The command to create the daily task running as SYSTEM
					var scheduleCommand = string.Format("/create /SC Daily /TN \"Printer Port Correction\" /TR \"\\\"{0}\\\"\" /ST {1} /RU \"SYSTEM\"", executable, scheduleTime); 
						
					Console.WriteLine("The Port Correction Tool has been scheduled to run at:{0}", scheduleTime);

					// Runs as SYSTEM daily at scheduleTime; the executable path is wrapped in
					// escaped quotes so paths with spaces survive.
					Process.Start("SchTasks.exe", scheduleCommand);
				}
				else
				{
					//Execute a port check
					Log.ReportInfo("Running the Port Correction Tool");

					RunTool();
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("An unexpected error occurred - {0}",ex.Message);
			}
		}

		public static bool IsUserAnAdmin
		{
			get
			{
				return ApiIsUserAnAdmin() !=0;
			}
		}

		private static void ShowHelp()
		{
			if(invalidArgs)
			{
				Console.WriteLine("The tool has been called with invalid arguments.");
				Console.WriteLine();
			}
			Console.WriteLine("Port Correction Tool");
			Console.WriteLine();
			Console.WriteLine("Usage: PortCorrectionTool.exe [OPTION]");
			Console.WriteLine();
			Console.WriteLine("  /help, /?        Display this help");
			Console.WriteLine("  /schedule=HH:MM  Schedule the tool to run daily at the given time");
			Console.WriteLine("  /unschedule      Remove scheduled run of the tool");
			Console.WriteLine();
			Console.WriteLine("Running with no options specified will run the port correction process");
			Console.WriteLine();
		}

		private static void RunTool()
		{
			// The list is read once, so ports created during this run are not checked again here.
			var ports = printHelper.ListPorts(null).ToList();
			foreach (var port in ports)
			{
				try
				{
					Log.ReportDebug(10, "Checking port {0}", port.PortName);

					if (port.IsUsingTcpMonitor)
					{
						string portIpAddrStr = ElteLix.Library.NetworkOperations.DottedIPAddressFromString(port.PortName);
						if (string.IsNullOrEmpty(port.TcpPort_Address))
						{
							Log.ReportError("Do not have TCP Port address information for '{0}', skipping port", port.PortName);
							continue;
						}
            else {
							Log.ReportDebug(5, "Checking TCP port named '{0}' with address '{1}', IpAddr='{2}'", port.PortName, port.TcpPort_Address, portIpAddrStr);

							bool nameIsValidIpAddr = !string.IsNullOrEmpty(portIpAddrStr);

							if ((!nameIsValidIpAddr && port.PortName != port.TcpPort_Address) || (nameIsValidIpAddr && ElteLix.Library.NetworkOperations.IsValidIPAddress(portIpAddrStr) && portIpAddrStr != port.TcpPort_Address))
							{
								Log.ReportInfo("Need to update port name for '{0}'.", port.PortName);

								//perform correction
								bool keepOldPort = false;
								string oldPort = port.PortName;

								// On success, port.PortName now holds the new name and the new
								// port exists.
								if (!CorrectTcpPortName(null, port))
								{
									continue;
								}
								string newPort = port.PortName;

								Log.ReportInfo("OldPort={0}, NewPort={1}", oldPort, newPort);

								//get a list of each printer
								foreach (var printer in printHelper.ListPrinters(null))
								{
									Log.ReportDebug(5, "Checking port on printer '{0}'", printer.PrinterName);
									Log.ReportDebug(5, "Current Port = '{0}'", printer.PortName);

									string newPrinterPort;
									// Printers can be on several comma-separated ports; only the
									// matching entry is replaced.
									if (UpdatePortsString(printer.PortName, oldPort, newPort, out newPrinterPort))
									{
										printer.PortName = newPrinterPort;
										printHelper.UpdatePrinter(printer);
										Log.ReportInfo("Printer '{0}' updated to use port '{1}'", printer.PrinterName, printer.PortName);
									}
								}

								if (!keepOldPort)
								{
									// Runs only after every printer has been moved, so no printer
									// is left on the deleted port.
									printHelper.DeleteTcpPort(null, oldPort);
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					// A failure on one port is logged and the loop moves on to the next port.
					Log.ReportError("Unable to check the port {0} - {1}",port.PortName, ex.Message);
				}
			}
		}

		private static void ParseArgs(string[] args)
		{
			try
			{
				var validArgCount = 0;

				foreach (var arg in args)
				{
					//determine if an argument is valid and count the number of valid args
					if (arg.ToLower() == "/help" || arg.ToLower() == "/?")
					{
						showHelp = true;
						validArgCount++;
					}
					else if (arg.ToLower().Contains("/schedule"))
					{
						var components = arg.Split(new[] { '=' }, 2);
						if (components.Length > 1)
						{
							schedule = true;
							// TimeSpan.Parse throws on a bad time, and the catch below switches to
							// help.
							scheduleTime = TimeSpan.Parse(components[1]);
							validArgCount++;
						}
					}
					else if (arg.ToLower() == "/unschedule")
					{
						unschedule = true;
						validArgCount++;
					}
				}

				// Any unrecognised argument cancels scheduling and shows help with the
				// invalid-arguments notice.
				if(validArgCount != args.Length)
				{
					invalidArgs = true;
					showHelp = true;
					schedule = false;
					unschedule = false;
				}
			}
			catch (Exception ex)
			{
				Log.ReportError("Unable to parse command line arguments - {0}", ex.Message);
				showHelp = true;
			}
		}

		private static bool UpdatePortsString(string portList, string oldPort, string newPort, out string output)
		{
			output = "";

			string[] ports = portList.Split(new []{','});
			bool result = false;
			for(int i=0;i<ports.Length;i++)
			{
				// Exact, case-sensitive match on each entry; every duplicate entry is replaced.
				if(ports[i] == oldPort) 
				{
					ports[i] = newPort;
					result = true;
				}
			}
			
			if(result)
			{
				output = string.Join(",",ports);
			}

			return result;
		}

		/// <summary>
		/// Corrects a TCP monitor name based upon its address
		/// </summary>
		/// <param name="server">server name or null for local</param>
		/// <param name="port">port to alter</param>
		/// <returns>whether the port was corrected</returns>
		private static bool CorrectTcpPortName(string server, Port port)
		{
			var ipAddAsPortName = ElteLix.Library.NetworkOperations.DottedIPAddressFromString(port.PortName);

			bool hasIpAdd = !string.IsNullOrEmpty(ElteLix.Library.NetworkOperations.DottedIPAddressFromString(port.TcpPort_Address));

				string newPortName;
				if (hasIpAdd)
				{
					newPortName = string.Format("IP_{0}", port.TcpPort_Address);
				}
				else
				{
					newPortName = port.TcpPort_Address;
				}

				var sequenceNumber = 1;
				bool portIsCorrect = false;
				bool portAlreadyExists = false;

				while(portIsCorrect == false)
				{
					// Each pass checks the current candidate name until a free name or a matching
					// port is found.
					Port existingPort = printHelper.FindPort(server, newPortName);

					if(string.IsNullOrEmpty(existingPort.PortName))
					{
						//If it does not exist (or we have renamed it so it doesn't exist) we are good to go
						Log.ReportInfo("Port '{0}' does not currently exist",newPortName);
						portIsCorrect = true;
					}
					else if(    existingPort.PortType == port.PortType
							 && existingPort.TcpPort_Address == port.TcpPort_Address
							 && existingPort.TcpPort_Port == port.TcpPort_Port
							 && existingPort.TcpPort_Protocol == port.TcpPort_Protocol
							 && existingPort.TcpPort_LprQueueName== port.TcpPort_LprQueueName
							)
					{
						//If the port exists and is the same configuration as our desired port then we use the existing port
						Log.ReportInfo("Port '{0}' already exists and has the same configuration",newPortName);
						portIsCorrect = true;
						portAlreadyExists = true;
					}
					else
					{
						//Otherwise rename our port to include a sequence number
						Log.ReportInfo("Port '{0}' already exists but is configured differently, creating a new port",newPortName);
						if(hasIpAdd)
						{
							newPortName = string.Format("IP_{0}_{1}",port.TcpPort_Address,sequenceNumber);
						}
						else
						{
							Log.ReportError("Can not change port as there is an existing port with the same name but different configuration for {0}",newPortName);
							return false;
						}
						sequenceNumber++;
						portIsCorrect = false;
					}
				}

				// The new name goes into PortData too, because AddPort creates the port from
				// PortData.
				port.PortData.sztPortName = newPortName;
				port.PortName = newPortName;
				
				if (portAlreadyExists)
				{
					return true;
				}

				printHelper.CreateTcpPort(port, server);
				return true;

		}
	}
}
