/*
 * Starts or finds a background server process, waits for it to report readiness, and then acts as
 * the client for the scale and its printers, the cash drawer and the display. The constructors
 * load configuration and set the test path. Open launches the server if needed, polls a device
 * status file and a marker file, queries or resets the scale, and runs the audit and checksum
 * checks. GetCurrentInfo polls the server and parses the reply by display mode into typed objects,
 * updating the static flags that the static properties expose. Close stops the server. Construct
 * first, because Open reads the config that the constructors load.
 */
using Microsoft.PointOfService;

namespace ts_client
{
	public class ts_client
	{
		private ScaleEnums.WORKING_MODE workingMode;

		private ScaleEnums.DISPLAY_MODE displayMode;

		/// <summary>
		/// Filled lazily by checkATF when still null or when its version-and-checksum string is
		/// empty; it is separate from the object Open hands back to its caller.
		/// </summary>
		private global::ts_client.Structures_Weight.cInfoScale infoScale;

		/// <summary>
		/// Set by setPrinterType when the selector is 1.
		/// </summary>
		private int impTicket;

		/// <summary>
		/// Loaded by every constructor; Open reads the ResetScale setting from it, so it must be
		/// non-null before Open runs.
		/// </summary>
		private System.Configuration.Configuration config;

		/// <summary>
		/// Only the four-argument constructor sets this; the other constructors leave it false, so
		/// their Open always runs the audit and checksum checks.
		/// </summary>
		private bool noATF;

		/// <summary>
		/// Holds the last time a reading was not stable: GetCurrentInfo updates it on each unstable
		/// W-mode reply, and Open updates it after a successful start.
		/// </summary>
		public static System.DateTime LastUnstableWeight => lastUnstableWeight;

		internal static ScaleEnums.DeviceStatus LP_STATUS => LP_status;

		internal static ScaleEnums.DeviceStatus TP_STATUS => TP_status;

		internal static ScaleEnums.DeviceStatus L3_STATUS => L3_status;

		public ScaleEnums.WORKING_MODE WorkingMode => workingMode;

		public ScaleEnums.DISPLAY_MODE DisplayMode => displayMode;

		public cWeight OWeight => oWeight;

		public cLabelPrinter OLabelPrinter => oLabelPrinter;

		public cLabel3inchesPrinter OLabel3inchesPrinter => oLabel3inchesPrinter;

		public cTicketPrinter OTicketPrinter => oTicketPrinter;

		public cCashDrawer OCashDrawer => oCashDrawer;

		public string ScaleModel => scaleModel;

		/// <summary>
		/// Tare from the latest W-mode reply in thousandths, e.g. "0.015" becomes 15; the
		/// constructors and Open reset it to 0.
		/// </summary>
		public static int LastTareValue => lastTareValue;

		/// <summary>
		/// The constructors set this true in TEST mode; while it is true, GetCurrentInfo skips the
		/// cut-order file.
		/// </summary>
		internal static bool IsTestAdj
		{
			get
			{
				return isTestAdj;
			}
			set
			{
				isTestAdj = value;
			}
		}

		internal static bool IsStable => isStable;

		internal static bool IsItem => isItem;

		/// <summary>
		/// While this is true, W-mode parsing replays the previous display-parameter string instead
		/// of taking the new one from the reply.
		/// </summary>
		internal static bool IsCheckingStable
		{
			get
			{
				return isCheckingStable;
			}
			set
			{
				isCheckingStable = value;
			}
		}

		internal static bool IsOverWeight => isOverWeight;

		internal static bool IsNegativeWeight => isNegativeWeight;

		/// <summary>
		/// Every W-mode parse sets this true; only the setter clears it again.
		/// </summary>
		internal static bool TareObtained
		{
			get
			{
				return tareObtained;
			}
			set
			{
				tareObtained = value;
			}
		}

		internal static int OptoHeadValue => optoHeadvalue;

		internal static int OptoHeadValueL3 => optoHeadvalueL3;

		/// <summary>
		/// Each constructor overwrites the backing field, so this returns the instance constructed
		/// most recently.
		/// </summary>
		public static ts_client Ts_Client => tsclient;

		/// <summary>
		/// Probes the registry once and caches the outcome in isScale as 1 (key present) or 0
		/// (absent); int.MinValue means not yet probed.
		/// </summary>
		public static bool IsScale
		{
			get
			{
				if (isScale == int.MinValue)
				{
					bool result = false;
					// Only the key's existence matters; none of its values are read, and the key
					// is closed at once.
					Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\CS1000", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
					if (registryKey != null)
					{
						isScale = 1;
						result = true;
						registryKey.Close();
					}
					else
					{
						isScale = 0;
					}
					return result;
				}
				return isScale == 1;
			}
		}

		/// <summary>
		/// GetCurrentInfo sets this true in its finally block, whether it returns or throws;
		/// clearing it is left to callers.
		/// </summary>
		internal static bool DataRead
		{
			get
			{
				return dataRead;
			}
			set
			{
				dataRead = value;
			}
		}

		/// <summary>
		/// Starts true; getWeightParameters sets it false when configuration key 1_14_1 reads "0".
		/// </summary>
		private bool clearDataProductAfterTransaction = true;

		private cWeight oWeight = new cWeight();

		private cLabelPrinter oLabelPrinter = new cLabelPrinter();

		private cLabel3inchesPrinter oLabel3inchesPrinter = new cLabel3inchesPrinter();

		private cTicketPrinter oTicketPrinter = new cTicketPrinter();

		private cCashDrawer oCashDrawer = new cCashDrawer();

		private ts_comm oCommThread = new ts_comm();

		private string scaleModel = string.Empty;

		/// <summary>
		/// The last display-parameter field from a W-mode reply, replayed while IsCheckingStable is
		/// true.
		/// </summary>
		private string displayStringAnt = string.Empty;

		/// <summary>
		/// If this file exists, GetCurrentInfo asks for a paper cut and then deletes the file, so
		/// each file triggers at most one cut.
		/// </summary>
		private string fileCutOrdLP = "C:\\tmp\\cutLP.ord";

		/// <summary>
		/// These statuses stay NOT_STARTED until CheckDevicesStatus reads a matching line from the
		/// server's status file.
		/// </summary>
		private static ScaleEnums.DeviceStatus COM_status = ScaleEnums.DeviceStatus.NOT_STARTED;

		private static ScaleEnums.DeviceStatus ADC_status = ScaleEnums.DeviceStatus.NOT_STARTED;

		private static ScaleEnums.DeviceStatus LP_status = ScaleEnums.DeviceStatus.NOT_STARTED;

		private static ScaleEnums.DeviceStatus TP_status = ScaleEnums.DeviceStatus.NOT_STARTED;

		private static ScaleEnums.DeviceStatus L3_status = ScaleEnums.DeviceStatus.NOT_STARTED;

		private static ScaleEnums.DeviceStatus PIPES_status = ScaleEnums.DeviceStatus.NOT_STARTED;

		private static int lastTareValue = 0;

		private static bool tareObtained = false;

		private static bool isTestAdj = false;

		private static bool isStable = false;

		private static bool isItem = false;

		private static bool isCheckingStable = false;

		private static System.DateTime lastUnstableWeight = System.DateTime.Now;

		private static bool isOverWeight = false;

		private static bool isNegativeWeight = false;

		private static int optoHeadvalue = 0;

		private static int optoHeadvalueL3 = 0;

		private static ts_client tsclient = null;

		/// <summary>
		/// impLabel and impCounterfoil default to 1; setPrinterType overwrites them with selectors
		/// 0 and 2.
		/// </summary>
		private int impLabel = 1;

		private int impCounterfoil = 1;

