/*
 * Runs a tray agent that allows one copy per machine. It claims a named mutex and, if another copy
 * holds it, either hands the first argument to that copy over a named pipe or closes it and
 * retries the mutex. It then configures logging, builds the dependency-injection container,
 * migrates or creates the local database and upserts five report templates from embedded
 * resources. Finally it listens on the pipe, shows the tray menu and starts the WebSocket, caller
 * ID, POS scale, barcode and SignalR services with one shared cancellation token.
 * ReloadSettingsAsync swaps that token to restart the services, and OnExit releases the mutex and
 * stops them.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using AlreLix.Ef;
using AlreLix.Configuration;
using AlreLix.Helpers;
using AlreLix.Localization;
using AlreLix.Reports;
using AlreLix.Services;
using AlreLix.Services.Interfaces;
using AlreLix.Views;
using AutoMapper;
using log4net;
using log4net.Config;
using log4net.Repository;
using Microsoft.Extensions.DependencyInjection;
using Stimulsoft.Base;
using Stimulsoft.Base.Licenses;
using Stimulsoft.Report;
using Stimulsoft.Report.Dictionary;
using ModelScaleEntity = AlreLix.Models.ScaleEntity;
using Microsoft.EntityFrameworkCore;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Kjs.AppLife.Update.Controller;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace AlreLix
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Used both by the client in OnStartup, which writes to an already running copy, and by
        /// the server in ListenForCommands, so the two names must stay equal.
        /// </summary>
        private const string PipeName = "AlreLixPipe";

        /// <summary>
        /// Held for the life of the process and released in OnExit; another process that opens the
        /// same name sees createdNew as false.
        /// </summary>
        private Mutex _mutex;
        private NotifyIcon _notifyIcon;
        /// <summary>
        /// Built once in OnStartup; the menu, pipe and protocol handlers resolve windows and
        /// settings from it, so they only work once it exists.
        /// </summary>
        private ServiceProvider _serviceProvider;
        /// <summary>
        /// One token is passed to every started service, so cancelling it signals all of them
        /// together; ReloadSettingsAsync replaces it with a fresh source.
        /// </summary>
        private CancellationTokenSource _wsTokenSource;
        /// <summary>
        /// The icon and its source bitmap are kept as fields so OnExit can dispose them.
        /// </summary>
        private System.Drawing.Icon _icon;
        private Bitmap _iconBitmap;
        private IWebSocketServer _wsServer;
        private ICallerIdService _callerId;
        private IBarcodeService _barcode;
        private IPosScaleService _posScaleService;
        private ISignalRClient _signalRClient;
        private IApiService _apiService;
        /// <summary>
        /// Kept as a field because the completion handler opens its dialogs and applies the update
        /// on this same instance.
        /// </summary>
        private UpdateController _updateController;
        private static readonly ILog _log = LogManager.GetLogger(typeof(App));

        /// <summary>
        /// The order matters: the resolve hook must be in place before types from the redirected
        /// assemblies load, and the SQLite provider must be initialised before EF Core opens the
        /// database.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            RegisterAssemblyResolution();
            SQLitePCL.Batteries_V2.Init();
            // The agent has no main window, so closing a settings or reports window must not end
            // the process; only an explicit Shutdown call does.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            bool createdNew;
            // The constructor asks for ownership; createdNew is false when the named mutex already
            // exists, which means another copy is running.
            _mutex = new Mutex(true, "AlreLixSingleInstance", out createdNew);
            if (!createdNew)
            {
                // The dialog defaults to No, so any answer other than Yes keeps the running copy
                // and ends this one.
                if (MessageBox.Show(
                        "یک نسخه دیگر از عامل TORNEVEL در حال اجرا است. آیا می‌خواهید آن را ببندم و این نسخه را اجرا کنم؟",
                        "عامل TORNEVEL", MessageBoxButton.YesNo, MessageBoxImage.Question,
                        MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    // Only the first argument, such as a protocol link, is forwarded; the running
                    // copy reads it in ListenForCommands. The connect waits at most 100 ms, and
                    // any failure is swallowed so that this copy still exits.
                    if (e.Args.Length > 0)
                    {
                        try
                        {
                            using var client = new NamedPipeClientStream(".", PipeName,
                                PipeDirection.Out);
                            await client.ConnectAsync(100);
                            using var writer =
                                new StreamWriter(client) { AutoFlush = true };
                            await writer.WriteLineAsync(e.Args[0]);
                        }
                        catch
                        {
                        }
                    }

                    // Return right after Shutdown so none of the startup below runs in the copy
                    // that is giving way.
                    Shutdown();
                    return;
                }

                try
                {
                    // CloseOtherInstances throws on the first process it cannot stop, and the
                    // message box shows that wrapped reason.
                    CloseOtherInstances();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        "بستن نسخه‌های دیگر با خطا مواجه شد. لطفاً دوباره تلاش کنید.\n" +
                        ex.Message, "خطا", MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    Shutdown();
                    return;
                }

                // Close the handle that did not create the mutex, then retry up to five times with
                // 500 ms between attempts. createdNew only becomes true once no process holds a
                // handle, so a slow shutdown gets about 2.5 seconds before startup gives up.
                _mutex.Dispose();
                for (int i = 0; i < 5; i++)
                {
                    _mutex = new Mutex(true, "AlreLixSingleInstance", out createdNew);
                    if (createdNew) break;
                    _mutex.Dispose();
                    Thread.Sleep(500);
                }

                if (!createdNew)
                {
                    MessageBox.Show(
                        "امکان اجرای عامل وجود ندارد. لطفاً بعداً دوباره تلاش کنید.",
                        "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                    Shutdown();
                    return;
                }
            }

            // The relative paths for the logs folder and log4net.config resolve against the
            // process working directory, not the executable's folder.
            var repo = LogManager.GetRepository(Assembly.GetEntryAssembly());
            Directory.CreateDirectory("logs");
            XmlConfigurator.Configure(repo, new FileInfo("log4net.config"));

            // The container must exist before localization, because the saved language is read
            // through ISettingsService.
            _serviceProvider = ConfigureServices();
            AgentLocalization.SetLanguage(_serviceProvider.GetRequiredService<ISettingsService>().LoadSettings().Language);
            // Rebuilding the tray icon on each language change refreshes the menu texts, the
            // reading direction and the checked language item.
            AgentLocalization.LanguageChanged += (_, _) => CreateNotifyIcon();
            // The custom report functions are registered before any report template is loaded or
            // precompiled further down.
            LicenseHelper.StimulsoftRegister();
            StiFunctions.AddFunction(
                category: "Conversion",
                name: "ConvertToPersianCalendar",
                title: "ConvertToPersianCalendar",
                description: "Converts a Georgian date to a Persian date By Jane Roe",
                type: typeof(ConversionFunctions),
                returnType: typeof(string),
                resultDescription: "Returns the converted Persian date",
                parameterTypes: new[] { typeof(DateTime) },
                parameterNamesInvariant: new[] { "georgianDate" },
                parameterDescriptions: new[] { "The Georgian date to convert" });

            StiFunctions.AddFunction(
                category: "JsonUtils",
                name: "GetJsonValue",
                title: "GetJsonValue",
                description: "Extracts a value from JSON string by key",
                type: typeof(JsonFunctions),
                returnType: typeof(string),
                resultDescription: "Returns the value from a JSON string by key",
                parameterTypes: new[] { typeof(string), typeof(string) },
                parameterNamesInvariant: new[] { "json", "key" },
                parameterDescriptions: new[] { "The JSON string", "The key to extract (e.g., 'Price')" });
            StiFunctions.AddFunction(
                category: "JsonUtils",
                name: "GetJsonStringList",
                title: "GetJsonStringList",
                description: "Converts a JSON array to a list of strings",
                type: typeof(JsonFunctions),
                returnType: typeof(List<string>),
                resultDescription: "Returns a list of strings from a JSON array",
                parameterTypes: new[] { typeof(string) },
                parameterNamesInvariant: new[] { "jsonArray" },
                parameterDescriptions: new[] { "The JSON array string (e.g., '[\"a\",\"b\"]')" });
            // The context comes from the factory registered in ConfigureServices, so this method
            // owns it and the using disposes it. When migrations are pending they are applied;
            // otherwise EnsureCreated builds the schema only if the database does not exist yet.
            using (var db = _serviceProvider.GetRequiredService<Func<AgentDbContext>>()())
            {
                if ((await db.Database.GetPendingMigrationsAsync()).Any())
                {
                    await db.Database.MigrateAsync();
                }
                else
                {
                    await db.Database.EnsureCreatedAsync();
                }

                // These schema helpers run only after the database has been migrated or created.
                EnsureFaceSamplesTable(db);
                AgentDatabaseConfiguration.EnsureInvoiceScanTimeColumn(db);
                AgentDatabaseConfiguration.EnsureInvoiceSyncColumns(db);
                // Each region below repeats the same steps for one embedded .mrt template. It
                // loads the template, adds the JSON references and saves it as an encrypted
                // string. It then inserts a new row or updates the row that has the same
                // ReportType and ReportDescription, so the stored content is refreshed on every
                // start.
                var assembly = Assembly.GetExecutingAssembly();
                #region چاپ لیبل
                using (var stream = assembly.GetManifestResourceStream("AlreLix.SeedReports.LabelPrinting.mrt"))
                {
                    var sti = new StiReport();
                    sti.Load(stream);
                    ReportHelper.AddJsonReferences(sti);
                    // Whatever later reads ReportContent has to decrypt it with this same key
                    // string.
                    var content = sti.SaveEncryptedReportToString("REPORT_ENCRYPTION_KEY_PLACEHOLDER");
                    var report = new Report
                    {
                        ReportDescription = "چاپ لیبل",
                        IsDefaultReport = true,
                        ReportType = ReportType.Inventory,
                        ReportContent = content
                    };

                    // The lookup key is the type plus the description. Four templates share
                    // ReportType.Sale, so only the description tells their rows apart.
                    var existing = db.Reports.FirstOrDefault(r =>
                        r.ReportType == report.ReportType &&
                        r.ReportDescription == report.ReportDescription);
                    // A new row gets a fresh Guid. An existing row keeps its Id and any columns
                    // not set here, and only its content, default flag and type description are
                    // overwritten.
                    if (existing == null)
                    {
                        report.Id = Guid.NewGuid();
                        report.TypeDescription = report.ReportType.ToFarsiDescription();
                        db.Reports.Add(report);
                    }
                    else
                    {
                        existing.ReportContent = report.ReportContent;
                        existing.IsDefaultReport = report.IsDefaultReport;
                        existing.TypeDescription = report.ReportType.ToFarsiDescription();
                    }

                    // SaveChanges runs only when tracking found a real change. Assigning a value
                    // equal to the stored one leaves the entity unmodified, so nothing is written.
                    if (db.ChangeTracker.HasChanges())
                    {
                        await db.SaveChangesAsync();
                    }
                }
                #endregion

                #region چاپ آشپزخانه
                // This region follows the same upsert as the label report, here for the kitchen
                // printer template under the Sale type.
                using (var stream = assembly.GetManifestResourceStream("AlreLix.SeedReports.KitchenPrinter.mrt"))
                {
                    var sti = new StiReport();
                    sti.Load(stream);
                    ReportHelper.AddJsonReferences(sti);
                    var content = sti.SaveEncryptedReportToString("REPORT_ENCRYPTION_KEY_PLACEHOLDER");
                    var report = new Report
                    {
                        ReportDescription = "چاپ آشپزخانه",
                        IsDefaultReport = true,
                        ReportType = ReportType.Sale,
                        ReportContent = content
                    };

                    var existing = db.Reports.FirstOrDefault(r =>
                        r.ReportType == report.ReportType &&
                        r.ReportDescription == report.ReportDescription);
                    if (existing == null)
                    {
                        report.Id = Guid.NewGuid();
                        report.TypeDescription = report.ReportType.ToFarsiDescription();
                        db.Reports.Add(report);
                    }
                    else
                    {
                        existing.ReportContent = report.ReportContent;
                        existing.IsDefaultReport = report.IsDefaultReport;
                        existing.TypeDescription = report.ReportType.ToFarsiDescription();
                    }

                    if (db.ChangeTracker.HasChanges())
                    {
                        await db.SaveChangesAsync();
                    }
                }
                #endregion

                #region چاپ آشپزخانه تراکنش
                // This region follows the same upsert for the kitchen transaction template, which
                // is told apart from the other Sale templates only by its description.
                using (var stream = assembly.GetManifestResourceStream("AlreLix.SeedReports.KitchenTransaction.mrt"))
                {
                    var sti = new StiReport();
                    sti.Load(stream);
                    ReportHelper.AddJsonReferences(sti);
                    var content = sti.SaveEncryptedReportToString("REPORT_ENCRYPTION_KEY_PLACEHOLDER");
                    var report = new Report
                    {
                        ReportDescription = "چاپ آشپزخانه تراکنش",
                        IsDefaultReport = true,
                        ReportType = ReportType.Sale,
                        ReportContent = content
                    };

                    var existing = db.Reports.FirstOrDefault(r =>
                        r.ReportType == report.ReportType &&
                        r.ReportDescription == report.ReportDescription);
                    if (existing == null)
                    {
                        report.Id = Guid.NewGuid();
                        report.TypeDescription = report.ReportType.ToFarsiDescription();
                        db.Reports.Add(report);
                    }
                    else
                    {
                        existing.ReportContent = report.ReportContent;
                        existing.IsDefaultReport = report.IsDefaultReport;
                        existing.TypeDescription = report.ReportType.ToFarsiDescription();
                    }

                    if (db.ChangeTracker.HasChanges())
                    {
                        await db.SaveChangesAsync();
                    }
                }
                #endregion

                #region فاکتور 80م
                // This region follows the same upsert for the 80 mm receipt template.
                using (var stream = assembly.GetManifestResourceStream("AlreLix.SeedReports.Receipt80m.mrt"))
                {
                    var sti = new StiReport();
                    sti.Load(stream);
                    ReportHelper.AddJsonReferences(sti);
                    var content = sti.SaveEncryptedReportToString("REPORT_ENCRYPTION_KEY_PLACEHOLDER");
                    var report = new Report
                    {
                        ReportDescription = "فاکتور 80م",
                        IsDefaultReport = true,
                        ReportType = ReportType.Sale,
                        ReportContent = content
                    };

                    var existing = db.Reports.FirstOrDefault(r =>
                        r.ReportType == report.ReportType &&
                        r.ReportDescription == report.ReportDescription);
                    if (existing == null)
                    {
                        report.Id = Guid.NewGuid();
                        report.TypeDescription = report.ReportType.ToFarsiDescription();
                        db.Reports.Add(report);
                    }
                    else
                    {
                        existing.ReportContent = report.ReportContent;
                        existing.IsDefaultReport = report.IsDefaultReport;
                        existing.TypeDescription = report.ReportType.ToFarsiDescription();
                    }

                    if (db.ChangeTracker.HasChanges())
                    {
                        await db.SaveChangesAsync();
                    }
                }
                #endregion

                #region فاکتور A4
                // This region follows the same upsert for the A4 receipt template.
                using (var stream = assembly.GetManifestResourceStream("AlreLix.SeedReports.ReceiptA4.mrt"))
                {
                    var sti = new StiReport();
                    sti.Load(stream);
                    ReportHelper.AddJsonReferences(sti);
                    var content = sti.SaveEncryptedReportToString("REPORT_ENCRYPTION_KEY_PLACEHOLDER");
                    var report = new Report
                    {
                        ReportDescription = "فاکتور A4",
                        IsDefaultReport = true,
                        ReportType = ReportType.Sale,
                        ReportContent = content
                    };

                    var existing = db.Reports.FirstOrDefault(r =>
                        r.ReportType == report.ReportType &&
                        r.ReportDescription == report.ReportDescription);
                    if (existing == null)
                    {
                        report.Id = Guid.NewGuid();
                        report.TypeDescription = report.ReportType.ToFarsiDescription();
                        db.Reports.Add(report);
                    }
                    else
                    {
                        existing.ReportContent = report.ReportContent;
                        existing.IsDefaultReport = report.IsDefaultReport;
                        existing.TypeDescription = report.ReportType.ToFarsiDescription();
                    }

                    if (db.ChangeTracker.HasChanges())
                    {
                        await db.SaveChangesAsync();
                    }
                }
                #endregion
                // Precompiling starts only after all five seeds have been saved.
                await _serviceProvider.GetRequiredService<IReportService>().PrecompileReportsAsync();
            }
            // The pipe listener loops forever on a thread-pool thread and is started only after
            // the database work has finished.
            Task.Run(ListenForCommands);
            CreateNotifyIcon();

            // Settings are loaded once, and that one object is handed to every service started
            // below.
            var settingsService = _serviceProvider.GetRequiredService<ISettingsService>();
            var wsSettings = settingsService.LoadSettings();

            _wsServer = _serviceProvider.GetRequiredService<IWebSocketServer>();

            _wsTokenSource = new CancellationTokenSource();
            _log.Info("Starting AlreLix services.");
            // Only the WebSocket server start is awaited. The caller ID, scale and barcode
            // services are started synchronously with the same token.
            await _wsServer.StartAsync(wsSettings, _wsTokenSource.Token);
            _log.Info("WebSocket server started.");

            _callerId = _serviceProvider.GetRequiredService<ICallerIdService>();
            _callerId.Start(wsSettings, _wsTokenSource.Token);
            _log.Info("Caller ID service started.");

            _posScaleService = _serviceProvider.GetRequiredService<IPosScaleService>();
            _posScaleService.Start(wsSettings, _wsTokenSource.Token);
            _log.Info("POS scale service started.");

            _barcode = _serviceProvider.GetRequiredService<IBarcodeService>();
            _barcode.Start(wsSettings, _wsTokenSource.Token);
            _log.Info("Barcode service started.");

            _signalRClient = _serviceProvider.GetRequiredService<ISignalRClient>();
            // The SignalR client is started without awaiting, and a failure is only logged by the
            // continuation in StartSignalRClient.
            StartSignalRClient(wsSettings, _wsTokenSource.Token);

            // IScaleService is registered as DisabledScaleService and is never started here.
            _log.Info("Skipping IScaleService start in AlreLix to avoid scale communication conflicts.");
            // The update check runs in the background, and any setup error is logged without
            // stopping startup.
            CheckForUpdate();
            // The first argument is handled the same way as one forwarded by a second copy through
            // the pipe.
            if (e.Args.Length > 0)
            {
                HandleProtocol(e.Args[0]);
            }

            _log.Info("AlreLix startup completed.");
            // OnExit is attached only at the end, so a startup that returns earlier, such as a
            // copy giving way, never runs it.
            Exit += OnExit;
        }

        /// <summary>
        /// Removing the handler before adding it keeps it registered once even if this method is
        /// called again.
        /// </summary>
        private static void RegisterAssemblyResolution()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        /// <summary>
        /// The caller ID driver resolver gets the first chance. After that, only names on the allow
        /// list are loaded, and only from the application base directory. For a request for
        /// "System.Text.Json, Version=…" this looks for System.Text.Json.dll and loads it when the
        /// file's own name matches. The requested version is never compared, and returning null
        /// lets the runtime report the failure as usual.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve(object? sender, ResolveEventArgs args)
        {
            var requestedAssembly = new AssemblyName(args.Name);

            var callerDriverAssembly = CallerIdDriverAssemblyResolver.TryResolve(requestedAssembly);
            if (callerDriverAssembly is not null)
            {
                return callerDriverAssembly;
            }

            var fileName = requestedAssembly.Name + ".dll";
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }

            if (!ShouldResolveFromBaseDirectory(requestedAssembly.Name))
            {
                return null;
            }

            var candidatePath = Path.Combine(AppContext.BaseDirectory, fileName);
            if (!File.Exists(candidatePath))
            {
                return null;
            }

            try
            {
                // GetAssemblyName reads the file's identity without loading it. A file that is not
                // a valid assembly throws, and the catch turns that into null.
                var candidateName = AssemblyName.GetAssemblyName(candidatePath).Name;
                if (!string.Equals(candidateName, requestedAssembly.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                return Assembly.LoadFrom(candidatePath);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only these shared dependency names, compared without regard to case, are redirected to
        /// the base directory; every other name, and a blank one, returns false.
        /// </summary>
        private static bool ShouldResolveFromBaseDirectory(string assemblyName)
        {
            if (string.IsNullOrWhiteSpace(assemblyName))
            {
                return false;
            }

            return
                string.Equals(assemblyName, "Microsoft.Bcl.AsyncInterfaces", System.
                    StringComparison.OrdinalIgnoreCase) ||
                string.Equals(assemblyName, "System.Text.Encodings.Web", System.StringComparison.
                    OrdinalIgnoreCase) ||
                string.Equals(assemblyName, "System.Text.Json", System.StringComparison.
                    OrdinalIgnoreCase) ||
                string.Equals(assemblyName, "System.Memory", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(assemblyName, "System.Buffers", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(assemblyName, "System.Runtime.CompilerServices.Unsafe", System.
                    StringComparison.OrdinalIgnoreCase) ||
                string.Equals(assemblyName, "System.Numerics.Vectors", System.StringComparison.
                    OrdinalIgnoreCase) ||
                string.Equals(assemblyName, "System.Threading.Tasks.Extensions", System.
                    StringComparison.OrdinalIgnoreCase) ||
                string.Equals(assemblyName, "System.Collections.Immutable", System.StringComparison.
                    OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each pass creates a new server instance, accepts one client and reads a single line. The
        /// call is then marshalled to the UI thread because HandleProtocol opens windows. A client
        /// that disconnects without writing gives null, which HandleProtocol ignores.
        /// </summary>
        private void ListenForCommands()
        {
            while (true)
            {
                using var server = new NamedPipeServerStream(PipeName, PipeDirection.In);
                server.WaitForConnection();
                using var reader = new StreamReader(server);
                var cmd = reader.ReadLine();
                Dispatcher.Invoke(() => HandleProtocol(cmd));
            }
        }

        /// <summary>
        /// Every other process with the same name is targeted. The method first asks it to close
        /// its main window and waits up to 3 seconds, then kills it if it has not exited.
        /// CloseMainWindow returns false when the process has no main window, so that case goes
        /// straight to Kill. The first failure is rethrown with the process name and id, which ends
        /// the loop, and each visited process is disposed in finally.
        /// </summary>
        private static void CloseOtherInstances()
        {
            var current = Process.GetCurrentProcess();
            var others = Process.GetProcessesByName(current.ProcessName)
                .Where(p => p.Id != current.Id);
            foreach (var p in others)
            {
                try
                {
                    if (!p.CloseMainWindow() || !p.WaitForExit(3000))
                    {
                        if (!p.HasExited)
                        {
                            p.Kill();
                            p.WaitForExit(3000);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        $"امکان بستن پردازه {p.ProcessName} با شناسه {p.Id} وجود ندارد.", ex);
                }
                finally
                {
                    p.Dispose();
                }
            }
        }

        /// <summary>
        /// A new bitmap and icon handle are built from the packed c.png on every call. The previous
        /// tray icon and its menu are disposed before the new one is shown, so only one icon stays
        /// in the tray. Menu texts pass through AgentLocalization.T, and the menu direction follows
        /// the current FlowDirection.
        /// </summary>
        private void CreateNotifyIcon()
        {
            var resource = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/c.png"));
            _iconBitmap = new Bitmap(resource!.Stream);
            _icon = System.Drawing.Icon.FromHandle(_iconBitmap.GetHicon());

            if (_notifyIcon != null)
            {
                _notifyIcon.ContextMenuStrip?.Dispose();
                _notifyIcon.Dispose();
            }

            _notifyIcon = new NotifyIcon
            {
                Icon = _icon,
                Visible = true,
                Text = AgentLocalization.T("عامل TORNEVEL")
            };

            var menu = new ContextMenuStrip();
            menu.RightToLeft = AgentLocalization.FlowDirection == System.Windows.FlowDirection.RightToLeft
                ? RightToLeft.Yes
                : RightToLeft.No;
            menu.Items.Add(AgentLocalization.T("لیست گزارش‌ها"), null, (_, _) => ShowReports());
            menu.Items.Add(AgentLocalization.T("تنظیمات"), null, (_, _) => ShowSettings());
            var languageMenu = new ToolStripMenuItem(AgentLocalization.T("زبان"));
            AddLanguageMenuItem(languageMenu, AgentLocalization.T("انگلیسی"), AgentLanguage.English);
            AddLanguageMenuItem(languageMenu, AgentLocalization.T("فارسی"), AgentLanguage.Persian);
            AddLanguageMenuItem(languageMenu, AgentLocalization.T("عربی"), AgentLanguage.Arabic);
            menu.Items.Add(languageMenu);
            menu.Items.Add(AgentLocalization.T("خروج"), null, (_, _) => ExitApplication());
            _notifyIcon.ContextMenuStrip = menu;
        }

        /// <summary>
        /// The checkmark is fixed when the item is created. It only moves after a language change
        /// because the whole menu is rebuilt.
        /// </summary>
        private void AddLanguageMenuItem(ToolStripMenuItem languageMenu, string title, AgentLanguage language)
        {
            var menuItem = new ToolStripMenuItem(title)
            {
                Checked = AgentLocalization.CurrentLanguage == language
            };
            menuItem.Click += (_, _) => ChangeLanguage(language);
            languageMenu.DropDownItems.Add(menuItem);
        }

        /// <summary>
        /// The choice is saved before it is applied, so the next start uses it too. The
        /// LanguageChanged subscription in OnStartup rebuilds the tray menu.
        /// </summary>
        private void ChangeLanguage(AgentLanguage language)
        {
            var settingsService = _serviceProvider.GetRequiredService<ISettingsService>();
            var settings = settingsService.LoadSettings();
            settings.Language = language.ToString();
            settingsService.SaveSettings(settings);
            AgentLocalization.SetLanguage(settings.Language);
        }

        private void HandleProtocol(string? arg)
        {
            if (string.IsNullOrWhiteSpace(arg))
            {
                return;
            }

            arg = arg.ToLowerInvariant();
            if (arg.StartsWith("cerpagent://settings"))
            {
                ShowSettings();
            }
            else if (arg.StartsWith("cerpagent://reports"))
            {
                ShowReports();
            }
        }

        /// <summary>
        /// The version comes from the file version of the executing assembly, because
        /// UseHostAssemblyVersion is false. If that version is missing or malformed, the Version
        /// constructor throws and the error is only logged, so no check takes place. Applying an
        /// update requires administrator rights.
        /// </summary>
        private void CheckForUpdate()
        {
            try
            {
                var executingAssembly = Assembly.GetExecutingAssembly();
                var fileVersion = FileVersionInfo.GetVersionInfo(executingAssembly.Location).FileVersion;

                _updateController = new UpdateController();
                _updateController.ApplicationId = new System.Guid("00000000-0000-0000-0000-000000000000");
                _updateController.PublicKeyToken = @"<RSAKeyValue><Modulus>UPDATE_PUBLIC_KEY_MODULUS_PLACEHOLDER</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
                _updateController.UpdateLocation = GetUpdateLocationFromDirectorUrl(
                    _serviceProvider.GetRequiredService<ISettingsService>().LoadSettings().UpdateDirectorUrl);
                _updateController.UseHostAssemblyVersion = false;
                _updateController.Version = new Version(fileVersion);
                _updateController.ElevationType = UpdateElevationType.RequireAdministratorPrivilege;
                _updateController.CheckForUpdateCompleted += UpdateController_CheckForUpdateCompleted;
                _updateController.CheckForUpdateAsync();
            }
            catch (Exception ex)
            {
                _log.Error(nameof(CheckForUpdate), ex);
            }
        }

        /// <summary>
        /// The URL must be absolute and its path must end in /Director.Xml, compared without regard
        /// to case; otherwise this throws. For a URL ending in ".../app/Director.Xml", the last 12
        /// characters are cut to give ".../app/". A trailing slash is added only if the cut text
        /// lacks one.
        /// </summary>
        private static string GetUpdateLocationFromDirectorUrl(string directorUrl)
        {
            var uri = new Uri(directorUrl, UriKind.Absolute);
            if (!uri.AbsolutePath.EndsWith("/Director.Xml", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("آدرس آپدیت KJS باید به Director.Xml ختم شود: " + directorUrl);
            }

            var location = directorUrl.Substring(0, directorUrl.Length - "Director.Xml".Length);
            return location.EndsWith("/", StringComparison.Ordinal) ? location : location + "/";
        }

        /// <summary>
        /// Nothing happens unless the check reports true and both the check dialog and the download
        /// dialog return OK. Only then is the update applied, and any exception is logged.
        /// </summary>
        private void UpdateController_CheckForUpdateCompleted(object sender, CheckForUpdateCompletedEventArgs e)
        {
            try
            {
                if (e.Result && _updateController.ShowCheckForUpdateDialog() == System.Windows.Forms.DialogResult.OK
                    && _updateController.ShowDownloadUpdateDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    _updateController.ApplyUpdate();
                }
            }
            catch (Exception ex)
            {
                _log.Error(nameof(UpdateController_CheckForUpdateCompleted), ex);
            }
        }

        /// <summary>
        /// SettingsWindow is registered as transient, so each call opens a new window rather than
        /// reusing an open one.
        /// </summary>
        private void ShowSettings()
        {
            var win = _serviceProvider.GetRequiredService<SettingsWindow>();
            win.Show();
            win.Activate();
        }

        /// <summary>
        /// ReportsWindow is also transient, so every menu click or protocol link opens another
        /// window.
        /// </summary>
        private void ShowReports()
        {
            var win = _serviceProvider.GetRequiredService<ReportsWindow>();
            win.Show();
            win.Activate();
        }

        /// <summary>
        /// The old token is cancelled first so anything observing it can stop, and a new token is
        /// handed to every restarted service. The WebSocket start and the SignalR stop are not
        /// awaited, and the returned task is already complete. A caller awaiting this method
        /// therefore does not wait for the services to be running.
        /// </summary>
        public Task ReloadSettingsAsync(Models.AgentSettings settings)
        {
            _wsTokenSource?.Cancel();
            var cts = new CancellationTokenSource();
            _wsTokenSource = cts;
            var token = cts.Token;
            _ = _wsServer?.StartAsync(settings, token);
            _callerId?.Stop();
            _callerId?.Start(settings, token);
            _barcode?.Stop();
            _barcode?.Start(settings, token);
            _posScaleService?.Stop();
            _posScaleService?.Start(settings, token);
            _signalRClient?.StopAsync();
            StartSignalRClient(settings, token);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The continuation fires only when the start task faults and logs its exception; success
        /// and cancellation are ignored. If the client was never resolved, the null check skips the
        /// start entirely.
        /// </summary>
        private void StartSignalRClient(Models.AgentSettings settings, CancellationToken token)
        {
            _signalRClient?.StartAsync(settings, token).ContinueWith(
                t => _log.Error("SignalR client start failed.", t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Most services are singletons shared for the whole run, while the report service and both
        /// windows are transient. The Func factory builds contexts from the options that
        /// AddDbContext registered, and the caller owns and disposes each one. The scale lookup
        /// opens its own context per call, reads without tracking and returns null when no row has
        /// the given ScaleId. IScaleService is mapped to a disabled implementation.
        /// </summary>
        private ServiceProvider ConfigureServices()
        {
            var services = new ServiceCollection();
            services.AddSingleton<ISettingsService, SettingsService>();
            services.AddDbContext<AgentDbContext>(AgentDatabaseConfiguration.Configure);
            services.AddSingleton<IMapper>(_ => new MapperConfiguration(cfg =>
            {
                cfg.AddProfile<ReportProfile>();
            }).CreateMapper());
            services.AddTransient<IReportService, ReportService>();
            services.AddSingleton<IPrinterService, PrinterService>();
            services.AddSingleton<ITiamService, TiamService>();
            services.AddSingleton<IPosService, PosService>();
            services.AddSingleton<Func<AgentDbContext>>(sp =>
            {
                var options = sp.GetRequiredService<DbContextOptions<AgentDbContext>>();
                return () => new AgentDbContext(options);
            });
            services.AddSingleton<Func<int, Task<ModelScaleEntity>>>(sp =>
            {
                var dbContextFactory = sp.GetRequiredService<Func<AgentDbContext>>();
                return async scaleId =>
                {
                    using var db = dbContextFactory();
                    return await db.Scales.AsNoTracking().FirstOrDefaultAsync(s => s.ScaleId == scaleId);
                };
            });
            services.AddSingleton<IScaleReceiptPersistenceService, ScaleReceiptPersistenceService>();
            services.AddSingleton<IScaleService, DisabledScaleService>();
            services.AddSingleton<IWebSocketServer, WebSocketServer>();
            services.AddSingleton<IApiService, ApiService>();
            services.AddSingleton<ISignalRClient, SignalRClient>();
            services.AddSingleton<ICallerIdService, CallerIdService>();
            services.AddSingleton<IBarcodeService, BarcodeService>();
            services.AddSingleton<IPosScaleService, PosScaleService>();
            services.AddSingleton<IWindowsServiceManager, WindowsServiceManager>();
            services.AddTransient<SettingsWindow>();
            services.AddTransient<ReportsWindow>();

            return services.BuildServiceProvider();
        }

        /// <summary>
        /// Shutdown raises the Exit event, which runs OnExit only if startup reached the point
        /// where that handler was attached.
        /// </summary>
        private void ExitApplication()
        {
            if (MessageBox.Show(
                    AgentLocalization.T("آیا برای خروج مطمئن هستید؟"),
                    AgentLocalization.T("عامل TORNEVEL"),
                    MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                Shutdown();
            }
        }

        /// <summary>
        /// The tray icon is disposed first so it leaves the tray at once, and the shared token is
        /// cancelled last. An exception in any step is swallowed and skips every step after it.
        /// </summary>
        private void OnExit(object sender, ExitEventArgs e)
        {
            try
            {
                _notifyIcon?.Dispose();
                _icon?.Dispose();
                _iconBitmap?.Dispose();
                _mutex?.ReleaseMutex();
                _callerId?.Stop();
                _barcode?.Stop();
                _posScaleService?.Stop();
                _apiService?.StopAsync();
                _signalRClient?.StopAsync();
                _wsTokenSource?.Cancel();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Delegates straight to AgentDatabaseConfiguration with the caller's open context.
        /// </summary>
        private static void EnsureFaceSamplesTable(AgentDbContext db)
        {
            AgentDatabaseConfiguration.EnsureFaceSamplesTable(db);
        }
    }
}
