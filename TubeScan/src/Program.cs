/*
 * Prepares and runs the TubeScan desktop application, from process startup to an optional Windows
 * shutdown. The static constructor runs before Main and does the warm-up work: it hooks assembly
 * resolution, JIT-compiles the referenced assemblies, loads the Ghostscript and PDF libraries, and
 * registers the global exception handlers. Main reads the command line in two passes. It creates
 * the working folders, checks the upgrade state and the shutdown cookie left by the last run, then
 * fills GD.StartParams and the language. Next it runs the TubeScanMain form, and after the form
 * closes it removes the cookie and may shut down the session.
 */
using Ghostscript.NET.Processor;

using Brilato.Pdf;

using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;

using TubeBase;
using TubeLog;
using TubeSystem;

using IWin32Window = System.Windows.Forms.IWin32Window;
using Thread = System.Threading.Thread;
using Application = System.Windows.Forms.Application;
using TubeScan.Properties;
using System.ServiceModel;

namespace TubeScan
	{
	/// <summary>
	/// Any member access runs the static constructor first, so all warm-up steps finish before Main
	/// starts.
	/// </summary>
	internal static class Program
		{
		/// <summary>
		/// Only used during warm-up, where it is disposed right after its assembly is loaded;
		/// afterwards it holds a disposed instance.
		/// </summary>
		public static GhostscriptProcessor _processor;
		/// <summary>
		/// Stays referenced after warm-up; it keeps the empty document that was saved during
		/// startup.
		/// </summary>
		public static PdfDocument _pdfdocument;
		private static nqAssemblyResolver assemblyResolver = new nqAssemblyResolver();

		/// <summary>
		/// The static constructor runs before Main because Main is a static member of this class.
		/// </summary>
		static Program()
		{
			FisrtInitialize();
		}

		/// <summary>
		/// With this attribute, corrupted-state exceptions raised during warm-up reach the catch
		/// below instead of ending the process.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		private static void FisrtInitialize()
		{
			// The steps run in order. If one of them throws, the rest are skipped, including the
			// registration of the exception handlers, and the error is only logged.
			try
			{
				// Set acvtive AssemblyResolver for this domain.
				AppDomain.CurrentDomain.AssemblyResolve += assemblyResolver.CurrentDomainAssemblyResolve;

				// Runs first, after the resolver is hooked, so assemblies loaded here can be found
				// through it.
				JitAssemblyReferences();

				// Building a processor with a null argument and then disposing it forces the
				// Ghostscript.NET assembly and its dependencies to load at startup.
				_processor = new GhostscriptProcessor((byte[])null);
				Assembly.Load(_processor.GetType().Assembly.GetName());
				_processor.Dispose();

				// Saving an empty PdfDocument into a throwaway stream exercises the PDF library
				// once, so its code is loaded before first real use.
				using (MemoryStream memorystream = new MemoryStream())
				{
					_pdfdocument = new PdfDocument();
					_pdfdocument.SaveToStream(memorystream);
				}

				// WinForms allows SetUnhandledExceptionMode only before the first window is
				// created, which this static constructor guarantees.
				AppDomain.CurrentDomain.UnhandledException += AppDomain_UnhandledException;
				Application.ThreadException += Application_ThreadException;
				Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
			}
			catch (Exception ex)
			{
				nqLog.LogException(ex, "Program.Program");
			}
		}

		/// <summary>
		/// With CatchException mode, UI-thread exceptions come here and are only logged, so the
		/// message loop keeps running.
		/// </summary>
		private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
		{
			nqLog.LogException(e.Exception, "Application.ThreadException");
		}

		/// <summary>
		/// ExceptionObject can be any object. Only real Exception instances get a logged stack;
		/// anything else is reported by a message box.
		/// </summary>
		private static void AppDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Exception exception = e.ExceptionObject as Exception;
			if (exception != null)
			{
				nqLog.LogException(exception, "AppDomain.UnhandledException");
			}
			else
			{
				nqLog.LogError("AppDomain.UnhandledException - ExceptionObject is not an Exception!");

				nqMessageBox.Show($"AppDomain.UnhandledException is catched!\r\n\r\nExceptionObject can't be shown because it is not an exception type.\r\n\r\nNo call stack to visualize!\r\n\r\nPlease consult a service for further explanation.");
			}
		}

		/// <summary>
		/// For each assembly referenced by the entry assembly that is not in the GAC, JIT-compiles
		/// every concrete declared method through RuntimeHelpers.PrepareMethod, so compile time is
		/// spent at startup.
		/// </summary>
		private static void JitAssemblyReferences()
		{
			foreach (AssemblyName assemblyname in Assembly.GetEntryAssembly().GetReferencedAssemblies())
			{
				Assembly assembly = Assembly.Load(assemblyname);
				if (!assembly.GlobalAssemblyCache)
				{
					foreach (Type type in assembly.GetTypes())
					{
						// Skips interfaces, open generic type definitions, and types that declare
						// a static constructor. GetConstructor with Static flags finds the type
						// initializer.
						if (type.IsInterface || type.IsGenericTypeDefinition || type.GetConstructor(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
						{
							continue;
						}
						foreach (MethodInfo methodinfo in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
						{
							// Abstract methods have no body, and open generic methods cannot be
							// prepared without type arguments.
							if (methodinfo.IsAbstract || methodinfo.IsGenericMethodDefinition || methodinfo.ContainsGenericParameters)
							{
								continue;
							}
							// Methods marked with DllImport are P/Invoke stubs and are left out.
							object[] array = methodinfo.GetCustomAttributes(typeof(DllImportAttribute), false);
							if (array != null && array.Length != 0)
							{
								continue;
							}
							RuntimeHelpers.PrepareMethod(methodinfo.MethodHandle);
						}
					}
				}
			}
		}

		/// <summary>
		/// Shown both in the log and in a message box when the shutdown cookie from the last run
		/// still exists.
		/// </summary>
		private const String messageTubeScanDoesNotProperlyExit = "TubeScan did not close or was not closed properly last time.\r\nPlease ensure that TubeScan's exit button is used to shut down the system in future.";
		[STAThread]
		private static void Main(string[] args)
			{
			// Any exception in startup, in the form or during shutdown handling ends up in the
			// final catch and is only logged. In that case the shutdown cookie is not deleted.
			try
				{
				// GUI stading

				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);


				// First pass: reads only /configpath, because the folders created next depend on
				// it. The value is the argument after the switch, and only the first occurrence
				// counts.
				for (int commandIndex = 0; commandIndex < args.Length; ++commandIndex)
					{
					if (args[commandIndex].Equals("/configpath", StringComparison.InvariantCultureIgnoreCase))
						{
						nqDirectory.pathNycamConfig = args[commandIndex + 1];
						nqLog.LogInfo("Custom config path activated: {0}", args[commandIndex + 1]);
						break;
						}
					}


				// Create directories for TubeScan
				Directory.CreateDirectory(nqDirectory.pathNycamConfig);

				// CreateDirectory does nothing for folders that already exist, so this runs on
				// every start.
				Directory.CreateDirectory(nqDirectory.pathConfigArchive);

				Directory.CreateDirectory(nqDirectory.pathNoJobInJobs);

				Directory.CreateDirectory(nqDirectory.pathReports);

				Directory.CreateDirectory(nqDirectory.pathLog);

				Directory.CreateDirectory(nqDirectory.pathDebug);

				Directory.CreateDirectory(nqDirectory.pathSnapshot);
				// Called after the folders exist and before anything is logged or any hardware
				// switch is processed.
				nqSingleInstance.EnsureSingleInstance();

				nqLog.LogInfo("TubeScan started.");
				nqLog.LogInfo("Current local time: {0}.", DateTime.Now.ToString("HH:mm:ss"));
				nqLog.LogInfo("Current UTC time: {0}.", DateTime.UtcNow.ToString("HH:mm:ss"));
				nqLog.LogInfo("TubeScan Version: " + nqTubeScanVersion.TubeScanVersion);


				// Checked before the shutdown cookie, so an upgrade run neither creates nor
				// deletes the cookie.
				SystemUpgradeState updateState = nqSystemUpdate.GetUpgradeState();


				// Tested as a flag, so it wins even when other bits are set.
				if (updateState.HasFlag(SystemUpgradeState.ConfigurationFilesAreNotCurrent))
					{
					nqLog.LogInfo("TubeScan configuration is not compatible with this version. Upgrade process required.");
					// upgrade software to newer version
					nqMessageBox.Show(TubeResources.UserMessages.SYSTEM_UPGRADE_REQUIRED);
					// TubeUpdate.exe gets this process id and the current config path as
					// arguments. Main then returns without starting the form.
					Process currentProcess = Process.GetCurrentProcess();
					string[] startArgs = new string[] { $"parentProcessId = {currentProcess.Id}", $"configPath = \"{nqDirectory.pathNycamConfig}\"" };
					Process.Start("TubeUpdate.exe", string.Join(" ", startArgs));
					return;
					}
				else if (updateState == SystemUpgradeState.Error)
					{
					// Only an exact Error value gets here. The throw is caught by the outer catch,
					// which logs it and ends Main.
					throw new Exception("The status of files can't be determined. Some XML files are corrupted or missing on this system. Check ini.xml file.");
					}


				// if version mismatch is reported for camera drivers, post a warning
				if (nqTubeScanVersion.HasVersionMismatch)
					{
					// Only logs a warning; startup continues.
					nqLog.LogWarning($"Version mismatch is detected between one or more\r\n\r\nloaded driver version(s) " +
						$"'{nqTubeScanVersion.VersionMismatchCameraDrivers}'\r\nand IDS DLL version '{nqTubeScanVersion.IdsDllVersionString}'" +
						$"\r\n\r\n Please contact support.");
					}



				// Runs before the shutdown cookie is touched.
				TubeScanMain.CheckTubeWorkflowEditorRunning();


				// Create system shutdown cookie and warn user if last exit did not succeed.
				string shutdownCookiePath = Path.Combine(nqDirectory.pathNycamConfig, nqFile.SystemShutdownCookie);
				// The cookie is created at startup and deleted only after Application.Run returns
				// normally. If it still exists now, the last run did not reach that point.
				if (System.IO.File.Exists(shutdownCookiePath))
					{
					nqLog.LogWarning(messageTubeScanDoesNotProperlyExit);
					nqMessageBox.Show(messageTubeScanDoesNotProperlyExit);
					}
				else
					{
					nqLog.LogInfo("TubeScan closed properly last time.");
					// If the cookie already exists, it is left in place. It will be removed after
					// this run's normal exit.
					File.Create(shutdownCookiePath).Close();
					}




				// Second pass over all arguments. Switches that take values read them from the
				// following positions. The loop does not skip those values, so they are also
				// compared as switches, matching nothing unless one equals a switch name.
				for (int commandIndex = 0; commandIndex < args.Length; ++commandIndex)
					{
					string command = args[commandIndex];

					if (command.Equals("/ReadBasePathFromRegistry", StringComparison.InvariantCultureIgnoreCase))
						{
						nqDirectory.ReadBasePathFromRegistry = true;
						}
					else if (command.Equals("/path", StringComparison.InvariantCultureIgnoreCase))
						{
						// Only stores the argument after /path as the initial base path.
						nqDirectory.BasePath_initial = args[commandIndex + 1];
						}
					else if (command.Equals("/createsim", StringComparison.InvariantCultureIgnoreCase))
						{
						// Starts writing a simulation stream to pathOutputSim as soon as
						// /createsim is read.
						GD.CameraStreamWriter.Start(GD.Settings.StripeWidthPerCamera, GD.Settings.NumberOfStripeCamerasExpected, nqDirectory.pathOutputSim);
						}
					else if (command.Equals("/usesim", StringComparison.InvariantCultureIgnoreCase))
						{
						// Takes three following arguments: a file name pattern, a delay in
						// milliseconds and a pixel width. The last two go through int.Parse.
						GD.StartParams.UseSimulation = true;
						GD.StartParams.InputSimulationStreamFileNamePattern = args[commandIndex + 1];
						GD.StartParams.InputSimulationDelayMS = int.Parse(args[commandIndex + 2]);
						GD.StartParams.InputSimulationPixelWidth = int.Parse(args[commandIndex + 3]);
						}

					else if (command.Equals("/TcGuiSimulation", StringComparison.InvariantCultureIgnoreCase))
						{
						GD.StartParams.TcGuiSimulation = true;
						}

					else if (command.Equals("/TcLedSimulationLeft", StringComparison.InvariantCultureIgnoreCase))
						{
						GD.StartParams.TcLedSimulationLeft = true;
						}

					else if (command.Equals("/TcLedSimulationRight", StringComparison.InvariantCultureIgnoreCase))
						{
						GD.StartParams.TcLedSimulationRight = true;
						}

					else if (command.Equals("/ForceUseRealTraversingCameraDuringSimulation", StringComparison.InvariantCultureIgnoreCase))
						{
						GD.StartParams.ForceUseRealTraversingCameraDuringSimulation = true;
						}

					else if (command.Equals("/localxml", StringComparison.InvariantCultureIgnoreCase))
						{
						GD.Production.UseLocalXML = true;
						}
					else if (command.Equals("/simmenu", StringComparison.InvariantCultureIgnoreCase))
						{
						// The simulation menu also turns on simulation, so /simmenu alone is
						// enough.
						GD.StartParams.UseSimulationMenu = true;
						GD.StartParams.UseSimulation = true;
						}
					else if (command.Equals("/captureonly", StringComparison.InvariantCultureIgnoreCase))
						{
						GD.Production.CaptureOnly = true;
						}
					else if (command.StartsWith("/l:", StringComparison.CurrentCultureIgnoreCase) || command.StartsWith("/ls:", StringComparison.CurrentCultureIgnoreCase))
						{
						// Example: "/ls:de-DE" sets langSave, skips 4 characters to get "de-DE"
						// and selects German. "/l:de" skips 3 characters and does not save.
						GD.StartParams.langSave = command.StartsWith("/ls:", StringComparison.CurrentCultureIgnoreCase);
						int skipCount = GD.StartParams.langSave ? 4 : 3;
						string language = command.Substring(skipCount);
						// Only the first two letters matter. An unknown code falls back to
						// English.
						if (language.StartsWith("de", StringComparison.InvariantCultureIgnoreCase))
							{
							GD.StartParams.CurrentLanguage = nqLanguage.German;
							}
						else if (language.StartsWith("en", StringComparison.InvariantCultureIgnoreCase))
							{
							GD.StartParams.CurrentLanguage = nqLanguage.English;
							}
						else if (language.StartsWith("fr", StringComparison.InvariantCultureIgnoreCase))
							{
							GD.StartParams.CurrentLanguage = nqLanguage.French;
							}
						else if (language.StartsWith("it", StringComparison.InvariantCultureIgnoreCase))
							{
							GD.StartParams.CurrentLanguage = nqLanguage.Italian;
							}
						else if (language.StartsWith("es", StringComparison.InvariantCultureIgnoreCase))
							{
							GD.StartParams.CurrentLanguage = nqLanguage.Spanish;
							}
						else if (language.StartsWith("zh", StringComparison.InvariantCultureIgnoreCase))
							{
							GD.StartParams.CurrentLanguage = nqLanguage.Chinese;
							}
						else if (language.StartsWith("ja", StringComparison.InvariantCultureIgnoreCase))
							{
							GD.StartParams.CurrentLanguage = nqLanguage.Japanese;
							}
						else if (language.StartsWith("nl", StringComparison.InvariantCultureIgnoreCase))
							{
							GD.StartParams.CurrentLanguage = nqLanguage.Dutch;
							}
						else
							{
							GD.StartParams.CurrentLanguage = nqLanguage.English;
							}
						}
					else if (command.StartsWith("/Server:", StringComparison.CurrentCultureIgnoreCase))
						{
						// Example: "/Server:network" leaves "network" and selects Network. Unknown
						// text selects None. This check comes before the plain "/Server", which
						// selects Local.
						string dataSource = command.Substring("/Server:".Length);

						if (dataSource.StartsWith("none", StringComparison.InvariantCultureIgnoreCase))
							{
							GD.StartParams.ServerMode = nqServerMode.None;
							}
						else if (dataSource.StartsWith("local", StringComparison.InvariantCultureIgnoreCase))
							{
							GD.StartParams.ServerMode = nqServerMode.Local;
							}
						else if (dataSource.StartsWith("network", StringComparison.InvariantCultureIgnoreCase))
							{
							GD.StartParams.ServerMode = nqServerMode.Network;
							}
						else
							{
							GD.StartParams.ServerMode = nqServerMode.None;
							}
						}
					else if (command.Equals("/Server", StringComparison.InvariantCultureIgnoreCase))
						{
						GD.StartParams.ServerMode = nqServerMode.Local;
						}
					else if (command.Equals("/UseWorkflow", StringComparison.InvariantCultureIgnoreCase))
						{
						GD.StartParams.UseWorkflow = true;
						// The folders are created under nqDirectory.BasePath as it is at the
						// moment this switch is read in the loop.
						CreateWorkflowFolders();
						}
					else if (command.Equals("/qlinkclient", StringComparison.InvariantCultureIgnoreCase))
						{
						GD.StartParams.QlinkClient = true;
						}
					else if (command.Equals("/SaveZoneEditingDebugImageFiles", StringComparison.InvariantCultureIgnoreCase))
						{
						GD.StartParams.SaveZoneEditingDebugImageFiles = true;
						}
					}



				// Without a language switch, the saved setting is used. This ensures Value below
				// always has a value.
				if (false == GD.StartParams.CurrentLanguage.HasValue)
					{
					GD.StartParams.CurrentLanguage = GD.SystemSettings.CurrentLanguage;
					}

				Thread.CurrentThread.SetThreadLanguage(GD.StartParams.CurrentLanguage.Value);

				// Only "/ls:" persists the chosen language to the settings.
				if (GD.StartParams.langSave)
					{
					GD.SystemSettings.CurrentLanguage = GD.StartParams.CurrentLanguage.Value;
					GD.SaveSettings();
					}


				// Answering No turns off the four trace categories and saves them; LogTrace itself
				// is not changed here. Answering Yes copies the stored categories into nqLog.
				if (GD.SystemSettings.LogTrace)
					{
					if (nqMessageBox.Show("GD.Production.LogTrace is enabled. This will slow down your system and must be used only for debugging. Do you want to keep it enabled?", nqMessageBox.nqMessageBoxButtons.YesNo) == DialogResult.No)
						{
						GD.SystemSettings.LogTraceWarnings = false;
						GD.SystemSettings.LogTraceInfos = false;
						GD.SystemSettings.LogTraceDebugs = false;
						GD.SystemSettings.LogTraceTimings = false;
						GD.SaveSettings();
						}
					else
						{
						nqLog.LogTraceWarnings = GD.SystemSettings.LogTraceWarnings;
						nqLog.LogTraceInfos = GD.SystemSettings.LogTraceInfos;
						nqLog.LogTraceDebugs = GD.SystemSettings.LogTraceDebugs;
						nqLog.LogTraceTimings = GD.SystemSettings.LogTraceTimings;
						}
					}

				// Runs after the settings-based trace flags have been applied.
				nqLog.ParseCommandLineArguments(args);

				TubeScanMain process = new TubeScanMain();
				// Blocks until the main form closes. Everything below is exit handling.
				Application.Run(process);

				// Remove shutdown cookie
				if (File.Exists(shutdownCookiePath))
					{
					File.Delete(shutdownCookiePath);
					nqLog.LogInfo("TubeScan closes properly this time.");
					}
				else
					{
					nqLog.LogWarning("TubeScan closes properly this time, but the system shutdown cookie does not exist.");
					}

				// PowerLineDown both changes the log line and, below, triggers the Windows
				// shutdown.
				if (process.PowerLineDown == false)
					{
					nqLog.LogInfo("TubeScan exits normally.");
					}
				else
					{
					nqLog.LogWarning("TubeScan exits by power line down.");
					}

				TubeScanMain.ShutdownWorkflowApplication();

				if (process.ShouldShutdownSystem || process.PowerLineDown)
					{
					nqLog.LogInfo("TubeScan will now shutdown current windows session.");
					// Runs the system shutdown tool with the argument string kept in the settings.
					System.Diagnostics.Process.Start("shutdown", GD.SystemSettings.ShutDownCommandString);
					}
				}
			catch (Exception ex)
				{
				nqLog.LogException(ex, "TubeScan terminated by an error.");
				}
			}

		/// <summary>
		/// Creates the order, process-data and mail-queue folders under the base path. Existing
		/// folders are left as they are.
		/// </summary>
		private static void CreateWorkflowFolders()
			{
			Directory.CreateDirectory(Path.Combine(nqDirectory.BasePath, nqDirectory.PathOrders));
			Directory.CreateDirectory(Path.Combine(nqDirectory.BasePath, nqDirectory.PathProcessData));
			Directory.CreateDirectory(Path.Combine(nqDirectory.BasePath, nqDirectory.PathMailQueueInput));
			Directory.CreateDirectory(Path.Combine(nqDirectory.BasePath, nqDirectory.PathMailQueueSealed));
			Directory.CreateDirectory(Path.Combine(nqDirectory.BasePath, nqDirectory.PathMailQueueSkipped));
			Directory.CreateDirectory(Path.Combine(nqDirectory.BasePath, nqDirectory.PathMailQueueDeleted));
			Directory.CreateDirectory(Path.Combine(nqDirectory.BasePath, nqDirectory.PathMailQueueProduction));
			}

		#region DllImport

		//https://stackoverflow.com/questions/12595942/trying-to-set-an-icon-using-wpf-when-using-showdialog-with-wpf-new-window
		[DllImport("user32.dll", EntryPoint = "SendMessage")]
		private static extern IntPtr SendMessage(IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam);



		/// <summary>
		/// Only acts when the WPF window has no WPF Owner but does have a native owner handle. It
		/// sets the big icon on that owner and switches the owner's rendering to software only.
		/// </summary>
		private static void SetParentIcon(Window aWindow)
			{
			var hwndWindow = new WindowInteropHelper(aWindow);
			var isDialog = (aWindow.Owner == null) && (hwndWindow.Owner != IntPtr.Zero);

			if (isDialog)
				{
				var iconHandle = Resources.TubeScan_48x48.Handle;
				SendMessage(hwndWindow.Owner, 0x0080 /*WM_SETICON*/, (IntPtr)/*ICON_BIG*/ 1, iconHandle);

				var hwndParent = new HwndTarget(hwndWindow.Owner);
				hwndParent.RenderMode = RenderMode.SoftwareOnly;
				} //if (isDialog)
			}

		/// <summary>
		/// Sets the big icon on the window's own handle, but only once the window has a non-zero
		/// native handle.
		/// </summary>
		private static void SetIcon(Window aWindow)
			{
			var hwndSource = PresentationSource.FromVisual(aWindow) as HwndSource;

			if ((aWindow != null) && (hwndSource != null) && (hwndSource.Handle != IntPtr.Zero))
				{
				var iconHandle = Resources.TubeScan_48x48.Handle;
				_ = SendMessage(hwndSource.Handle, 0x0080 /*WM_SETICON*/, (IntPtr)/*ICON_BIG*/ 1, iconHandle);
				}
			}

		#endregion
		}
	}