		/// <summary>
		/// Open sets this false when the ResetScale setting is "0"; together with whether the
		/// server was already running, it decides between a reset and a plain info query.
		/// </summary>
		private bool resetScale = true;

		private static bool dataRead = true;

		/// <summary>
		/// int.MinValue marks "not yet probed" for the IsScale cache.
		/// </summary>
		private static int isScale = int.MinValue;

		/// <summary>
		/// Stores the instance statically and makes the test path end with a backslash. It opens
		/// the config from _dirConfig if that is given, or else from ts_client.dll in the solution
		/// path (PRODUCTION) or the test path.
		/// </summary>
		public ts_client(ScaleEnums.WORKING_MODE _workingMode, string _pathTA, bool _noATF, string _dirConfig)
		{
			tsclient = this;
			lastTareValue = 0;
			workingMode = _workingMode;
			if (workingMode == ScaleEnums.WORKING_MODE.TEST)
			{
				isTestAdj = true;
			}
			// Example: "D:\\ta" becomes "D:\\ta\\"; an empty path becomes the startup directory
			// plus a backslash.
			ScaleConst.pathTestAjuste = _pathTA;
			if (ScaleConst.pathTestAjuste == string.Empty)
			{
				ScaleConst.pathTestAjuste = System.Windows.Forms.Application.StartupPath + "\\";
			}
			if (!ScaleConst.pathTestAjuste.EndsWith("\\"))
			{
				ScaleConst.pathTestAjuste += "\\";
			}
			string path = string.Empty;
			if (_workingMode == ScaleEnums.WORKING_MODE.PRODUCTION)
			{
				// GetSolutionPath returns empty when its registry key is missing, and the path
				// then reduces to the bare file name "ts_client.dll".
				path = GetSolutionPath();
			}
			else
			{
				path = ScaleConst.pathTestAjuste;
			}
			path += "ts_client.dll";
			// A non-empty config directory takes priority over the computed dll path.
			if (_dirConfig != string.Empty)
			{
				config = System.Configuration.ConfigurationManager.OpenExeConfiguration(_dirConfig);
			}
			else
			{
				config = System.Configuration.ConfigurationManager.OpenExeConfiguration(path);
			}
			// C:\tmp holds the ts_started marker that Open waits for and the cut-order file that
			// GetCurrentInfo watches.
			if (!System.IO.Directory.Exists("C:\\tmp"))
			{
				System.IO.Directory.CreateDirectory("C:\\tmp");
			}
			noATF = _noATF;
		}

		/// <summary>
		/// Same setup as the four-argument constructor, but the config always comes from the
		/// computed dll path and noATF stays false.
		/// </summary>
		public ts_client(ScaleEnums.WORKING_MODE _workingMode, string _pathTA)
		{
			tsclient = this;
			lastTareValue = 0;
			workingMode = _workingMode;
			if (workingMode == ScaleEnums.WORKING_MODE.TEST)
			{
				isTestAdj = true;
			}
			ScaleConst.pathTestAjuste = _pathTA;
			if (ScaleConst.pathTestAjuste == string.Empty)
			{
				ScaleConst.pathTestAjuste = System.Windows.Forms.Application.StartupPath + "\\";
			}
			if (!ScaleConst.pathTestAjuste.EndsWith("\\"))
			{
				ScaleConst.pathTestAjuste += "\\";
			}
			string path = string.Empty;
			if (_workingMode == ScaleEnums.WORKING_MODE.PRODUCTION)
			{
				path = GetSolutionPath();
			}
			else
			{
				path = ScaleConst.pathTestAjuste;
			}
			path += "ts_client.dll";
			config = System.Configuration.ConfigurationManager.OpenExeConfiguration(path);
			if (!System.IO.Directory.Exists("C:\\tmp"))
			{
				System.IO.Directory.CreateDirectory("C:\\tmp");
			}
		}

		/// <summary>
		/// Always uses the startup directory as the test path, which already ends with a backslash,
		/// so no normalisation is needed.
		/// </summary>
		public ts_client(ScaleEnums.WORKING_MODE _workingMode)
		{
			tsclient = this;
			lastTareValue = 0;
			workingMode = _workingMode;
			if (workingMode == ScaleEnums.WORKING_MODE.TEST)
			{
				isTestAdj = true;
			}
			ScaleConst.pathTestAjuste = System.Windows.Forms.Application.StartupPath + "\\";
			string path = string.Empty;
			if (_workingMode == ScaleEnums.WORKING_MODE.PRODUCTION)
			{
				path = GetSolutionPath();
			}
			else
			{
				path = ScaleConst.pathTestAjuste;
			}
			path += "ts_client.dll";
			config = System.Configuration.ConfigurationManager.OpenExeConfiguration(path);
			if (!System.IO.Directory.Exists("C:\\tmp"))
			{
				System.IO.Directory.CreateDirectory("C:\\tmp");
			}
		}

		/// <summary>
		/// The finalizer does nothing; the server is stopped only through Close.
		/// </summary>
		~ts_client()
		{
		}

		/// <summary>
		/// Event handler that only logs the exited process's name; stopTS_server attaches it.
		/// </summary>
		private void myprc_Exited(object sender, System.EventArgs e)
		{
			SimpleLogger.Logger.Trace(((System.Diagnostics.Process)sender).ProcessName + " process has exited!");
		}

		/// <summary>
		/// Looks up processes named TS_server and kills only the first one found. It returns
		/// SUCCESS when none are found and -1 when any exception occurs.
		/// </summary>
		private int stopTS_server()
		{
			int result = ScaleConst.SUCCESS;
			try
			{
				System.Diagnostics.Process[] processesByName = System.Diagnostics.Process.GetProcessesByName("TS_server");
				if (processesByName.Length != 0)
				{
					SimpleLogger.Logger.Trace("TS_server encontrado");
					processesByName[0].Kill();
					processesByName[0].Exited += myprc_Exited;
				}
				else
				{
					SimpleLogger.Logger.Trace("TS_server no encontrado");
				}
				return result;
			}
			catch (System.Exception ex)
			{
				SimpleLogger.Logger.Error(ExceptionsScale.getErrorMessage(2055) + ex.Message);
				return -1;
			}
		}

		/// <summary>
		/// Runs on its own thread, started by launchTS_server. It starts the server executable from
		/// ScaleConst.TS_SERVER_PATH without waiting for it; start failures are only logged.
		/// </summary>
		private static void ThreadProc()
		{
			try
			{
				string serverPath = ScaleConst.TS_SERVER_PATH;
				string serverConf = ScaleConst.TS_SERVER_CONF;
				System.Diagnostics.ProcessStartInfo processStartInfo = new System.Diagnostics.ProcessStartInfo();
				processStartInfo.CreateNoWindow = true;
				// The "runas" verb only has an effect with shell execute, so both settings follow
				// the admin check; the verb is only set when the OS major version is above 5.
				processStartInfo.UseShellExecute = SystemFunctions.IsUserAnAdmin();
				processStartInfo.FileName = serverPath + "TS_server.exe";
				processStartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
				processStartInfo.WorkingDirectory = serverPath;
				if (System.Environment.OSVersion.Version.Major > 5)
				{
					processStartInfo.Verb = (SystemFunctions.IsUserAnAdmin() ? "runas" : "");
				}
				// Example: server path "C:\\srv\\" and conf "cfg\\" give the arguments "-c
				// C:\\srv\\cfg\\TS_server.conf".
				processStartInfo.Arguments = "-c " + serverPath + serverConf + "TS_server.conf";
				System.Diagnostics.Process.Start(processStartInfo);
			}
			catch (System.Exception ex)
			{
				SimpleLogger.Logger.Error("Error run ts_server: " + ex.Message);
				return;
			}
		}

		/// <summary>
		/// Sends updateDisplayMode. A TS_FAILED result returns the reply's error code, or FAILED if
		/// no error key is present. A missing reply or missing result key gives
		/// DevicesCommunication.FAILED. Any other result returns SUCCESS.
		/// </summary>
		private int sc_updateDisplayMode(string _displayMode)
		{
			int result = ScaleConst.SUCCESS;
			System.Collections.Generic.Dictionary<string, string> dictionary = DevicesCommunication.EjecutarComando("updateDisplayMode", _displayMode, _throwException: false);
			if (dictionary != null && dictionary.ContainsKey("result"))
			{
				if (string.Equals(dictionary["result"], DevicesCommunication.TS_FAILED, System.StringComparison.OrdinalIgnoreCase))
				{
					result = ScaleConst.FAILED;
					if (dictionary.ContainsKey("error"))
					{
						result = System.Convert.ToInt32(dictionary["error"]);
					}
					SimpleLogger.Logger.Error("UpdateDisplayMode response error[" + dictionary["error"] + "][" + ExceptionsScale.getErrorMessage(dictionary["error"]) + "]");
					return result;
				}
			}
			else
			{
				SimpleLogger.Logger.Trace("UpdateDisplayMode response error: [" + result + "]");
				result = DevicesCommunication.FAILED;
			}
			return result;
		}

		/// <summary>
		/// Reads three weighing configuration keys in one request and copies them into the audit
		/// object; it then stores the current calibration as the previous one, even when the reply
		/// was null.
		/// </summary>
		private void getWeightParameters()
		{
			try
			{
				// The leading 3 matches the count of keys that follow it in the request string.
				string param = "3 1_14_1 1_18_4 1_19_4";
				System.Collections.Generic.Dictionary<string, string> result = null;
				cWeight.Instance.GetScaleConf(param, out result);
				if (result != null)
				{
					// Only an explicit "0" turns clearing off; a missing or null key, or any other
					// value, leaves the default true.
					if (result.ContainsKey("1_14_1") && result["1_14_1"] != null && string.Equals(result["1_14_1"], "0", System.StringComparison.OrdinalIgnoreCase))
					{
						clearDataProductAfterTransaction = false;
					}
					if (result.ContainsKey("1_18_4") && result["1_18_4"] != null)
					{
						OWeight.Atf.Md5FWWeight = result["1_18_4"];
					}
					if (result.ContainsKey("1_19_4") && result["1_19_4"] != null)
					{
						OWeight.Atf.ActivityDateFWWeight = result["1_19_4"];
					}
				}
				OWeight.Atf.savePreviousCalibration();
			}
			catch (System.Exception ex)
			{
				// Exceptions go back to Open, which logs them and returns FAILED.
				throw ex;
			}
		}

		/// <summary>
		/// Returns the install directory recorded under the POS for .NET control assemblies key,
		/// always ending with a backslash. On a 64-bit OS the WOW6432Node view is tried first and
		/// the native view is the fallback. It returns empty if no key is found, and "\\" if the
		/// key exists but has no value.
		/// </summary>
		internal static string GetSolutionPath()
		{
			string installPath = string.Empty;
			string solutionPath = string.Empty;
			Microsoft.Win32.RegistryKey registryKey = null;
			if (Microsoft.PointOfService.Misc.is64BitOperatingSystem)
			{
				registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\POSfor.NET\\ControlAssemblies\\", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
			}
			if (registryKey == null)
			{
				registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\POSfor.NET\\ControlAssemblies\\", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
			}
			if (registryKey != null)
			{
				object value = registryKey.GetValue("DIBALPOSforNET");
				if (value != null)
				{
					installPath = value.ToString();
				}
				else
				{
					installPath = string.Empty;
				}
				registryKey.Close();
				if (!installPath.EndsWith("\\"))
				{
					installPath += "\\";
				}
				solutionPath = installPath;
			}
			return solutionPath;
		}

		/// <summary>
		/// On Windows with major version 5 or lower, a fixed model string is returned without
		/// probing. Otherwise the model comes from the USB device with this vendor and product ID,
		/// or is empty if no such device is found.
		/// </summary>
		private string GetScaleModel()
		{
			if (System.Environment.OSVersion.Version.Major <= 5)
			{
				return "CS1200";
			}
			string id = "USB\\VID_0403&PID_6001";
			string model = string.Empty;
			string description = string.Empty;
			string deviceId = string.Empty;
			if (DevicesInfo.GetDeviceInfo(id, string.Empty, out deviceId, out model, out description))
			{
				return model;
			}
			return string.Empty;
		}

		/// <summary>
		/// True from version 6.2 upward: 6.1 gives false, while 6.2 and 10.0 give true.
		/// </summary>
		private static bool isW10_orHigher()
		{
			System.Version version = System.Environment.OSVersion.Version;
			if (version.Major > 6 || (version.Major == 6 && version.Minor >= 2))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Scans every process for a name containing TS_server, so any name with that substring
		/// counts. It stops at the first match, skips processes that exit mid-scan, and returns
		/// false on any other exception.
		/// </summary>
		public static bool isTS_serverRunning()
		{
			SimpleLogger.Logger.Trace("isTS_serverRunning");
			try
			{
				bool result = false;
				System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcesses();
				foreach (System.Diagnostics.Process process in processes)
				{
					string processName;
					try { processName = process.ProcessName; }
					catch (System.InvalidOperationException) { continue; } // ended after the list was taken
					if (processName.Contains("TS_server"))
					{
						SimpleLogger.Logger.Trace("Process: " + processName + " ID: " + process.Id);
						result = true;
						break;
					}
				}
				return result;
			}
			catch (System.Exception ex)
			{
				SimpleLogger.Logger.Trace("isTS_serverRunning:" + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Returns as soon as the thread starts and gives no sign of readiness; Open detects
		/// readiness through the ts_started marker and the status file.
		/// </summary>
		public static void launchTS_server()
		{
			SimpleLogger.Logger.Trace("launchTS_server");
			try
			{
				System.Threading.Thread thread = new System.Threading.Thread(ThreadProc);
				thread.Start();
			}
			catch (System.Exception ex)
			{
				SimpleLogger.Logger.Error("launchTS_server:" + ex.Message);
			}
		}

		/// <summary>
		/// Starts the server if needed, then polls for up to 40 seconds until it is ready and a
		/// scale query succeeds. Failures are mapped to device error codes. On success it loads
		/// weighing parameters, checks the scale model and, unless noATF is set, runs the audit and
		/// checksum checks. It returns SUCCESS or an error code and rethrows unexpected exceptions.
		/// </summary>
		public int Open(out global::ts_client.Structures_Weight.cInfoScale _infoScale)
		{
			lastTareValue = 0;
			SimpleLogger.Logger.Trace("ts_client.Open");
			oWeight.GetTimeStableBeforeTransaction();
			int result = ScaleConst.SUCCESS;
			// Any value other than "0", or a missing setting, keeps the reset enabled.
			if (config.AppSettings.Settings["ResetScale"] != null && System.Convert.ToString(config.AppSettings.Settings["ResetScale"].Value) == "0")
			{
				resetScale = false;
			}
			// Starts as the shared instance; GetScaleInfo or ResetScale may replace it through the
			// out parameter.
			_infoScale = global::ts_client.Structures_Weight.cInfoScale.getInstance();
			try
			{
				bool serverWasRunning = false;
				if (isTS_serverRunning())
				{
					SimpleLogger.Logger.Trace("ts_server is running");
					serverWasRunning = true;
				}
				else
				{
					SimpleLogger.Logger.Trace("ts_server is not running");
					// Stale markers from an earlier run are deleted before the launch, so the wait
					// loop only sees files the new server writes; deletion errors on the status
					// file are ignored.
					if (System.IO.File.Exists("C:\\tmp\\ts_started"))
					{
						System.IO.File.Delete("C:\\tmp\\ts_started");
					}
					try
					{
						if (System.IO.File.Exists(ScaleConst.TS_SERVER_PATH + "device.status"))
						{
							System.IO.File.Delete(ScaleConst.TS_SERVER_PATH + "device.status");
						}
					}
					catch
					{
					}
					launchTS_server();
				}
				// Each pass refreshes device statuses and waits 10 ms while the pipes are not
				// active or the ts_started marker is missing; DoEvents keeps a calling UI
				// responsive. Since result starts at -1, timing out before any query leaves it at
				// -1.
				int timeoutSeconds = 40;
				System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
				stopwatch.Start();
				result = -1;
				while (stopwatch.Elapsed.TotalSeconds < (double)timeoutSeconds)
				{
					CheckDevicesStatus();
					if (PIPES_status == ScaleEnums.DeviceStatus.NOT_ACTIVE)
					{
						System.Threading.Thread.Sleep(10);
						System.Windows.Forms.Application.DoEvents();
						continue;
					}
					if (!System.IO.File.Exists("C:\\tmp\\ts_started"))
					{
						System.Threading.Thread.Sleep(10);
						System.Windows.Forms.Application.DoEvents();
						continue;
					}
					// A reset happens only when the server was already running and the reset is
					// enabled; a freshly launched server is only queried. The loop exits on the
					// first SUCCESS.
					result = ((!(resetScale & serverWasRunning)) ? OWeight.GetScaleInfo(out _infoScale) : OWeight.ResetScale(out _infoScale));
					System.Threading.Thread.Sleep(10);
					System.Windows.Forms.Application.DoEvents();
					if (result == ScaleConst.SUCCESS)
					{
						break;
					}
				}
				CheckDevicesStatus();
				SimpleLogger.Logger.Trace("Result Open: " + System.Convert.ToInt32(COM_status));
				// Failures are mapped in priority order: a COM error gives 1, then an ADC error
				// gives 10, then a pipes error gives 20; with none of these set, the query's own
				// code is returned.
				if (result != ScaleConst.SUCCESS)
				{
					if (COM_status == ScaleEnums.DeviceStatus.ERROR)
					{
						return 1;
					}
					if (ADC_status == ScaleEnums.DeviceStatus.ERROR)
					{
						return 10;
					}
					if (PIPES_status == ScaleEnums.DeviceStatus.ERROR)
					{
						return 20;
					}
				}
				if (result != ScaleConst.SUCCESS)
				{
					return result;
				}
				lastUnstableWeight = System.DateTime.Now;
				if (workingMode == ScaleEnums.WORKING_MODE.TEST)
				{
					// In TEST mode the display switches to test view before parameters are read.
					ChangeDisplayMode(ScaleEnums.DISPLAY_MODE.TEST_T);
				}
				CheckDevicesStatus();
				try
				{
					getWeightParameters();
				}
				catch (System.Exception ex)
				{
					SimpleLogger.Logger.Error("getWeightParameters error: " + ex.Message);
					return ScaleConst.FAILED;
				}
				scaleModel = GetScaleModel();
				// Matching is case-insensitive and by substring, and the model is replaced with
				// the bare name. An unknown model returns 4001 only in PRODUCTION; in TEST, Open
				// continues with the raw string.
				if (scaleModel.ToUpper().Contains("CS1200"))
				{
					scaleModel = "CS1200";
				}
				else if (scaleModel.ToUpper().Contains("LP5000"))
				{
					scaleModel = "LP5000";
				}
				else
				{
					SimpleLogger.Logger.Error("Scale Model is not CS1200, Scale Model: " + scaleModel);
					if (workingMode == ScaleEnums.WORKING_MODE.PRODUCTION)
					{
						return 4001;
					}
				}
				// The audit file is checked first, and only if it passes is the assembly checksum
				// checked; any checksum exception becomes error 2002.
				if (!noATF)
				{
					result = checkATF();
					if (result != ScaleConst.SUCCESS)
					{
						return result;
					}
					try
					{
						mrFiles_checksum();
					}
					catch (System.Exception ex)
					{
						SimpleLogger.Logger.Error("mrFiles_checksum: [" + 2002 + "] " + ex.Message);
						return 2002;
					}
				}
			}
			catch (System.Exception ex)
			{
				// Unexpected exceptions are logged and rethrown to the caller.
				SimpleLogger.Logger.Error("error:" + ex.Message);
				result = ScaleConst.FAILED;
				throw ex;
			}
			return result;
		}

		/// <summary>
		/// A non-forced close first asks the server to exit over the comm thread and then closes
		/// it; a forced close goes straight to killing the process. Both paths close the logger and
		/// return stopTS_server's result.
		/// </summary>
		public int Close(bool force)
		{
			SimpleLogger.Logger.Trace("ts_client.Close");
			string error_message = string.Empty;
			if (!force)
			{
				oCommThread.SendCommand("exit", out error_message);
				oCommThread.Close();
			}
			int result = stopTS_server();
			if (SimpleLogger.Logger != null)
			{
				SimpleLogger.Logger.Close();
			}
			return result;
		}

		/// <summary>
		/// Reads "key=value" lines from the server's status file, opened with FileShare.ReadWrite
		/// so the server can keep writing to it. The first key found in a line wins, and values
		/// other than 0, 1 and -1 leave that status unchanged. A missing file or any exception
		/// leaves all statuses as they were. Example: "ADC=-1" sets ADC_status to ERROR.
		/// </summary>
		public void CheckDevicesStatus()
		{
			try
			{
				string statusPath = ScaleConst.TS_SERVER_PATH + "device.status";
				if (System.IO.File.Exists(statusPath))
				{
					System.IO.FileStream fileStream = System.IO.File.Open(statusPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
					System.IO.StreamReader streamReader = new System.IO.StreamReader(fileStream);
					while (!streamReader.EndOfStream)
					{
						string line = streamReader.ReadLine();
						if (line.Contains("COMPort="))
						{
							if (line.Contains("COMPort=0"))
							{
								COM_status = ScaleEnums.DeviceStatus.NOT_STARTED;
							}
							else if (line.Contains("COMPort=1"))
							{
								COM_status = ScaleEnums.DeviceStatus.ACTIVE;
							}
							else if (line.Contains("COMPort=-1"))
							{
								COM_status = ScaleEnums.DeviceStatus.ERROR;
							}
						}
						else if (line.Contains("ADC="))
						{
							if (line.Contains("ADC=0"))
							{
								ADC_status = ScaleEnums.DeviceStatus.NOT_STARTED;
							}
							else if (line.Contains("ADC=1"))
							{
								ADC_status = ScaleEnums.DeviceStatus.ACTIVE;
							}
							else if (line.Contains("ADC=-1"))
							{
								ADC_status = ScaleEnums.DeviceStatus.ERROR;
							}
						}
						else if (line.Contains("LP="))
						{
							if (line.Contains("LP=0"))
							{
								LP_status = ScaleEnums.DeviceStatus.NOT_STARTED;
							}
							else if (line.Contains("LP=1"))
							{
								LP_status = ScaleEnums.DeviceStatus.ACTIVE;
							}
							else if (line.Contains("LP=-1"))
							{
								LP_status = ScaleEnums.DeviceStatus.ERROR;
							}
						}
						else if (line.Contains("TP="))
						{
							if (line.Contains("TP=0"))
							{
								TP_status = ScaleEnums.DeviceStatus.NOT_STARTED;
							}
							else if (line.Contains("TP=1"))
							{
								TP_status = ScaleEnums.DeviceStatus.ACTIVE;
							}
							else if (line.Contains("TP=-1"))
							{
								TP_status = ScaleEnums.DeviceStatus.ERROR;
							}
						}
						else if (line.Contains("L3="))
						{
							if (line.Contains("L3=0"))
							{
								L3_status = ScaleEnums.DeviceStatus.NOT_STARTED;
							}
							else if (line.Contains("L3=1"))
							{
								L3_status = ScaleEnums.DeviceStatus.ACTIVE;
							}
							else if (line.Contains("L3=-1"))
							{
								L3_status = ScaleEnums.DeviceStatus.ERROR;
							}
						}
						else if (line.Contains("PIPES="))
						{
							if (line.Contains("PIPES=0"))
							{
								PIPES_status = ScaleEnums.DeviceStatus.NOT_STARTED;
							}
							else if (line.Contains("PIPES=1"))
							{
								PIPES_status = ScaleEnums.DeviceStatus.ACTIVE;
							}
							else if (line.Contains("PIPES=-1"))
							{
								PIPES_status = ScaleEnums.DeviceStatus.ERROR;
							}
						}
					}
					streamReader.Close();
					fileStream.Close();
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Sends getScaleDataForView and parses an "OK &lt;mode&gt; &lt;data&gt;" reply by its mode
		/// letter: A (calibration), C (configuration), P (printing), T (test) or W (weighing).
		/// Objects go into objeto and optional extras into objetoAux. Weights, tares, prices and
		/// totals are converted to thousandths. Any other reply returns the code from its second
		/// field. dataRead is always set to true.
		/// </summary>
		public int GetCurrentInfo(out ScaleEnums.DISPLAY_MODE _displayMode, out object objeto, out object objetoAux)
		{
			try
			{
				int status = ScaleConst.SUCCESS;
				_displayMode = DisplayMode;
				objeto = new object();
				objetoAux = new object();
				string command = "getScaleDataForView";
				string _result = "";
				status = oCommThread.SendCommand(command, out _result, false);
				// Only SUCCESS or FAILED go on to parsing; any other comm status is returned as
				// is, with both objects left blank.
				if (status != ScaleConst.SUCCESS && status != ScaleConst.FAILED)
				{
					SimpleLogger.Logger.Error("GetCurrentInfo error: Unexpected response from communication device [{" + status + "}]");
					return status;
				}
				// A reply with no space cannot hold a mode and data, so it is rejected as badly
				// formatted.
				if (_result.Contains(" "))
				{
					// The split is limited to 3 parts, so everything after the mode letter stays
					// in one data string for the mode parser.
					string[] fields = Globals.rgxWhiteSpace.Split(_result.Trim(), 3);
					if (string.Equals(fields[0], "OK"))
					{
						string data = fields[2];
						string mode = fields[1];
						if (string.Equals(mode, "A"))
						{
							SimpleLogger.Logger.Trace("CALIBRATION_A:" + data);
							if (!data.Contains(" "))
							{
								SimpleLogger.Logger.Error("Response in calibration mode (A) has incorrect format");
								return ScaleConst.FAILED;
							}
							// The split limit equals the mode's key count, so any spaces in the
							// last field stay inside it.
							fields = Globals.rgxWhiteSpace.Split(data.Trim(), DevicesCommunication.clavesGetScaleDataForView_A.Length);
							global::ts_client.Structures_Weight.cInfoWeightCalibration cInfoWeightCalibration = new global::ts_client.Structures_Weight.cInfoWeightCalibration();
							cInfoWeightCalibration.InternalCounts = System.Convert.ToInt32(fields[0]);
							double weightValue = double.MinValue;
							double.TryParse(fields[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out weightValue);
							// Example: "1.234" becomes 1234. If parsing fails, TryParse sets the
							// value to 0, giving a weight of 0.
							cInfoWeightCalibration.Weight = System.Convert.ToInt32(weightValue * 1000.0);
							cInfoWeightCalibration.ErrorsByte = System.Convert.ToInt32(fields[2]);
							cInfoWeightCalibration.StableInd = System.Convert.ToInt32(fields[3]);
							cInfoWeightCalibration.ZeroInd = System.Convert.ToInt32(fields[4]);
							cInfoWeightCalibration.SealedInd = System.Convert.ToInt32(fields[5]);
							cInfoWeightCalibration.DisplayMode = fields[6];
							_displayMode = ScaleEnums.DISPLAY_MODE.CALIBRATION_A;
							objeto = cInfoWeightCalibration;
						}
						else if (string.Equals(mode, "C"))
						{
							// Configuration mode carries no data, so objeto stays a plain object.
							_displayMode = ScaleEnums.DISPLAY_MODE.CONF_C;
							SimpleLogger.Logger.Trace("Configuration OK");
						}
						else if (string.Equals(mode, "P"))
						{
							if (!data.Contains(" "))
							{
								SimpleLogger.Logger.Error("Response in print mode (P) has incorrect format");
								return ScaleConst.FAILED;
							}
							fields = Globals.rgxWhiteSpace.Split(data.Trim(), DevicesCommunication.clavesGetScaleDataForView_P.Length);
							global::ts_client.Structures_Printing.cInfoPrinting cInfoPrinting = new global::ts_client.Structures_Printing.cInfoPrinting();
							cInfoPrinting.LabelADC = System.Convert.ToInt32(fields[0]);
							cInfoPrinting.PrnHeadTemp = System.Convert.ToDouble(fields[1]);
							cInfoPrinting.BusyInd = System.Convert.ToInt32(fields[2]);
							cInfoPrinting.ReadyInd = System.Convert.ToInt32(fields[3]);
							cInfoPrinting.NoPaperInd = System.Convert.ToInt32(fields[4]);
							cInfoPrinting.DoorInd = System.Convert.ToInt32(fields[5]);
							cInfoPrinting.OverHeatInd = System.Convert.ToInt32(fields[6]);
							cInfoPrinting.EepromFailInd = System.Convert.ToInt32(fields[7]);
							cInfoPrinting.Error = System.Convert.ToInt32(fields[8]);
							cInfoPrinting.DisplayMode = fields[9];
							global::ts_client.Structures_Printing.cInfoPrintingEx cInfoPrintingEx = new global::ts_client.Structures_Printing.cInfoPrintingEx();
							bool hasOptoHead = false;
							// Field 9 normally holds the printer code. If it doesn't, but field 10
							// does, then field 9 is an opto-head value and every later field
							// shifts by one. Example: "... 512 LP k=v" gives an opto value of 512,
							// printer LP and parameters from field 11.
							if (cInfoPrinting.DisplayMode.ToUpper() != "TP" && cInfoPrinting.DisplayMode.ToUpper() != "LP" && cInfoPrinting.DisplayMode.ToUpper() != "L3" && fields.Length > 10 && (fields[10].ToUpper() == "TP" || fields[10].ToUpper() == "LP" || fields[10].ToUpper() == "L3"))
							{
								hasOptoHead = true;
							}
							if (hasOptoHead)
							{
								cInfoPrintingEx.OptoHeadValue = System.Convert.ToInt32(fields[9]);
								cInfoPrinting.DisplayMode = fields[10];
								if (fields.Length > 11)
								{
									cInfoPrinting.SetDisplayParameters(fields[11]);
								}
								else
								{
									cInfoPrinting.DisplayParameters = new System.Collections.Generic.Dictionary<string, string>();
								}
							}
							else if (fields.Length > 10)
							{
								cInfoPrinting.SetDisplayParameters(fields[10]);
							}
							else
							{
								cInfoPrinting.DisplayParameters = new System.Collections.Generic.Dictionary<string, string>();
							}
							// Any printer code other than TP or L3 is treated as the LP label
							// printer.
							if (cInfoPrinting.DisplayMode.ToUpper() == "TP")
							{
								_displayMode = ScaleEnums.DISPLAY_MODE.TICKETP_TP;
							}
							else if (cInfoPrinting.DisplayMode.ToUpper() == "L3")
							{
								_displayMode = ScaleEnums.DISPLAY_MODE.LABELP_L3;
							}
							else
							{
								_displayMode = ScaleEnums.DISPLAY_MODE.LABELP_LP;
							}
							objeto = cInfoPrinting;
							// objetoAux is replaced only when an opto-head value was present;
							// otherwise it stays a blank object.
							if (hasOptoHead)
							{
								objetoAux = cInfoPrintingEx;
							}
						}
						else if (string.Equals(mode, "T"))
						{
							if (!data.Contains(" "))
							{
								SimpleLogger.Logger.Error("Response in test mode (T) has incorrect format");
								return ScaleConst.FAILED;
							}
							fields = Globals.rgxWhiteSpace.Split(data.Trim(), DevicesCommunication.clavesGetScaleDataForView_T.Length);
							global::ts_client.Structures_Weight.cInfoWeightTest cInfoWeightTest = new global::ts_client.Structures_Weight.cInfoWeightTest();
							// '.' is replaced with the current decimal separator before
							// culture-sensitive parsing, e.g. "0.250" becomes 250.
							cInfoWeightTest.Weight = System.Convert.ToInt32(System.Convert.ToDouble(fields[0].Replace(".", Globals.decimalSeparator)) * 1000.0);
							cInfoWeightTest.Tare = System.Convert.ToInt32(System.Convert.ToDouble(fields[1].Replace(".", Globals.decimalSeparator)) * 1000.0);
							cInfoWeightTest.InternalCounts = System.Convert.ToInt32(fields[2]);
							cInfoWeightTest.ZeroInternalCounts = System.Convert.ToInt32(fields[3]);
							cInfoWeightTest.NormInternalCounts = System.Convert.ToInt32(fields[4]);
							cInfoWeightTest.NormZeroInternalCounts = System.Convert.ToInt32(fields[5]);
							cInfoWeightTest.StableInd = System.Convert.ToInt32(fields[6]);
							cInfoWeightTest.ZeroInd = System.Convert.ToInt32(fields[7]);
							cInfoWeightTest.MinInd = System.Convert.ToInt32(fields[8]);
							cInfoWeightTest.MaxInd = System.Convert.ToInt32(fields[9]);
							cInfoWeightTest.ErrorsByte = System.Convert.ToInt32(fields[10]);
							cInfoWeightTest.MinForSaleInd = System.Convert.ToInt32(fields[11]);
							cInfoWeightTest.Range = System.Convert.ToInt32(fields[12]);
							cInfoWeightTest.TareInd = System.Convert.ToInt32(fields[13]);
							cInfoWeightTest.DisplayMode = fields[14];
							_displayMode = ScaleEnums.DISPLAY_MODE.TEST_T;
							objeto = cInfoWeightTest;
						}
						else if (string.Equals(mode, "W"))
						{
							if (!data.Contains(" "))
							{
								SimpleLogger.Logger.Error("Response in Weight mode (W) has incorrect format");
								return ScaleConst.FAILED;
							}
							fields = Globals.rgxWhiteSpace.Split(data.Trim(), DevicesCommunication.clavesGetScaleDataForView_W.Length);
							global::ts_client.Structures_Weight.cInfoWeightNormal cInfoWeightNormal = new global::ts_client.Structures_Weight.cInfoWeightNormal();
							cInfoWeightNormal.Type = fields[0];
							cInfoWeightNormal.Tare = System.Convert.ToInt32(System.Convert.ToDouble(fields[1].Replace(".", Globals.decimalSeparator)) * 1000.0);
							// A W-mode parse also updates the static tare, tare-obtained,
							// over/under weight, item, stability and opto-head state, which the
							// static properties expose.
							lastTareValue = cInfoWeightNormal.Tare;
							tareObtained = true;
							// Price and total are Int64 after scaling by 1000.
							cInfoWeightNormal.Price = System.Convert.ToInt64(System.Convert.ToDouble(fields[2].Replace(".", Globals.decimalSeparator)) * 1000.0);
							cInfoWeightNormal.Weight = System.Convert.ToInt32(System.Convert.ToDouble(fields[3].Replace(".", Globals.decimalSeparator)) * 1000.0);
							cInfoWeightNormal.Quantity = System.Convert.ToInt32(fields[4]);
							cInfoWeightNormal.Total = System.Convert.ToInt64(System.Convert.ToDouble(fields[5].Replace(".", Globals.decimalSeparator)) * 1000.0);
							cInfoWeightNormal.HundredGrInd = System.Convert.ToInt32(fields[6]);
							cInfoWeightNormal.PresetTareInd = System.Convert.ToInt32(fields[7]);
							cInfoWeightNormal.FixedProductInd = System.Convert.ToInt32(fields[8]);
							cInfoWeightNormal.FixedTareInd = System.Convert.ToInt32(fields[9]);
							cInfoWeightNormal.StableInd = System.Convert.ToInt32(fields[10]);
							cInfoWeightNormal.MinInd = System.Convert.ToInt32(fields[11]);
							cInfoWeightNormal.ZeroInd = System.Convert.ToInt32(fields[12]);
							cInfoWeightNormal.NextTransEnabledInd = System.Convert.ToInt32(fields[13]);
							cInfoWeightNormal.MinForSaleInd = System.Convert.ToInt32(fields[14]);
							cInfoWeightNormal.MaxInd = System.Convert.ToInt32(fields[15]);
							cInfoWeightNormal.TotalLengthErr = System.Convert.ToInt32(fields[16]);
							cInfoWeightNormal.PriceLengthErr = System.Convert.ToInt32(fields[17]);
							cInfoWeightNormal.WeightLengthErr = System.Convert.ToInt32(fields[18]);
							cInfoWeightNormal.TareLengthErr = System.Convert.ToInt32(fields[19]);
							cInfoWeightNormal.QuantityLengthErr = System.Convert.ToInt32(fields[20]);
							cInfoWeightNormal.ErrorsByte = System.Convert.ToInt32(fields[21]);
							cInfoWeightNormal.InternalCounts = System.Convert.ToInt32(fields[22]);
							cInfoWeightNormal.Range = System.Convert.ToInt32(fields[23]);
							cInfoWeightNormal.LabelNoPaper = System.Convert.ToInt32(fields[24]);
							cInfoWeightNormal.TicketNoPaper = System.Convert.ToInt32(fields[25]);
							cInfoWeightNormal.Label3NoPaper = System.Convert.ToInt32(fields[26]);
							cInfoWeightNormal.TareInd = System.Convert.ToInt32(fields[27]);
							optoHeadvalue = System.Convert.ToInt32(fields[28]);
							optoHeadvalueL3 = System.Convert.ToInt32(fields[29]);
							cInfoWeightNormal.DisplayMode = fields[30];
							if (cInfoWeightNormal.MinInd > 0)
							{
								isNegativeWeight = true;
							}
							else
							{
								isNegativeWeight = false;
							}
							if (cInfoWeightNormal.MaxInd > 0)
							{
								isOverWeight = true;
							}
							else
							{
								isOverWeight = false;
							}
							if (cInfoWeightNormal.TotalLengthErr != 0)
							{
								// A total-length error is reported by setting Total to
								// int.MinValue, and the error flag is then cleared.
								cInfoWeightNormal.Total = int.MinValue;
								cInfoWeightNormal.TotalLengthErr = 0;
							}
							// While stability is being checked, the previous display string is
							// reused, field 31 is ignored and displayStringAnt is left unchanged.
							if (isCheckingStable)
							{
								cInfoWeightNormal.SetDisplayParameters(displayStringAnt);
								cInfoWeightNormal.DisplayParametersString = displayStringAnt.Trim();
							}
							else if (fields.Length > 31)
							{
								cInfoWeightNormal.SetDisplayParameters(fields[31]);
								cInfoWeightNormal.DisplayParametersString = fields[31].Trim();
								displayStringAnt = fields[31];
							}
							else
							{
								cInfoWeightNormal.DisplayParameters = new System.Collections.Generic.Dictionary<string, string>();
								cInfoWeightNormal.DisplayParametersString = string.Empty;
								displayStringAnt = string.Empty;
							}
							// An item counts as present only with a positive price and a
							// display-parameter field in the reply.
							if (cInfoWeightNormal.Price > 0.0 && fields.Length > 31)
							{
								isItem = true;
							}
							else
							{
								isItem = false;
							}
							if (cInfoWeightNormal.StableInd > 0)
							{
								isStable = true;
							}
							else
							{
								isStable = false;
								// Each unstable reading restarts the clock that LastUnstableWeight
								// reports.
								lastUnstableWeight = System.DateTime.Now;
							}
							_displayMode = ScaleEnums.DISPLAY_MODE.NORMAL_W;
							objeto = cInfoWeightNormal;
						}
						else
						{
							SimpleLogger.Logger.Trace("Default");
						}
						// Outside test/adjust mode, the presence of the cut-order file requests a
						// cut; the cut happens only on an opto-head-capable label printer, but the
						// file is deleted either way.
						if (!isTestAdj && System.IO.File.Exists(fileCutOrdLP))
						{
							if (oLabelPrinter != null && oLabelPrinter.IsOptoheadCapable)
							{
								oLabelPrinter.cutPaper();
							}
							try
							{
								System.IO.File.Delete(fileCutOrdLP);
							}
							catch
							{
							}
						}
						return status;
					}
					// A non-OK reply carries an error code in its second field; a reply without
					// one gives FAILED.
					if (fields.Length > 1)
					{
						status = System.Convert.ToInt32(fields[1]);
					}
					else
					{
						status = ScaleConst.FAILED;
					}
					if (status == 248)
					{
						// Code 248 is reported to callers as 125.
						status = 125;
					}
					return status;
				}
				SimpleLogger.Logger.Error("Response has incorrect format");
				return ScaleConst.FAILED;
			}
			catch (System.Exception ex)
			{
				throw ex;
			}
			finally
			{
				dataRead = true;
			}
		}

		/// <summary>
		/// Calls the three-argument overload and discards the auxiliary printing object.
		/// </summary>
		public int GetCurrentInfo(out ScaleEnums.DISPLAY_MODE _displayMode, out object objeto)
		{
			object objetoAux = new object();
			return GetCurrentInfo(out _displayMode, out objeto, out objetoAux);
		}

		/// <summary>
		/// Stores the requested mode even if the call is refused. It maps the mode to a two-letter
		/// code, with GU for any mode not listed, and marks the weight device busy while the
		/// command is sent. A refusal while already busy happens before the try block, so the state
		/// is not reset to idle in that case.
		/// </summary>
		public int ChangeDisplayMode(ScaleEnums.DISPLAY_MODE _mode)
		{
			displayMode = _mode;
			if (oWeight.State == PosConst.POS_S_BUSY)
			{
				SimpleLogger.Logger.Error("JposException: Device busy");
				return ScaleConst.FAILED;
			}
			try
			{
				string modeCode;
				switch (_mode)
				{
				case ScaleEnums.DISPLAY_MODE.NORMAL_W:
					modeCode = "GU";
					break;
				case ScaleEnums.DISPLAY_MODE.TEST_T:
					modeCode = "TE";
					break;
				case ScaleEnums.DISPLAY_MODE.LABELP_LP:
					modeCode = "LP";
					break;
				case ScaleEnums.DISPLAY_MODE.TICKETP_TP:
					modeCode = "TP";
					break;
				case ScaleEnums.DISPLAY_MODE.GENERAL_GT:
					modeCode = "GT";
					break;
				case ScaleEnums.DISPLAY_MODE.MANTEINANCE_MM:
					modeCode = "MM";
					break;
				case ScaleEnums.DISPLAY_MODE.EMPTY_EM:
					modeCode = "EM";
					break;
				case ScaleEnums.DISPLAY_MODE.SCALE_DONE_SC:
					modeCode = "SC";
					break;
				case ScaleEnums.DISPLAY_MODE.LABELP_L3:
					modeCode = "L3";
					break;
				default:
					modeCode = "GU";
					break;
				}
				oWeight.State = PosConst.POS_S_BUSY;
				return sc_updateDisplayMode(modeCode);
			}
			catch (System.Exception ex)
			{
				SimpleLogger.Logger.Error("JposException: " + ex.Message);
				throw ex;
			}
			finally
			{
				oWeight.State = PosConst.POS_S_IDLE;
			}
		}

		/// <summary>
		/// Hashes the device assembly whose path is found in the registry and accepts it if the
		/// four reduced bytes match either of the two signatures listed. Any failure logs the
		/// problem, writes audit activity "08" and throws a new exception with the combined
		/// message.
		/// </summary>
		public void mrFiles_checksum()
		{
			try
			{
				byte[] checksum = GetMD5ReducidoDeFichero(GetPOSFullPath());
				if (checksum.Length < 4)
				{
					throw new System.Exception("DALBEBEX OPEN NET FILE does not exists");
				}
				if ((checksum[0] != 42 || checksum[1] != 221 || checksum[2] != 204 || checksum[3] != 124) && (checksum[0] != 101 || checksum[1] != 41 || checksum[2] != 171 || checksum[3] != 163))
				{
					throw new System.Exception("DALBEBEX OPEN NET FILE checksum is not correct");
				}
				SimpleLogger.Logger.Info("CheckSum checked correctly");
			}
			catch (System.Exception ex)
			{
				SimpleLogger.Logger.Error(ExceptionsScale.getErrorMessage(2048) + ex.Message);
				OWeight.Atf.writeActivity("08");
				throw new System.Exception(ExceptionsScale.getErrorMessage(2048) + ex.Message);
			}
		}

		/// <summary>
		/// Validates the audit file, loads scale info if it is not cached, and compares the stored
		/// software version with the POS major version: a mismatch writes activity "03", and a
		/// missing value is error 2072 outside TEST. Outside TEST it also checks the firmware
		/// version: a missing value gives 2073 and a mismatch writes activity "02". Version
		/// mismatches are logged but still return SUCCESS.
		/// </summary>
		public int checkATF()
		{
			SimpleLogger.Logger.Trace("ts_client.checkATF INI");
			bool isTest = false;
			if (WorkingMode == ScaleEnums.WORKING_MODE.TEST)
			{
				isTest = true;
			}
			int result = OWeight.Atf.checkFile(isTest);
			if (result != ScaleConst.SUCCESS)
			{
				return result;
			}
			// Scale info is fetched only when the cached object is missing or has an empty version
			// string.
			if (infoScale == null || infoScale.ScaleVersionAndChecksum == "")
			{
				infoScale = new global::ts_client.Structures_Weight.cInfoScale();
				OWeight.GetScaleInfo(out infoScale);
			}
			string lastSWVersion = OWeight.Atf.readLastSWVersion();
			if (!string.Equals(lastSWVersion, OWeight.Atf.SIN_VALOR, System.StringComparison.OrdinalIgnoreCase))
			{
				string posMajorVersion = OWeight.Atf.GetPOSMajorVersion();
				if ((lastSWVersion != null) & (posMajorVersion != null) && string.Equals(lastSWVersion, posMajorVersion, System.StringComparison.OrdinalIgnoreCase))
				{
					SimpleLogger.Logger.Trace("ATF DALBEBEX OPEN NET 01 LR version and current DALBEBEX OPEN NET 01 LR version are equals --> " + posMajorVersion);
				}
				else
				{
					SimpleLogger.Logger.Trace("ATF DALBEBEX OPEN NET 01 LR version and current DALBEBEX OPEN NET 01 LR version are different!! --> ATF version: " + lastSWVersion + " - Current version: " + posMajorVersion);
					OWeight.Atf.writeActivity("03", new string[] { lastSWVersion, posMajorVersion });
				}
			}
			else
			{
				SimpleLogger.Logger.Trace("ATF DALBEBEX OPEN NET 01 LR version without value");
				if (!isTest)
				{
					SimpleLogger.Logger.Error(ExceptionsScale.getErrorMessage(2072));
					return 2072;
				}
			}
			if (!isTest)
			{
				string lastFWVersion = OWeight.Atf.readLastFWVersion();
				if (string.Equals(lastFWVersion, OWeight.Atf.SIN_VALOR, System.StringComparison.OrdinalIgnoreCase))
				{
					SimpleLogger.Logger.Trace("ATF FW WLDIBAL version without value");
					SimpleLogger.Logger.Error(ExceptionsScale.getErrorMessage(2073));
					return 2073;
				}
				string scaleVersion = infoScale.ScaleVersion;
				if ((lastFWVersion != null) & (scaleVersion != null) && string.Equals(lastFWVersion, scaleVersion, System.StringComparison.OrdinalIgnoreCase))
				{
					SimpleLogger.Logger.Trace("ATF FW WLDIBAL version and current FW WLDIBAL version are equals --> " + scaleVersion);
				}
				else
				{
					SimpleLogger.Logger.Trace("ATF FW WLDIBAL version and current FW WLDIBAL version are different!! --> ATF version: " + lastFWVersion + " - Current version: " + scaleVersion);
					OWeight.Atf.writeActivity("02", new string[] { lastFWVersion, scaleVersion });
				}
			}
			SimpleLogger.Logger.Trace("ts_client.checkATF FIN");
			return ScaleConst.SUCCESS;
		}

		/// <summary>
		/// data[0] selects the slot (0 label, 1 ticket, 2 counterfoil) and data[1] is the value
		/// stored; other selectors change nothing. data must hold at least two elements, because
		/// the trace reads both.
		/// </summary>
		private void setPrinterType(int[] data)
		{
			SimpleLogger.Logger.Trace("DENTRO DE setPrinterType " + data[0] + "-" + data[1]);
			if (data[0] == 0)
			{
				impLabel = data[1];
			}
			if (data[0] == 1)
			{
				impTicket = data[1];
			}
			if (data[0] == 2)
			{
				impCounterfoil = data[1];
			}
		}

		/// <summary>
		/// Handles command 185 (printer type), 160 (sends a product built from objeto) and 100011
		/// (no action); any other command is logged as not implemented. Command 170 goes to the
		/// default case but skips the before-and-after traces.
		/// </summary>
		public void directIO(int command, int[] data, object objeto)
		{
			SimpleLogger.Logger.Trace("directIO[" + command + "]");
			if (command != 170)
			{
				SimpleLogger.Logger.Trace("Llamada Scale - directIO --> " + command);
			}
			switch (command)
			{
			case 185:
				setPrinterType(data);
				break;
			default:
				SimpleLogger.Logger.Trace("JposException: NOT IMPLEMENTED");
				break;
			case 160:
				oWeight.SendProduct(new Product(objeto));
				break;
			case 100011:
				break;
			}
			if (command != 170)
			{
				SimpleLogger.Logger.Trace("Fin Llamada Scale - directIO --> " + command);
			}
		}

		/// <summary>
		/// Uses the same registry lookup as GetSolutionPath and appends the device assembly's file
		/// name; it returns empty when no key is found.
		/// </summary>
		private static string GetPOSFullPath()
		{
			string path = string.Empty;
			Microsoft.Win32.RegistryKey registryKey = null;
			if (Microsoft.PointOfService.Misc.is64BitOperatingSystem)
			{
				registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\POSfor.NET\\ControlAssemblies\\", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
			}
			if (registryKey == null)
			{
				registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\POSfor.NET\\ControlAssemblies\\", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
			}
			if (registryKey != null)
			{
				object value = registryKey.GetValue("DIBALPOSforNET");
				if (value != null)
				{
					path = value.ToString();
				}
				else
				{
					path = string.Empty;
				}
				registryKey.Close();
				if (!path.EndsWith("\\"))
				{
					path += "\\";
				}
				path += "DALBEBEX.POSforNETDevices.dll";
			}
			return path;
		}

		/// <summary>
		/// Computes the file's 16-byte MD5 and keeps only bytes 0, 4, 8 and 12. A missing file
		/// gives four zero bytes instead of an exception; other I/O errors propagate to the caller.
		/// </summary>
		public static byte[] GetMD5ReducidoDeFichero(string nombreFichero)
		{
			try
			{
				System.IO.FileStream fileStream = new System.IO.FileStream(nombreFichero, System.IO.FileMode.Open, System.IO.FileAccess.Read);
				byte[] hash = new System.Security.Cryptography.MD5CryptoServiceProvider().ComputeHash(fileStream);
				byte[] positions = new byte[4] { 0, 4, 8, 12 };
				byte[] result = new byte[4]
				{
					hash[positions[0]],
					hash[positions[1]],
					hash[positions[2]],
					hash[positions[3]]
				};
				fileStream.Close();
				return result;
			}
			catch (System.IO.FileNotFoundException)
			{
				return new byte[4];
			}
		}

		public static string GetAdapterDriverVersion()
		{
			string driverPath = string.Empty;
			// A 32-bit process on a 64-bit OS at version 6.2 or later uses Sysnative to reach the
			// real System32 despite file system redirection. Any other combination reads System32
			// directly.
			driverPath = ((!(Microsoft.PointOfService.Misc.is64BitOperatingSystem && isW10_orHigher()) || Microsoft.PointOfService.Misc.is64BitProcess) ? "C:\\Windows\\System32\\drivers\\ftser2k.sys" : "C:\\Windows\\Sysnative\\drivers\\ftser2k.sys");
			string version = "";
			// The file version is returned when the driver exists; otherwise the result is an
			// empty string.
			if (System.IO.File.Exists(driverPath))
			{
				return System.Diagnostics.FileVersionInfo.GetVersionInfo(driverPath).FileVersion;
			}
			return version;
		}

		/// <summary>
		/// Tries the generic program name first, then the build that matches the process bitness.
		/// If neither exists, it returns the generic path anyway.
		/// </summary>
		public static string GetTestProgramName()
		{
			string programName = string.Empty;
			programName = ScaleConst.pathTestAjuste + "TS_TechApp.exe";
			if (!System.IO.File.Exists(programName))
			{
				programName = ((!Microsoft.PointOfService.Misc.is64BitProcess) ? (ScaleConst.pathTestAjuste + "TS_TechApp_x86.exe") : (ScaleConst.pathTestAjuste + "TS_TechApp_x64.exe"));
				if (!System.IO.File.Exists(programName))
				{
					programName = ScaleConst.pathTestAjuste + "TS_TechApp.exe";
				}
			}
			return programName;
		}

		public static string GetStringPlatform()
		{
			string platform = "Platform: ";
			// Example: a 64-bit process gives "Platform: x64".
			platform = ((!Microsoft.PointOfService.Misc.is64BitProcess) ? (platform + "x86") : (platform + "x64"));
			return platform;
		}
	}
}
