/*
 * Backs the settings window. It loads the agent settings through the settings service into the
 * controls of each tab and lets the user edit network, cash drawer, caller ID, barcode scanner,
 * card reader, scale and Windows service options. On Save it writes the controls back into the
 * same settings object, syncs scales to the database and asks the application to reload. Scales
 * live in the database and are edited as ScaleSettings objects in an observable list, and scale
 * receipts are queried by Persian date range into two grids. Card reader and serial scale tests
 * run against live hardware through the POS service and a scale listener, with running and
 * connection state kept in fields that the buttons read. Card reader edits stay in the editor
 * controls until SaveSelectedPosDevice flushes them into the selected device, which has to happen
 * before any selection change, test or save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Microsoft.PointOfService;
using AlreLix.Ef;
using AlreLix.Helpers;
using AlreLix.Localization;
using AlreLix.Models;
using AlreLix.Services;
using AlreLix.Services.Interfaces;

namespace AlreLix.Views
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Pairs a provider key with its display text. The key is what devices store and what the
        /// model combo uses as its selected value; the text is what the user sees.
        /// </summary>
        private sealed class PosDeviceOption
        {
            public PosDeviceOption(string key, string displayName)
            {
                Key = key;
                DisplayName = displayName;
            }

            public string Key { get; }
            public string DisplayName { get; }
        }

        /// <summary>
        /// Pairs a serial scale type with its display text for the type combo, whose selected value
        /// is compared as a PosScaleType.
        /// </summary>
        private sealed class PosScaleTypeOption
        {
            public PosScaleTypeOption(PosScaleType value, string displayName)
            {
                Value = value;
                DisplayName = displayName;
            }

            public PosScaleType Value { get; }
            public string DisplayName { get; }
        }

        /// <summary>
        /// Pairs a scale model with display text for the scale model combo, whose selected value is
        /// read back as a ScaleModel when the user changes it.
        /// </summary>
        private sealed class ScaleModelOption
        {
            public ScaleModelOption(ScaleModel value, string displayName)
            {
                Value = value;
                DisplayName = displayName;
            }

            public ScaleModel Value { get; }
            public string DisplayName { get; }
        }

        /// <summary>
        /// One checkbox row in the receipt tab's scale filter. ScaleId holds the scale number, and
        /// IsSelected is settable so the user's choice can be carried over when
        /// RefreshScaleReceiptScaleSelections rebuilds the rows.
        /// </summary>
        private sealed class ScaleSelectionItem
        {
            public ScaleSelectionItem(int scaleId, string name, ScaleModel model, bool isSelected)
            {
                ScaleId = scaleId;
                Name = name;
                Model = model;
                IsSelected = isSelected;
            }

            public int ScaleId { get; }
            public string Name { get; }
            public ScaleModel Model { get; }
            public bool IsSelected { get; set; }
            /// <summary>
            /// Shown text built from name, number and model display, e.g. name Front, number 21 and
            /// model RadinMk2 give Front (21) followed by the model text from ToScaleModelDisplay.
            /// </summary>
            public string DisplayTitle => $"{Name} ({ScaleId}) - {ToScaleModelDisplay(Model)}";
        }

        /// <summary>
        /// Read-only row of the receipts grid, built from an invoice entity in
        /// LoadScaleReceiptsButton_Click; InvoiceId is kept so the details grid can query that
        /// invoice's lines.
        /// </summary>
        private sealed class ScaleReceiptGridItem
        {
            public ScaleReceiptGridItem(
                int invoiceId,
                int receiptNo,
                string receiptTimePersian,
                string scaleTitle,
                string scaleModelDisplay,
                int totalAmounts,
                int totalWeights)
            {
                InvoiceId = invoiceId;
                ReceiptNo = receiptNo;
                ReceiptTimePersian = receiptTimePersian;
                ScaleTitle = scaleTitle;
                ScaleModelDisplay = scaleModelDisplay;
                TotalAmounts = totalAmounts;
                TotalWeights = totalWeights;
            }

            public int InvoiceId { get; }
            public int ReceiptNo { get; }
            public string ReceiptTimePersian { get; }
            public string ScaleTitle { get; }
            public string ScaleModelDisplay { get; }
            public int TotalAmounts { get; }
            public int TotalWeights { get; }
        }

        /// <summary>
        /// Read-only row of the receipt details grid; its string columns arrive already defaulted
        /// to empty when the stored value is null.
        /// </summary>
        private sealed class ScaleReceiptDetailGridItem
        {
            public ScaleReceiptDetailGridItem(
                string itemCode,
                string name,
                int quantity,
                string unit,
                int price,
                int totalPrice,
                int discount,
                int totalDiscount)
            {
                ItemCode = itemCode;
                Name = name;
                Quantity = quantity;
                Unit = unit;
                Price = price;
                TotalPrice = totalPrice;
                Discount = discount;
                TotalDiscount = totalDiscount;
            }

            public string ItemCode { get; }
            public string Name { get; }
            public int Quantity { get; }
            public string Unit { get; }
            public int Price { get; }
            public int TotalPrice { get; }
            public int Discount { get; }
            public int TotalDiscount { get; }
        }

        private readonly ISettingsService _settingsService;
        private readonly IPosService _posService;
        /// <summary>
        /// Creates a fresh database context per operation; every caller here disposes it with
        /// using, so no context outlives one query or one save.
        /// </summary>
        private readonly Func<AgentDbContext> _dbContextFactory;
        private readonly IWindowsServiceManager _windowsServiceManager;
        /// <summary>
        /// Settings object loaded in the constructor and changed in place by Save; the test-item
        /// sender reads the API port from it, so it uses the port loaded at open, not the text box.
        /// </summary>
        private AgentSettings _settings;
        /// <summary>
        /// Device currently shown in the card reader editor; null means the editor is cleared and
        /// SaveSelectedPosDevice does nothing.
        /// </summary>
        private PosDeviceSettings? _selectedPosDevice;
        /// <summary>
        /// Scale currently shown in the scale detail controls; the change handlers write edits
        /// straight into this object.
        /// </summary>
        private ScaleSettings? _selectedScale;
        /// <summary>
        /// Set while UpdateScaleDetailControls fills the controls, so the change handlers ignore
        /// those programmatic updates instead of writing them back into the scale.
        /// </summary>
        private bool _isUpdatingScaleControls;
        /// <summary>
        /// Token source for the running card reader test; null when no test is running.
        /// </summary>
        private CancellationTokenSource? _posTestCts;
        /// <summary>
        /// Id of the payment request under test, used to ask the POS service to cancel it;
        /// Guid.Empty means there is nothing to cancel.
        /// </summary>
        private Guid _posTestRequestId;
        /// <summary>
        /// True from the start of a card reader test until its result is shown; it decides which of
        /// Test and Cancel is enabled.
        /// </summary>
        private bool _isPosTestRunning;
        /// <summary>
        /// Foreground captured from the status text at startup, restored whenever a status is set
        /// without a brush.
        /// </summary>
        private Brush? _defaultPosStatusBrush;
        /// <summary>
        /// Listener for the serial scale; at most one exists, because ConnectPosScale disconnects
        /// any previous one first.
        /// </summary>
        private IPosScaleListener? _posScaleListener;
        private bool _isPosScaleConnected;
        private Brush? _defaultPosScaleStatusBrush;

        /// <summary>
        /// Plain lists that do not notify bindings, so every add or remove is followed by
        /// Items.Refresh on the bound list box.
        /// </summary>
        private List<BarcodeDeviceSettings> _barcodeDevices = new();
        private List<PosDeviceSettings> _posDevices = new();
        /// <summary>
        /// Observable collections bound in the constructor; adding and clearing items updates the
        /// bound list box and grids directly.
        /// </summary>
        private readonly ObservableCollection<ScaleSettings> _scales = new();
        private readonly ObservableCollection<ScaleSelectionItem> _receiptScaleSelections = new();
        private readonly ObservableCollection<ScaleReceiptGridItem> _scaleReceipts = new();
        private readonly ObservableCollection<ScaleReceiptDetailGridItem> _scaleReceiptDetails = new();
        /// <summary>
        /// Card reader providers offered in the model combo, in display order; lookups elsewhere
        /// match Key case-insensitively and then store the Key's casing from this list.
        /// </summary>
        private static readonly List<PosDeviceOption> PosOptions = new()
        {
            new PosDeviceOption("SAMAN", "سامان کیش"),
            new PosDeviceOption("TADBIR", "تدبیر"),
            new PosDeviceOption("PASARGAD", "پاسارگاد"),
            new PosDeviceOption("SIMULATOR", "شبیه ساز"),
            new PosDeviceOption("PARSIAN", "پرداخت الکترونیک پارسیان"),
            new PosDeviceOption("AP", "آسان پرداخت"),
            new PosDeviceOption("MELLI", "سداد بانک ملی"),
            new PosDeviceOption("NEWMELLAT", "ملت جدید"),
            new PosDeviceOption("MASKAN", "مسکن"),
            new PosDeviceOption("MELLAT", "ملت قدیم"),
            new PosDeviceOption("PNA", "پرداخت نوین آرین اقتصاد نوین"),
            new PosDeviceOption("MELLATDLL", "ملت مستقیم"),
            new PosDeviceOption("ENIAC", "انیاک"),
            new PosDeviceOption("FANAVA", "فناوا کارت"),
            new PosDeviceOption("NAVACO", "ناواکو"),
            new PosDeviceOption("NEWSAMAN", "سامان کیش جدید"),
            new PosDeviceOption("IRANKISH", "ایران کیش"),
            new PosDeviceOption("BAMAN", "بامان")
        };

        /// <summary>
        /// Scale models offered for database scales; the same display texts are repeated in
        /// ToScaleModelDisplay, so a new model needs an entry in both places.
        /// </summary>
        private static readonly List<ScaleModelOption> ScaleModelOptions = new()
        {
            new ScaleModelOption(ScaleModel.Radin6700, "رادین 6700"),
            new ScaleModelOption(ScaleModel.RadinMk2, "رادین MK2"),
            new ScaleModelOption(ScaleModel.DalbebexM525, "Dalbebex M525")
        };

        /// <summary>
        /// Serial scale types offered in the type combo; only some of them can actually be
        /// connected, as ConnectPosScale checks.
        /// </summary>
        private static readonly List<PosScaleTypeOption> PosScaleTypeOptions = new()
        {
            new PosScaleTypeOption(PosScaleType.NoPosScale, PosScaleTypeExtensions.ToDisplayName(PosScaleType.NoPosScale)),
            new PosScaleTypeOption(PosScaleType.SadrKara, PosScaleTypeExtensions.ToDisplayName(PosScaleType.SadrKara)),
            new PosScaleTypeOption(PosScaleType.TakinArka, PosScaleTypeExtensions.ToDisplayName(PosScaleType.TakinArka)),
            new PosScaleTypeOption(PosScaleType.TozinElectronic, PosScaleTypeExtensions.ToDisplayName(PosScaleType.TozinElectronic)),
            new PosScaleTypeOption(PosScaleType.Vista, PosScaleTypeExtensions.ToDisplayName(PosScaleType.Vista)),
            new PosScaleTypeOption(PosScaleType.VistaU, PosScaleTypeExtensions.ToDisplayName(PosScaleType.VistaU)),
            new PosScaleTypeOption(PosScaleType.T7, PosScaleTypeExtensions.ToDisplayName(PosScaleType.T7)),
            new PosScaleTypeOption(PosScaleType.Cs1200, PosScaleTypeExtensions.ToDisplayName(PosScaleType.Cs1200)),
            new PosScaleTypeOption(PosScaleType.OldTozin, PosScaleTypeExtensions.ToDisplayName(PosScaleType.OldTozin)),
            new PosScaleTypeOption(PosScaleType.NewTakin, PosScaleTypeExtensions.ToDisplayName(PosScaleType.NewTakin)),
            new PosScaleTypeOption(PosScaleType.ZEQB, PosScaleTypeExtensions.ToDisplayName(PosScaleType.ZEQB)),
            new PosScaleTypeOption(PosScaleType.VistaBOld, PosScaleTypeExtensions.ToDisplayName(PosScaleType.VistaBOld)),
            new PosScaleTypeOption(PosScaleType.DigiM1, PosScaleTypeExtensions.ToDisplayName(PosScaleType.DigiM1)),
            new PosScaleTypeOption(PosScaleType.Simulator, PosScaleTypeExtensions.ToDisplayName(PosScaleType.Simulator))
        };

        /// <summary>
        /// Fixed amount of a card reader test, in rial; GetTestRequestTotal divides it by 10 for
        /// devices set to convert toman to rial.
        /// </summary>
        private static readonly decimal PosTestAmountRial = 10000m;

        /// <summary>
        /// Wires the window in a fixed order: controls are created, localization applied, settings
        /// loaded and copied into each tab, handlers attached, and first selections made. Several
        /// of these steps depend on values or handlers set up by an earlier step.
        /// </summary>
        public SettingsWindow(ISettingsService settingsService, IPosService posService, Func<AgentDbContext> dbContextFactory, IWindowsServiceManager windowsServiceManager)
        {
            _settingsService = settingsService;
            _posService = posService;
            _dbContextFactory = dbContextFactory;
            _windowsServiceManager = windowsServiceManager;
            InitializeComponent();
            // Localized texts are applied now and again on every language change through
            // OnLanguageChanged.
            AgentLocalization.Apply(this);
            AgentLocalization.LanguageChanged += OnLanguageChanged;
            // The default status brush must be captured before SetPosTestState, which falls back
            // to it when no brush is passed.
            _defaultPosStatusBrush = PosTestStatusTextBlock.Foreground ?? Brushes.Black;
            SetPosTestState(false, string.Empty);
            _settings = _settingsService.LoadSettings();
            // Missing nested sections are replaced with defaults so later reads of PosScale and
            // WindowsService never dereference null.
            _settings.PosScale ??= new PosScaleSettings();
            _settings.WindowsService ??= new WindowsServiceSettings();
            // Auto start comes from the settings service rather than the settings object, and Save
            // writes it back through a separate call.
            AutoStartCheckBox.IsChecked = _settingsService.GetAutoStart();
            ReceiveScaleDataCheckBox.IsChecked = _settings.ReceiveScaleData;
            IsOldDalbebexCheckBox.IsChecked = _settings.IsOldDalbebex;
            UseDalbebexRegisterCheckBox.IsChecked = _settings.UseDalbebexRegister;
            // The type combo is matched by PosScaleType value, so the saved model selects its
            // option directly.
            PosScaleTypeComboBox.ItemsSource = PosScaleTypeOptions;
            PosScaleTypeComboBox.SelectedValue = _settings.PosScale.Model;
            // Port names are the serial ports present right now; setting the combo's text
            // afterwards keeps a saved port visible even when it is not in that list.
            PosScaleComPortComboBox.ItemsSource = System.IO.Ports.SerialPort.GetPortNames();
            PosScaleComPortComboBox.Text = _settings.PosScale.ComPort ?? string.Empty;
            // Written with invariant culture so the box shows plain digits that the later
            // int.TryParse calls read back.
            PosScaleBaudRateTextBox.Text = _settings.PosScale.BaudRate.ToString(CultureInfo.InvariantCulture);
            _defaultPosScaleStatusBrush = PosScaleConnectionStatusTextBlock.Foreground ?? Brushes.Black;
            // Nothing is connected yet, so this enables Connect and disables Disconnect.
            RefreshPosScaleConnectionState();
            // The configuration handlers are attached only after the initial values are set, so
            // filling the controls cannot trigger a disconnect.
            PosScaleConnectButton.Click += PosScaleConnectButton_Click;
            PosScaleDisconnectButton.Click += PosScaleDisconnectButton_Click;
            PosScaleTypeComboBox.SelectionChanged += PosScaleConfigurationChanged;
            PosScaleComPortComboBox.SelectionChanged += PosScaleConfigurationChanged;
            PosScaleComPortComboBox.LostFocus += PosScaleConfigurationChanged;
            PosScaleBaudRateTextBox.TextChanged += PosScaleConfigurationChanged;
            // Network
            IpComboBox.ItemsSource = GetLocalIps();
            // The text is set after the list, so a saved address that is not one of the local ones
            // still shows.
            IpComboBox.Text = _settings.WebSocketIp;
            PortTextBox.Text = _settings.WebSocketPort.ToString();
            ApiPortTextBox.Text = _settings.ApiPort.ToString();
            SignalRUrlTextBox.Text = _settings.SignalRUrl;
            ApiBearerKeyBox.Password = _settings.ApiBearerKey ?? string.Empty;
            // Cash Drawer
            CashDrawerTypeComboBox.SelectedIndex = (int)_settings.CashDrawerType;
            // Only a command of at least five values fills the five boxes; a shorter one leaves
            // them untouched, and Save then writes 0 for any box that does not parse. The combo
            // index just above is used directly as the CashDrawerType value, so item order must
            // match the enum.
            if (_settings.CashDrawerCommand.Length >= 5)
            {
                CashCmd0TextBox.Text = _settings.CashDrawerCommand[0].ToString();
                CashCmd1TextBox.Text = _settings.CashDrawerCommand[1].ToString();
                CashCmd2TextBox.Text = _settings.CashDrawerCommand[2].ToString();
                CashCmd3TextBox.Text = _settings.CashDrawerCommand[3].ToString();
                CashCmd4TextBox.Text = _settings.CashDrawerCommand[4].ToString();
            }
            UsbTriggerPortTextBox.Text = _settings.UsbTriggerPort.ToString();
            // Caller ID
            CallerIdDriverTextBox.Text = _settings.CallerIdDriverPath;
            ComPortComboBox.ItemsSource = System.IO.Ports.SerialPort.GetPortNames();
            ComPortComboBox.Text = _settings.CallerIdComPort;
            BaudRateTextBox.Text = _settings.CallerIdBaudRate;
            // A stored driver path loads the driver's models first, so the model combo has items
            // before its saved text is set below.
            if (!string.IsNullOrEmpty(_settings.CallerIdDriverPath))
            {
                LoadCallerIdDriver(_settings.CallerIdDriverPath);
            }
            CallerIdModelComboBox.Text = _settings.CallerIdModel;
            // Barcode Scanner
            _barcodeDevices = _settings.BarcodeScanners?.ToList() ?? new List<BarcodeDeviceSettings>();
            // Working copy of the scanner list; Save assigns this same list back to the settings.
            ActiveScannerListBox.ItemsSource = _barcodeDevices;
            // Fills the available scanner list from the PointOfService explorer; a failure leaves
            // it empty.
            LoadScanners();
            AddScannerButton.Click += AddScannerButton_Click;
            RemoveScannerButton.Click += RemoveScannerButton_Click;
            ActiveScannerListBox.SelectionChanged += ActiveScannerListBox_SelectionChanged;
            // POS
            PosModelComboBox.ItemsSource = PosOptions;
            // Preselects the first provider so Add has a model to use even before the user picks
            // one.
            if (PosOptions.Count > 0)
            {
                PosModelComboBox.SelectedIndex = 0;
            }
            // Each stored device is normalized to a known provider key and display name, then its
            // card reader number is repaired, before the list is bound.
            _posDevices = _settings.PosDevices?.Select(NormalizePosDevice).ToList() ?? new List<PosDeviceSettings>();
            EnsureCardReaderNumbers();
            PosDevicesListBox.ItemsSource = _posDevices;
            PosDevicesListBox.SelectionChanged += PosDevicesListBox_SelectionChanged;
            AddPosButton.Click += AddPosButton_Click;
            RemovePosButton.Click += RemovePosButton_Click;
            PosTestButton.Click += PosTestButton_Click;
            PosCancelTestButton.Click += PosCancelTestButton_Click;
            // Selecting the first device raises SelectionChanged, which fills the editor and
            // refreshes the test buttons; with no devices the buttons are refreshed directly.
            if (_posDevices.Count > 0)
            {
                PosDevicesListBox.SelectedIndex = 0;
            }
            else
            {
                RefreshPosTestButtons();
            }
            // Scales
            MigrateScalesFromSettings();
            // Runs after the migration call above, so scales that existed only in the settings
            // file appear in the list too.
            LoadScalesFromDatabase();
            ScaleListBox.ItemsSource = _scales;
            ScaleModelComboBox.ItemsSource = ScaleModelOptions;
            ScaleReceiptScaleListBox.ItemsSource = _receiptScaleSelections;
            ScaleReceiptsDataGrid.ItemsSource = _scaleReceipts;
            ScaleReceiptDetailsDataGrid.ItemsSource = _scaleReceiptDetails;
            ScaleListBox.SelectionChanged += ScaleListBox_SelectionChanged;
            AddScaleButton.Click += AddScaleButton_Click;
            RemoveScaleButton.Click += RemoveScaleButton_Click;
            ScaleModelComboBox.SelectionChanged += ScaleModelComboBox_SelectionChanged;
            ScaleIpTextBox.TextChanged += ScaleIpTextBox_TextChanged;
            ScaleDescriptionTextBox.TextChanged += ScaleDescriptionTextBox_TextChanged;
            ScaleIsActiveCheckBox.Checked += ScaleIsActiveCheckBox_CheckedChanged;
            ScaleIsActiveCheckBox.Unchecked += ScaleIsActiveCheckBox_CheckedChanged;
            // The first scale is selected through the already attached handler; with none, the
            // detail controls are cleared and disabled instead.
            if (_scales.Count > 0)
            {
                ScaleListBox.SelectedIndex = 0;
            }
            else
            {
                UpdateScaleDetailControls(null);
            }
            InitializeScaleReceiptTabDefaults();
            // Built after the scales are loaded, so every scale starts as a checked receipt
            // filter.
            RefreshScaleReceiptScaleSelections();
            LoadScaleReceiptsButton.Click += LoadScaleReceiptsButton_Click;
            SendTestScaleItemButton.Click += SendTestScaleItemButton_Click;
            ClearScaleReceiptsButton.Click += ClearScaleReceiptsButton_Click;
            ScaleReceiptsDataGrid.SelectionChanged += ScaleReceiptsDataGrid_SelectionChanged;
            // Windows Service
            ServiceNameTextBox.Text = string.IsNullOrWhiteSpace(_settings.WindowsService.ServiceName)
                ? "EvvoDorService"
                : _settings.WindowsService.ServiceName;
            var serviceUserNames = _windowsServiceManager.GetAvailableServiceUserNames();
            ServiceUserNameComboBox.ItemsSource = serviceUserNames;
            ServiceUserNameComboBox.Text = _settings.WindowsService.ServiceUserName ?? string.Empty;
            ServicePasswordBox.Password = _settings.WindowsService.ServicePassword ?? string.Empty;
            InstallServiceButton.Click += InstallServiceButton_Click;
            UninstallServiceButton.Click += UninstallServiceButton_Click;
            StartServiceButton.Click += StartServiceButton_Click;
            StopServiceButton.Click += StopServiceButton_Click;
            RefreshServiceStatusButton.Click += RefreshServiceStatusButton_Click;
            ValidateServiceCredentialButton.Click += ValidateServiceCredentialButton_Click;
            // Shows the current state of the named service as soon as the window opens.
            RefreshServiceStatus();
            // Save/Cancel
            SaveButton.Click += SaveButton_Click;
            CancelButton.Click += (_, _) => Close();
            BrowseDriverButton.Click += BrowseDriverButton_Click;
            // Load reads whatever path is in the box, which Browse fills without loading anything.
            LoadDriverButton.Click += (_, _) => LoadCallerIdDriver(CallerIdDriverTextBox.Text);
        }
        /// <summary>
        /// Lists the IPv4 addresses that the local host name resolves to, as choices for the
        /// WebSocket address; IPv6 addresses are filtered out.
        /// </summary>
        private static IEnumerable<string> GetLocalIps() =>
            Dns.GetHostAddresses(Dns.GetHostName())
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.ToString());

        /// <summary>
        /// Shows the selected scale in the detail controls, or clears them when nothing or a
        /// non-scale item is selected.
        /// </summary>
        private void ScaleListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ScaleListBox.SelectedItem is ScaleSettings scale)
            {
                UpdateScaleDetailControls(scale);
            }
            else
            {
                UpdateScaleDetailControls(null);
            }
        }

        /// <summary>
        /// Adds an active Radin6700 scale with the lowest free number from 21 up and selects it for
        /// editing; nothing reaches the database until Save runs SaveScalesAsync.
        /// </summary>
        private void AddScaleButton_Click(object sender, RoutedEventArgs e)
        {
            var scale = new ScaleSettings
            {
                ScaleNumber = GetNextScaleNumber(),
                Model = ScaleModel.Radin6700,
                IsActive = true
            };
            _scales.Add(scale);
            RefreshScaleList();
            ScaleListBox.SelectedItem = scale;
        }

        /// <summary>
        /// Removes the selected scale from the list only; its database row is deleted when Save
        /// runs SaveScalesAsync.
        /// </summary>
        private void RemoveScaleButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedScale != null)
            {
                var index = _scales.IndexOf(_selectedScale);
                if (index >= 0)
                {
                    _scales.RemoveAt(index);
                    RefreshScaleList();
                    if (_scales.Count > 0)
                    {
                        // Keeps the selection at the same position, or on the new last item when
                        // the last one was removed; e.g. removing index 2 of three scales selects
                        // index 1.
                        ScaleListBox.SelectedIndex = Math.Min(index, _scales.Count - 1);
                    }
                    else
                    {
                        UpdateScaleDetailControls(null);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the chosen model into the selected scale unless the change came from
        /// UpdateScaleDetailControls.
        /// </summary>
        private void ScaleModelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingScaleControls)
            {
                return;
            }

            if (_selectedScale != null && ScaleModelComboBox.SelectedValue is ScaleModel model)
            {
                _selectedScale.Model = model;
            }
        }

        /// <summary>
        /// Each keystroke updates the selected scale's address; the guard stops the clearing done
        /// by UpdateScaleDetailControls from erasing it.
        /// </summary>
        private void ScaleIpTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingScaleControls || _selectedScale == null)
            {
                return;
            }
            _selectedScale.IpAddress = ScaleIpTextBox.Text;
        }

        /// <summary>
        /// The description is also the scale's stored name, so both the scale list and the receipt
        /// filter are refreshed to show it.
        /// </summary>
        private void ScaleDescriptionTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingScaleControls || _selectedScale == null)
            {
                return;
            }
            _selectedScale.Description = ScaleDescriptionTextBox.Text;
            // Refresh list to update display text
            RefreshScaleList();
        }

        /// <summary>
        /// Checked and Unchecked both land here; only a true IsChecked counts as active.
        /// </summary>
        private void ScaleIsActiveCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingScaleControls || _selectedScale == null)
            {
                return;
            }
            _selectedScale.IsActive = ScaleIsActiveCheckBox.IsChecked == true;
        }

        /// <summary>
        /// Makes the given scale the edit target and fills the detail controls from it, or clears
        /// and disables them for null.
        /// </summary>
        private void UpdateScaleDetailControls(ScaleSettings? scale)
        {
            // The flag is cleared in finally so an exception while filling controls cannot leave
            // every scale edit handler switched off.
            _isUpdatingScaleControls = true;
            try
            {
                _selectedScale = scale;
                if (scale == null)
                {
                    ScaleDetailsGroup.IsEnabled = false;
                    ScaleNumberTextBox.Text = string.Empty;
                    ScaleModelComboBox.SelectedIndex = -1;
                    ScaleIpTextBox.Text = string.Empty;
                    ScaleDescriptionTextBox.Text = string.Empty;
                    ScaleIsActiveCheckBox.IsChecked = false;
                    RemoveScaleButton.IsEnabled = false;
                    return;
                }

                ScaleDetailsGroup.IsEnabled = true;
                ScaleNumberTextBox.Text = scale.ScaleNumber.ToString(CultureInfo.InvariantCulture);
                ScaleModelComboBox.SelectedValue = scale.Model;
                ScaleIpTextBox.Text = scale.IpAddress ?? string.Empty;
                ScaleDescriptionTextBox.Text = scale.Description ?? string.Empty;
                ScaleIsActiveCheckBox.IsChecked = scale.IsActive;
                RemoveScaleButton.IsEnabled = true;
            }
            finally
            {
                _isUpdatingScaleControls = false;
            }
        }

        /// <summary>
        /// Redraws the scale list and rebuilds the receipt filter so names and numbers stay in step
        /// with the edited scales.
        /// </summary>
        private void RefreshScaleList()
        {
            ScaleListBox.Items.Refresh();
            RefreshScaleReceiptScaleSelections();
        }

        /// <summary>
        /// Sets the receipt filter to today in the Persian calendar, from 00:00:00 to 23:59:59, in
        /// the layout TryParsePersianDateTime reads back.
        /// </summary>
        private void InitializeScaleReceiptTabDefaults()
        {
            var nowPersian = new PersianCalendar();
            var now = DateTime.Now;
            var persianYear = nowPersian.GetYear(now);
            var persianMonth = nowPersian.GetMonth(now);
            var persianDay = nowPersian.GetDayOfMonth(now);

            // Year padded to four digits, month and day to two, separated by slashes.
            var persianDate = $"{persianYear:0000}/{persianMonth:00}/{persianDay:00}";
            ScaleReceiptFromDateTextBox.Text = persianDate;
            ScaleReceiptToDateTextBox.Text = persianDate;
            ScaleReceiptFromTimeTextBox.Text = "00:00:00";
            ScaleReceiptToTimeTextBox.Text = "23:59:59";
            ScaleReceiptStatusTextBlock.Text = string.Empty;
        }

        /// <summary>
        /// Rebuilds the receipt filter from the current scales ordered by number, keeping each
        /// scale's previous checkbox state by number; a number not seen before starts checked.
        /// </summary>
        private void RefreshScaleReceiptScaleSelections()
        {
            // The choices are snapshotted before Clear, which discards the items that hold them.
            var selectedById = _receiptScaleSelections.ToDictionary(x => x.ScaleId, x => x.IsSelected);
            _receiptScaleSelections.Clear();

            foreach (var scale in _scales.OrderBy(s => s.ScaleNumber))
            {
                var isSelected = selectedById.TryGetValue(scale.ScaleNumber, out var previouslySelected)
                    ? previouslySelected
                    : true;

                // A null description is shown as Scale- followed by the number; an empty one is
                // kept as it is.
                _receiptScaleSelections.Add(new ScaleSelectionItem(
                    scale.ScaleNumber,
                    scale.Description ?? $"Scale-{scale.ScaleNumber}",
                    scale.Model,
                    isSelected));
            }
        }

        /// <summary>
        /// Loads receipts of the checked scales whose receipt time falls in the entered range,
        /// newest first, into the receipts grid.
        /// </summary>
        private async void LoadScaleReceiptsButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetScaleReceiptDateRange(out var startDateTime, out var endDateTime))
            {
                return;
            }

            // A set, so the query checks each invoice's scale id against the checked numbers.
            var selectedScaleIds = _receiptScaleSelections
                .Where(x => x.IsSelected)
                .Select(x => x.ScaleId)
                .ToHashSet();

            if (selectedScaleIds.Count == 0)
            {
                MessageBox.Show("حداقل یک ترازو را انتخاب کنید.", "فیش ترازو", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The query runs on a worker thread; the await resumes on the window's thread, where
            // the bound collections are then filled.
            var items = await Task.Run(() =>
            {
                using var db = _dbContextFactory();

                // An invoice without a scale is tested as id 0, so it appears only if a scale
                // numbered 0 is checked. The range is inclusive at both ends, and rows are
                // materialized before mapping because the Persian date and title helpers run in
                // memory.
                return db.Set<InvoiceEntity>()
                    .AsNoTracking()
                    .Include(i => i.Scale)
                    .Where(i => selectedScaleIds.Contains(i.Scale != null ? i.Scale.ScaleId : 0))
                    .Where(i => i.ReceiptTime >= startDateTime && i.ReceiptTime <= endDateTime)
                    .OrderByDescending(i => i.ReceiptTime)
                    .ToList()
                    .Select(i => new ScaleReceiptGridItem(
                        i.Id,
                        i.ReceiptNo,
                        ToPersianDateTime(i.ReceiptTime),
                        BuildScaleTitle(i.Scale),
                        ToScaleModelDisplay(i.Scale?.Model),
                        i.TotalAmounts,
                        i.TotalWeights))
                    .ToList();
            });

            _scaleReceipts.Clear();
            foreach (var item in items)
            {
                _scaleReceipts.Add(item);
            }

            // Old details are cleared because the selected receipt may no longer be listed; the
            // status shows the count, green when any were found and amber when none.
            _scaleReceiptDetails.Clear();
            ScaleReceiptStatusTextBlock.Text = $"تعداد فیش: {_scaleReceipts.Count}";
            ScaleReceiptStatusTextBlock.Foreground = _scaleReceipts.Count > 0 ? Brushes.ForestGreen : Brushes.DarkGoldenrod;
        }

        /// <summary>
        /// Loads the lines of the selected receipt into the details grid; the grid is cleared first
        /// so a deselection leaves it empty.
        /// </summary>
        private async void ScaleReceiptsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _scaleReceiptDetails.Clear();

            if (ScaleReceiptsDataGrid.SelectedItem is not ScaleReceiptGridItem selectedReceipt)
            {
                return;
            }

            var details = await Task.Run(() =>
            {
                using var db = _dbContextFactory();

                // Lines are matched by the invoice's database id, not its receipt number, and
                // listed in Id order.
                return db.Set<InvoiceDetailEntity>()
                    .AsNoTracking()
                    .Where(d => d.InvoiceDbId == selectedReceipt.InvoiceId)
                    .OrderBy(d => d.Id)
                    .Select(d => new ScaleReceiptDetailGridItem(
                        d.ItemCode ?? string.Empty,
                        d.Name ?? string.Empty,
                        d.Quantity,
                        d.Unit ?? string.Empty,
                        d.Price,
                        d.TotalPrice,
                        d.Discount,
                        d.TotalDiscount))
                    .ToList();
            });

            foreach (var row in details)
            {
                _scaleReceiptDetails.Add(row);
            }
        }

        /// <summary>
        /// After a Yes confirmation, deletes every stored invoice and invoice line, for all scales
        /// and dates, and reports how many of each were removed.
        /// </summary>
        private async void ClearScaleReceiptsButton_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                "تمام فیش‌های دریافتی ترازو و ردیف‌های آن‌ها حذف می‌شود. ادامه می‌دهید؟",
                "تأیید تخلیه فیش‌ها",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            int invoiceCount;
            int detailCount;

            using (var db = _dbContextFactory())
            {
                // Both tables are loaded in full so their rows can be counted and handed to
                // RemoveRange.
                var invoices = await db.Set<InvoiceEntity>().ToListAsync();
                var details = await db.Set<InvoiceDetailEntity>().ToListAsync();

                invoiceCount = invoices.Count;
                detailCount = details.Count;

                // Details are queued before invoices, and both deletions are written by the one
                // SaveChangesAsync below.
                if (detailCount > 0)
                {
                    db.RemoveRange(details);
                }

                if (invoiceCount > 0)
                {
                    db.RemoveRange(invoices);
                }

                await db.SaveChangesAsync();
            }

            _scaleReceipts.Clear();
            _scaleReceiptDetails.Clear();
            ScaleReceiptStatusTextBlock.Text = $"تخلیه انجام شد. تعداد فیش حذف‌شده: {invoiceCount} | تعداد ردیف حذف‌شده: {detailCount}";
            ScaleReceiptStatusTextBlock.Foreground = Brushes.ForestGreen;
        }

        /// <summary>
        /// Posts a fixed test item with product id 99999 to the local API for each checked scale,
        /// one after another, and reports one line per scale.
        /// </summary>
        private async void SendTestScaleItemButton_Click(object sender, RoutedEventArgs e)
        {
            var selectedScaleIds = _receiptScaleSelections
                .Where(x => x.IsSelected)
                .Select(x => x.ScaleId)
                .ToList();

            if (selectedScaleIds.Count == 0)
            {
                MessageBox.Show("حداقل یک ترازو را برای ارسال کالای تست انتخاب کنید.", "ارسال کالای تست", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The button stays disabled for the whole run and is re-enabled in finally, so a
            // second click cannot start an overlapping send.
            SendTestScaleItemButton.IsEnabled = false;
            ScaleReceiptStatusTextBlock.Text = "در حال ارسال کالای تست 99999...";
            ScaleReceiptStatusTextBlock.Foreground = Brushes.DarkBlue;

            var results = new List<string>();
            var hasError = false;

            try
            {
                // The client's own timeout is turned off so each request is limited only by its
                // per-scale token below.
                using var client = new HttpClient
                {
                    Timeout = Timeout.InfiniteTimeSpan
                };
                // The port is the one loaded when the window opened; edits in the API port box are
                // not used until saved.
                var baseAddress = new Uri($"http://127.0.0.1:{_settings.ApiPort}/");

                foreach (var scaleId in selectedScaleIds)
                {
                    var scaleModel = _scales.FirstOrDefault(s => s.ScaleNumber == scaleId)?.Model;
                    // DalbebexM525 scales get 90 seconds; every other model, and a number no
                    // longer in the list, gets 30.
                    var timeoutSeconds = scaleModel == ScaleModel.DalbebexM525 ? 90 : 30;
                    try
                    {
                        // Serialized with the property names as written, so the JSON keys are
                        // plus, memory, prod_id, price, unit, name and code.
                        var payload = new
                        {
                            plus = new[]
                            {
                                new
                                {
                                    memory = 999,
                                    prod_id = 99999,
                                    price = 1000,
                                    unit = 0x57,
                                    name = "کالای تست 99999",
                                    code = "99999"
                                }
                            }
                        };

                        var json = JsonSerializer.Serialize(payload);
                        using var content = new StringContent(json, Encoding.UTF8, "application/json");
                        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
                        // The scale number goes into the path, e.g. scale 21 posts to
                        // api/workstations/21/plu/all-simple on 127.0.0.1.
                        var response = await client.PostAsync(
                            new Uri(baseAddress, $"api/workstations/{scaleId}/plu/all-simple"),
                            content,
                            timeoutCts.Token);

                        // Any non-success status counts as a failure, and the response body is
                        // added to that scale's line.
                        if (response.IsSuccessStatusCode)
                        {
                            results.Add($"ترازوی {scaleId}: موفق");
                        }
                        else
                        {
                            hasError = true;
                            var responseText = await response.Content.ReadAsStringAsync();
                            results.Add($"ترازوی {scaleId}: خطا ({(int)response.StatusCode}) {responseText}");
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // Because the client timeout is infinite, a cancellation here comes from
                        // the per-scale token and is reported as that many seconds passing without
                        // a response.
                        hasError = true;
                        results.Add($"ترازوی {scaleId}: خطا (پاسخی از سرویس در {timeoutSeconds} ثانیه دریافت نشد)");
                    }
                    catch (Exception ex)
                    {
                        hasError = true;
                        // Other failures record the full exception text with stack trace, and the
                        // loop goes on with the next scale.
                        var details = ExceptionDetailFormatter.Build(ex, includeStackTrace: true);
                        results.Add($"ترازوی {scaleId}: خطا{Environment.NewLine}{details}");
                    }
                }
            }
            finally
            {
                SendTestScaleItemButton.IsEnabled = true;
            }

            // The summary turns red if any scale failed, even when others succeeded.
            ScaleReceiptStatusTextBlock.Text = hasError
                ? "ارسال کالای تست برای برخی ترازوها ناموفق بود."
                : "ارسال کالای تست با موفقیت انجام شد.";
            ScaleReceiptStatusTextBlock.Foreground = hasError ? Brushes.DarkRed : Brushes.ForestGreen;

            MessageBox.Show(string.Join(Environment.NewLine, results), "نتیجه ارسال کالای تست", MessageBoxButton.OK, hasError ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        /// <summary>
        /// Reads the date and time boxes into a range; blank time boxes default to the start and
        /// end of the day, and a parse failure or a start after the end shows a warning and returns
        /// false.
        /// </summary>
        private bool TryGetScaleReceiptDateRange(out DateTime from, out DateTime to)
        {
            from = default;
            to = default;

            var fromDateText = ScaleReceiptFromDateTextBox.Text?.Trim() ?? string.Empty;
            var fromTimeText = string.IsNullOrWhiteSpace(ScaleReceiptFromTimeTextBox.Text)
                ? "00:00:00"
                : ScaleReceiptFromTimeTextBox.Text.Trim();
            var toDateText = ScaleReceiptToDateTextBox.Text?.Trim() ?? string.Empty;
            var toTimeText = string.IsNullOrWhiteSpace(ScaleReceiptToTimeTextBox.Text)
                ? "23:59:59"
                : ScaleReceiptToTimeTextBox.Text.Trim();

            if (!TryParsePersianDateTime(fromDateText, fromTimeText, out from))
            {
                MessageBox.Show("فرمت تاریخ/ساعت شروع معتبر نیست.", "فیش ترازو", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (!TryParsePersianDateTime(toDateText, toTimeText, out to))
            {
                MessageBox.Show("فرمت تاریخ/ساعت پایان معتبر نیست.", "فیش ترازو", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (from > to)
            {
                MessageBox.Show("بازه زمانی معتبر نیست. تاریخ شروع باید قبل از تاریخ پایان باشد.", "فیش ترازو", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Parses a Persian year/month/day plus an hh:mm:ss time into a DateTime; dashes are
        /// accepted in place of slashes.
        /// </summary>
        private static bool TryParsePersianDateTime(string persianDateText, string timeText, out DateTime value)
        {
            value = default;

            var dateParts = (persianDateText ?? string.Empty)
                .Trim()
                .Replace('-', '/')
                .Split('/');

            // Exactly three integer parts are required; a missing part or extra separator fails
            // here.
            if (dateParts.Length != 3
                || !int.TryParse(dateParts[0], out var year)
                || !int.TryParse(dateParts[1], out var month)
                || !int.TryParse(dateParts[2], out var day))
            {
                return false;
            }

            // The time must match hours, minutes and seconds separated by colons under invariant
            // culture, or the parse fails.
            if (!TimeSpan.TryParseExact(timeText, "hh\\:mm\\:ss", CultureInfo.InvariantCulture, out var time))
            {
                return false;
            }

            // PersianCalendar.ToDateTime throws for out-of-range values such as month 13; the
            // catch turns that into a failed parse.
            try
            {
                var calendar = new PersianCalendar();
                value = calendar.ToDateTime(year, month, day, time.Hours, time.Minutes, time.Seconds, 0);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Formats a stored time as Persian year/month/day followed by the clock time, the same
        /// date layout the filter boxes use.
        /// </summary>
        private static string ToPersianDateTime(DateTime value)
        {
            var calendar = new PersianCalendar();
            var year = calendar.GetYear(value);
            var month = calendar.GetMonth(value);
            var day = calendar.GetDayOfMonth(value);
            return $"{year:0000}/{month:00}/{day:00} {value:HH:mm:ss}";
        }

        /// <summary>
        /// Returns --- for an invoice without a scale; otherwise the scale's name, or Scale- plus
        /// its id when blank, followed by the id in parentheses.
        /// </summary>
        private static string BuildScaleTitle(ScaleEntity? scale)
        {
            if (scale == null)
            {
                return "---";
            }

            var name = string.IsNullOrWhiteSpace(scale.Name)
                ? $"Scale-{scale.ScaleId}"
                : scale.Name;

            return $"{name} ({scale.ScaleId})";
        }

        /// <summary>
        /// Maps the three known models to their display text and any other value to its enum name;
        /// null, from an invoice without a scale, becomes ---.
        /// </summary>
        private static string ToScaleModelDisplay(ScaleModel? model)
        {
            if (model == null)
            {
                return "---";
            }

            return model.Value switch
            {
                ScaleModel.Radin6700 => "رادین 6700",
                ScaleModel.RadinMk2 => "رادین MK2",
                ScaleModel.DalbebexM525 => "Dalbebex M525",
                _ => model.Value.ToString()
            };
        }

        /// <summary>
        /// The stored port is not editable here and is derived from the model whenever scales are
        /// written: RadinMk2 and DalbebexM525 get 3000, every other model 8899.
        /// </summary>
        private static int GetDefaultScalePort(ScaleModel model)
        {
            return model switch
            {
                ScaleModel.RadinMk2 => 3000,
                ScaleModel.DalbebexM525 => 3000,
                _ => 8899
            };
        }
        /// <summary>
        /// Returns the smallest number from 21 upward not used by a listed scale; e.g. with 21, 22
        /// and 24 present it returns 23. The loop ends because the set of used numbers is finite.
        /// </summary>
        private int GetNextScaleNumber()
        {
            var existing = new HashSet<int>(_scales.Select(s => s.ScaleNumber));
            for (var candidate = 21; ; candidate++)
            {
                if (!existing.Contains(candidate))
                {
                    return candidate;
                }
            }
        }

        /// <summary>
        /// Copies scales kept in the settings file into the Scales table, skipping null entries and
        /// numbers already stored, so repeated runs at each window open add nothing for scales
        /// already in the table.
        /// </summary>
        private void MigrateScalesFromSettings()
        {
            if (_settings.Scales == null || _settings.Scales.Count == 0)
            {
                return;
            }

            using var db = _dbContextFactory();
            // Stored ids are read once before the loop, so every check compares against the table
            // as it was at that moment.
            var existingIds = new HashSet<int>(db.Scales.Select(s => s.ScaleId));
            var toAdd = new List<ScaleEntity>();
            foreach (var scale in _settings.Scales)
            {
                if (scale == null || existingIds.Contains(scale.ScaleNumber))
                {
                    continue;
                }
                // A blank description becomes Scale- plus the number, the same naming
                // SaveScalesAsync uses.
                var name = string.IsNullOrWhiteSpace(scale.Description) ? $"Scale-{scale.ScaleNumber}" : scale.Description;
                var port = GetDefaultScalePort(scale.Model);
                toAdd.Add(new ScaleEntity
                {
                    ScaleId = scale.ScaleNumber,
                    Name = name,
                    IpAddress = scale.IpAddress ?? string.Empty,
                    Port = port,
                    Model = scale.Model,
                    IsActive = scale.IsActive
                });
            }

            if (toAdd.Count > 0)
            {
                db.Scales.AddRange(toAdd);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Replaces the in-memory list with the database rows ordered by id, mapping the stored
        /// name to Description; the port is not carried over.
        /// </summary>
        private void LoadScalesFromDatabase()
        {
            _scales.Clear();

            using var db = _dbContextFactory();
            // Read without tracking, since these rows are only copied into ScaleSettings and never
            // saved through this context.
            var scales = db.Scales.AsNoTracking().OrderBy(s => s.ScaleId).ToList();
            foreach (var scale in scales)
            {
                _scales.Add(new ScaleSettings
                {
                    ScaleNumber = scale.ScaleId,
                    Model = scale.Model,
                    IpAddress = scale.IpAddress,
                    Description = scale.Name,
                    IsActive = scale.IsActive
                });
            }
        }

        /// <summary>
        /// Makes the Scales table match the in-memory list by scale number: existing rows are
        /// updated, new numbers inserted, and rows whose number is no longer listed deleted, all in
        /// one SaveChangesAsync.
        /// </summary>
        private async Task SaveScalesAsync()
        {
            using var db = _dbContextFactory();

            var existingList = await db.Scales.ToListAsync();
            // Keyed by ScaleId, which holds the same value as ScaleNumber in the list.
            var existingById = existingList.ToDictionary(s => s.ScaleId);
            var desiredIds = new HashSet<int>();

            foreach (var scale in _scales)
            {
                desiredIds.Add(scale.ScaleNumber);

                var name = string.IsNullOrWhiteSpace(scale.Description)
                    ? $"Scale-{scale.ScaleNumber}"
                    : scale.Description;

                var ipAddress = scale.IpAddress ?? string.Empty;
                var port = GetDefaultScalePort(scale.Model);

                if (existingById.TryGetValue(scale.ScaleNumber, out var entity))
                {
                    entity.Name = name;
                    entity.IpAddress = ipAddress;
                    entity.Port = port;
                    entity.Model = scale.Model;
                    entity.IsActive = scale.IsActive;
                    db.Scales.Update(entity);
                }
                else
                {
                    db.Scales.Add(new ScaleEntity
                    {
                        ScaleId = scale.ScaleNumber,
                        Name = name,
                        IpAddress = ipAddress,
                        Port = port,
                        Model = scale.Model,
                        IsActive = scale.IsActive
                    });
                }
            }

            // Removal is decided only after the loop has collected every listed number, so a scale
            // that is both stored and listed is never deleted.
            var toRemove = existingList.Where(e => !desiredIds.Contains(e.ScaleId)).ToList();
            if (toRemove.Count > 0)
            {
                db.Scales.RemoveRange(toRemove);
            }

            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Any error from ConnectPosScale, including its validation messages, goes to the status
        /// line in red and to a message box.
        /// </summary>
        private void PosScaleConnectButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ConnectPosScale();
            }
            catch (Exception ex)
            {
                SetPosScaleStatus("خطا در اتصال: " + ex.Message, Brushes.DarkRed);
                MessageBox.Show("اتصال ترازو انجام نشد.\n" + ex.Message, "ترازوی POS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PosScaleDisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            DisconnectPosScale("قطع");
        }

        /// <summary>
        /// Any change to type, port or baud rate while connected drops the connection with an amber
        /// status, so readings never come from settings the user has since changed.
        /// </summary>
        private void PosScaleConfigurationChanged(object sender, EventArgs e)
        {
            if (_isPosScaleConnected)
            {
                DisconnectPosScale("تغییر تنظیمات - قطع شد", Brushes.DarkGoldenrod);
            }
        }

        /// <summary>
        /// Starts a serial scale listener from the current control values; unsupported or invalid
        /// input throws InvalidOperationException for the click handler to show.
        /// </summary>
        private void ConnectPosScale()
        {
            // Disconnecting first keeps a single listener with a single event subscription.
            DisconnectPosScale();

            // With no type selected the enum's zero value is used.
            var scaleType = PosScaleTypeComboBox.SelectedValue is PosScaleType model
                ? model
                : (PosScaleType)0;
            var comPort = (PosScaleComPortComboBox.Text ?? string.Empty).Trim();
            // A missing or non-positive baud rate becomes 9600; only the simulator keeps that
            // default, since other types are checked again below.
            if (!int.TryParse(PosScaleBaudRateTextBox.Text, out var baudRate) || baudRate <= 0)
            {
                baudRate = 9600;
            }

            // Only the listed types can be opened; any other type, including NoPosScale, throws.
            if (scaleType is not (PosScaleType.SadrKara or PosScaleType.TakinArka or PosScaleType.Vista or PosScaleType.VistaU
                or PosScaleType.T7 or PosScaleType.OldTozin or PosScaleType.ZEQB or PosScaleType.VistaBOld or PosScaleType.DigiM1 or PosScaleType.Simulator))
            {
                throw new InvalidOperationException("در حال حاضر اتصال مستقیم فقط برای مدل‌های تکین آرکا، Digi M1، ZEQB، صدرکارا، Vista، Vista B Old، Vista U، T7، توزین قدیم و شبیه‌ساز پشتیبانی می‌شود.");
            }

            if (scaleType != PosScaleType.Simulator && string.IsNullOrWhiteSpace(comPort))
            {
                throw new InvalidOperationException("COM Port را وارد کنید.");
            }

            // Non-simulator types re-parse the box and need a positive number there, whatever the
            // fallback above produced.
            if (scaleType != PosScaleType.Simulator && (!int.TryParse(PosScaleBaudRateTextBox.Text, out baudRate) || baudRate <= 0))
            {
                throw new InvalidOperationException("Baud Rate معتبر نیست.");
            }

            // The factory builds the listener for the chosen type, and the handler is attached
            // before Start so readings from the first moment reach it.
            _posScaleListener = PosScaleListenerFactory.Create(new PosScaleSettings
            {
                Model = scaleType,
                ComPort = comPort,
                BaudRate = baudRate
            });
            _posScaleListener.WeightReceived += PosScaleListener_WeightReceived;
            _posScaleListener.Start();
            // The connected flag is set only after Start returns, so a Start failure leaves
            // Connect enabled.
            _isPosScaleConnected = true;
            SetPosScaleStatus("متصل", Brushes.ForestGreen);
            RefreshPosScaleConnectionState();
        }

        /// <summary>
        /// Detaches and disposes any listener, resets the weight display and the connected flag,
        /// and shows the given status, by default red disconnected text.
        /// </summary>
        private void DisconnectPosScale(string? status = null, Brush? statusBrush = null)
        {
            if (_posScaleListener != null)
            {
                // Unsubscribing before Dispose keeps any later reading from reaching this window's
                // handler.
                _posScaleListener.WeightReceived -= PosScaleListener_WeightReceived;
                _posScaleListener.Dispose();
                _posScaleListener = null;
            }

            _isPosScaleConnected = false;
            PosScaleLiveWeightTextBlock.Text = "---";
            SetPosScaleStatus(status ?? "قطع", statusBrush ?? Brushes.DarkRed);
            RefreshPosScaleConnectionState();
        }

        /// <summary>
        /// Weight events are marshalled with BeginInvoke because the text block may only be changed
        /// on the window's thread; the update is queued, not awaited.
        /// </summary>
        private void PosScaleListener_WeightReceived(object? sender, PosScaleWeightEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var stability = e.IsStable ? "پایدار" : "در حال تغییر";
                PosScaleLiveWeightTextBlock.Text = e.Weight + " kg - " + stability;
            }));
        }

        /// <summary>
        /// Sets the connection status text in the given brush, or else in the colour captured at
        /// startup.
        /// </summary>
        private void SetPosScaleStatus(string status, Brush? brush = null)
        {
            PosScaleConnectionStatusTextBlock.Text = status;
            if (brush != null)
            {
                PosScaleConnectionStatusTextBlock.Foreground = brush;
            }
            else if (_defaultPosScaleStatusBrush != null)
            {
                PosScaleConnectionStatusTextBlock.Foreground = _defaultPosScaleStatusBrush;
            }
        }

        /// <summary>
        /// Connect and Disconnect are enabled opposite to each other, driven by the connected flag.
        /// </summary>
        private void RefreshPosScaleConnectionState()
        {
            PosScaleConnectButton.IsEnabled = !_isPosScaleConnected;
            PosScaleDisconnectButton.IsEnabled = _isPosScaleConnected;
        }

        /// <summary>
        /// Copies every tab into the settings object, writes scales to the database, saves the
        /// settings and auto start, asks the application to reload with them, then closes; any
        /// exception shows a message and keeps the window open.
        /// </summary>
        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Network
                _settings.WebSocketIp = IpComboBox.Text;
                // Port text that does not parse keeps the previous value instead of resetting it.
                if (int.TryParse(PortTextBox.Text, out var port))
                    _settings.WebSocketPort = port;
                if (int.TryParse(ApiPortTextBox.Text, out var apiPort))
                    _settings.ApiPort = apiPort;
                _settings.SignalRUrl = SignalRUrlTextBox.Text;
                var apiKeyText = ApiBearerKeyBox.Password?.Trim();
                // The key is trimmed, and a blank or null key is stored as an empty string.
                _settings.ApiBearerKey = string.IsNullOrEmpty(apiKeyText) ? string.Empty : apiKeyText;
                // Cash Drawer
                _settings.CashDrawerType = (CashDrawerType)CashDrawerTypeComboBox.SelectedIndex;
                // All five command values are rewritten; a box that does not parse stores 0.
                var cmds = new int[5];
                _ = int.TryParse(CashCmd0TextBox.Text, out cmds[0]);
                _ = int.TryParse(CashCmd1TextBox.Text, out cmds[1]);
                _ = int.TryParse(CashCmd2TextBox.Text, out cmds[2]);
                _ = int.TryParse(CashCmd3TextBox.Text, out cmds[3]);
                _ = int.TryParse(CashCmd4TextBox.Text, out cmds[4]);
                _settings.CashDrawerCommand = cmds;
                if (int.TryParse(UsbTriggerPortTextBox.Text, out var triggerPort))
                    _settings.UsbTriggerPort = triggerPort;
                // Caller ID
                _settings.CallerIdDriverPath = CallerIdDriverTextBox.Text;
                _settings.CallerIdModel = CallerIdModelComboBox.Text;
                _settings.CallerIdComPort = ComPortComboBox.Text;
                _settings.CallerIdBaudRate = BaudRateTextBox.Text;
                // Barcode Scanner
                if (ActiveScannerListBox.SelectedItem is BarcodeDeviceSettings selScanner)
                {
                    // The properties box is read into whichever scanner is selected at this
                    // moment; selecting another scanner reloads the box from that scanner.
                    selScanner.Properties = ParseProperties(ScannerPropertiesTextBox.Text);
                }
                _settings.BarcodeScanners = _barcodeDevices;
                // POS
                SaveSelectedPosDevice();
                // The editor was flushed into its device just above, so the stored list includes
                // edits still shown in the editor.
                _settings.PosDevices = _posDevices;
                _settings.ReceiveScaleData = ReceiveScaleDataCheckBox.IsChecked == true;
                _settings.IsOldDalbebex = IsOldDalbebexCheckBox.IsChecked == true;
                _settings.UseDalbebexRegister = UseDalbebexRegisterCheckBox.IsChecked == true;
                // A new object replaces the serial scale section; unlike ConnectPosScale, any
                // parsed baud rate is kept, and only unparsable text falls back to 9600.
                _settings.PosScale = new PosScaleSettings
                {
                    Model = PosScaleTypeComboBox.SelectedValue is PosScaleType scaleModel
                        ? scaleModel
                        : (PosScaleType)0,
                    ComPort = (PosScaleComPortComboBox.Text ?? string.Empty).Trim(),
                    BaudRate = int.TryParse(PosScaleBaudRateTextBox.Text, out var posScaleBaudRate)
                        ? posScaleBaudRate
                        : 9600
                };
                // The service name falls back to the same default as GetServiceName; the user name
                // is trimmed and the password stored as typed.
                _settings.WindowsService = new WindowsServiceSettings
                {
                    ServiceName = string.IsNullOrWhiteSpace(ServiceNameTextBox.Text) ? "EvvoDorService" : ServiceNameTextBox.Text.Trim(),
                    ServiceUserName = ServiceUserNameComboBox.Text?.Trim() ?? string.Empty,
                    ServicePassword = ServicePasswordBox.Password ?? string.Empty
                };
                // Scales
                await SaveScalesAsync();
                // Runs after the scale sync above, so a database failure throws before the
                // settings file is written.
                _settingsService.SaveSettings(_settings);
                _settingsService.SetAutoStart(AutoStartCheckBox.IsChecked == true);
                // The window closes only after the application's reload has finished without
                // throwing.
                await ((App)Application.Current).ReloadSettingsAsync(_settings);
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("ذخیره تنظیمات با خطا مواجه شد.\n" + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void RefreshServiceStatusButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshServiceStatus();
        }

        /// <summary>
        /// Installs the service under the typed account. When the credentials fail, it may update
        /// the OS password and validate again, and a remaining credential problem is prepended to
        /// the install message as a warning rather than stopping the install.
        /// </summary>
        private void InstallServiceButton_Click(object sender, RoutedEventArgs e)
        {
            var userName = ServiceUserNameComboBox.Text?.Trim() ?? string.Empty;
            var password = ServicePasswordBox.Password ?? string.Empty;
            var serviceName = GetServiceName();
            string? credentialWarning = null;

            // A blank user name skips the credential checks and installs with an empty account.
            if (!string.IsNullOrWhiteSpace(userName))
            {
                var validateResult = _windowsServiceManager.ValidateCredentials(userName, password);
                if (!validateResult.Success)
                {
                    var osUpdateResult = TryUpdateOsPasswordAndRetryValidation(userName, password, validateResult, out var osUpdateResultInstance);
                    if (osUpdateResult)
                    {
                        validateResult = _windowsServiceManager.ValidateCredentials(userName, password);
                    }

                    if (!validateResult.Success)
                    {
                        // A failed OS password update's message takes priority over the validation
                        // message.
                        credentialWarning = osUpdateResultInstance?.Message ?? validateResult.Message;
                    }
                }
            }

            var installResult = _windowsServiceManager.Install(serviceName, userName, password);
            if (!string.IsNullOrWhiteSpace(credentialWarning))
            {
                installResult.Message = "هشدار اعتبار کاربر سرویس: " + credentialWarning + "\n\n" + installResult.Message;
            }

            ShowServiceOperationResult(installResult);
        }

        /// <summary>
        /// Validates the typed credentials; when they fail for the reason
        /// TryUpdateOsPasswordAndRetryValidation checks for, the OS password is updated and
        /// validation repeated.
        /// </summary>
        private void ValidateServiceCredentialButton_Click(object sender, RoutedEventArgs e)
        {
            var userName = ServiceUserNameComboBox.Text?.Trim() ?? string.Empty;
            var password = ServicePasswordBox.Password ?? string.Empty;
            var result = _windowsServiceManager.ValidateCredentials(userName, password);
            ServiceOperationResult? osUpdateResult = null;

            if (!result.Success && TryUpdateOsPasswordAndRetryValidation(userName, password, result, out osUpdateResult))
            {
                result = _windowsServiceManager.ValidateCredentials(userName, password);
                if (result.Success)
                {
                    // A successful retry replaces the message with one saying the OS password was
                    // changed and the credentials were confirmed.
                    result = new ServiceOperationResult
                    {
                        Success = true,
                        Message = "رمز سیستم عامل با موفقیت تغییر کرد و اعتبار کاربری تایید شد."
                    };
                }
            }
            else if (osUpdateResult != null)
            {
                // When an update was attempted and failed, its result is shown instead of the
                // original validation failure.
                result = osUpdateResult;
            }

            ShowServiceOperationResult(result);
        }

        /// <summary>
        /// Returns true only when validation failed, a user name was given, the failure message
        /// contains the fixed phrase below and the OS password update succeeded; a failed update is
        /// handed back through operationResult.
        /// </summary>
        private bool TryUpdateOsPasswordAndRetryValidation(string userName, string password, ServiceOperationResult validationResult, out ServiceOperationResult? operationResult)
        {
            operationResult = null;
            if (validationResult.Success)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(userName))
            {
                return false;
            }

            // Detection depends on the exact wording of the manager's message, compared ordinally,
            // so changing that text in the service manager disables this path.
            if (!validationResult.Message.AsSpan().Contains("شناسه کاربری یا کلمه عبور نادرست".AsSpan(), StringComparison.Ordinal))
            {
                return false;
            }

            var updateResult = _windowsServiceManager.UpdateOperatingSystemPassword(userName, password);
            if (!updateResult.Success)
            {
                operationResult = updateResult;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uninstall, Start and Stop act on the name currently typed and then show the manager's
        /// result.
        /// </summary>
        private void UninstallServiceButton_Click(object sender, RoutedEventArgs e)
        {
            var serviceName = GetServiceName();
            var result = _windowsServiceManager.Uninstall(serviceName);
            ShowServiceOperationResult(result);
        }

        private void StartServiceButton_Click(object sender, RoutedEventArgs e)
        {
            var serviceName = GetServiceName();
            var result = _windowsServiceManager.Start(serviceName);
            ShowServiceOperationResult(result);
        }

        private void StopServiceButton_Click(object sender, RoutedEventArgs e)
        {
            var serviceName = GetServiceName();
            var result = _windowsServiceManager.Stop(serviceName);
            ShowServiceOperationResult(result);
        }

        /// <summary>
        /// Shows the operation's message with an information or warning icon, then rereads the
        /// service status so the status line follows every operation.
        /// </summary>
        private void ShowServiceOperationResult(ServiceOperationResult result)
        {
            MessageBox.Show(result.Message, "سرویس ویندوز", MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            RefreshServiceStatus();
        }

        /// <summary>
        /// Uses the name currently in the text box, which may differ from the saved one.
        /// </summary>
        private void RefreshServiceStatus()
        {
            var result = _windowsServiceManager.GetStatus(GetServiceName());
            ServiceStatusTextBlock.Text = "وضعیت سرویس: " + result.StatusText;
        }

        /// <summary>
        /// Trims the typed name and falls back to the default name when it is blank.
        /// </summary>
        private string GetServiceName()
        {
            var configured = ServiceNameTextBox.Text?.Trim();
            return string.IsNullOrWhiteSpace(configured) ? "EvvoDorService" : configured;
        }

        /// <summary>
        /// Uses the Windows Forms file dialog; only a confirmed choice replaces the path text, and
        /// the driver is not loaded until Load is pressed.
        /// </summary>
        private void BrowseDriverButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.OpenFileDialog
            {
                Filter = "DLL Files (*.dll)|*.dll|All Files (*.*)|*.*"
            };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                CallerIdDriverTextBox.Text = dlg.FileName;
            }
        }

        /// <summary>
        /// Loads the model names a caller ID driver exposes into the model combo; a missing file
        /// does nothing, and any load error is swallowed, leaving the previous models in place.
        /// </summary>
        private void LoadCallerIdDriver(string path)
        {
            if (!System.IO.File.Exists(path)) return;
            try
            {
                // The driver path is registered with the resolver before its models are loaded.
                CallerIdDriverAssemblyResolver.RegisterDriverPath(path);
                var models = CallerIdReflectionBridge.LoadDriverModels(path).ToList();
                CallerIdModelComboBox.ItemsSource = models;
            }
            catch { }
        }

        /// <summary>
        /// Lists the service object names of every scanner known to the PointOfService explorer,
        /// each name once; any failure leaves the list unset.
        /// </summary>
        private void LoadScanners()
        {
            try
            {
                var explorer = new PosExplorer();
                var devices = explorer.GetDevices("Scanner").Cast<DeviceInfo>()
                    .Select(d => d.ServiceObjectName)
                    .Distinct()
                    .ToList();
                ScannerListBox.ItemsSource = devices;
            }
            catch { }
        }

        private void AddScannerButton_Click(object sender, RoutedEventArgs e)
        {
            if (ScannerListBox.SelectedItem is string logicalName)
            {
                var props = ParseProperties(ScannerPropertiesTextBox.Text);
                _barcodeDevices.Add(new BarcodeDeviceSettings
                {
                    LogicalName = logicalName,
                    Properties = props
                });
                // Items.Refresh is needed because the bound list does not notify the list box.
                ActiveScannerListBox.Items.Refresh();
            }
        }

        private void RemoveScannerButton_Click(object sender, RoutedEventArgs e)
        {
            if (ActiveScannerListBox.SelectedItem is BarcodeDeviceSettings device)
            {
                _barcodeDevices.Remove(device);
                ActiveScannerListBox.Items.Refresh();
            }
        }

        /// <summary>
        /// Shows the selected active scanner's properties as JSON so they can be edited and stored
        /// again on Save.
        /// </summary>
        private void ActiveScannerListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ActiveScannerListBox.SelectedItem is BarcodeDeviceSettings device)
            {
                ScannerPropertiesTextBox.Text = JsonSerializer.Serialize(device.Properties);
            }
            else
            {
                ScannerPropertiesTextBox.Text = string.Empty;
            }
        }

        /// <summary>
        /// Flushes the current editor, then adds a device of the provider chosen in the model combo
        /// with the next free number for that provider, and selects it.
        /// </summary>
        private void AddPosButton_Click(object sender, RoutedEventArgs e)
        {
            SaveSelectedPosDevice();
            // The combo's selected value must be an option key string; otherwise nothing is added.
            if (PosModelComboBox.SelectedValue is not string key)
            {
                return;
            }
            var option = PosOptions.FirstOrDefault(o => o.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (option == null)
            {
                return;
            }

            var device = new PosDeviceSettings
            {
                ProviderKey = option.Key,
                DisplayName = option.DisplayName,
                CardReaderNumber = GetNextAvailableCardReaderNumber(option.Key)
            };
            _posDevices.Add(device);
            PosDevicesListBox.Items.Refresh();
            // Selecting the new device raises SelectionChanged, which fills the editor from it.
            PosDevicesListBox.SelectedItem = device;
        }

        /// <summary>
        /// Removes the selected device and clears the edit target, so later flushes do nothing
        /// until another device is selected.
        /// </summary>
        private void RemovePosButton_Click(object sender, RoutedEventArgs e)
        {
            if (PosDevicesListBox.SelectedItem is PosDeviceSettings device)
            {
                _posDevices.Remove(device);
                PosDevicesListBox.Items.Refresh();
                _selectedPosDevice = null;
                ClearPosEditor();
            }
        }

        /// <summary>
        /// The editor's values are written into the device being left before the new one is loaded,
        /// so switching keeps the edits.
        /// </summary>
        private void PosDevicesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_selectedPosDevice != null)
            {
                SaveSelectedPosDevice();
            }

            _selectedPosDevice = PosDevicesListBox.SelectedItem as PosDeviceSettings;
            if (_selectedPosDevice != null)
            {
                PopulatePosEditor(_selectedPosDevice);
            }
            else
            {
                ClearPosEditor();
            }
        }

        /// <summary>
        /// Runs a test payment on the selected card reader: flushes and validates the editor, sends
        /// a request for a copy of the device through the POS service, and reports the outcome in
        /// the status line and a message box.
        /// </summary>
        private async void PosTestButton_Click(object sender, RoutedEventArgs e)
        {
            SaveSelectedPosDevice();
            if (_selectedPosDevice == null)
            {
                MessageBox.Show("هیچ کارتخوانی انتخاب نشده است.", "کارتخوان", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!_selectedPosDevice.IsActive)
            {
                MessageBox.Show("کارتخوان انتخاب شده غیرفعال است.", "کارتخوان", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ValidatePosDeviceForTest(_selectedPosDevice, out var validationError))
            {
                MessageBox.Show(validationError, "کارتخوان", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A copy is passed inside a throwaway settings object, so the test sees only this one
            // device and cannot change the list being edited.
            var deviceClone = ClonePosDevice(_selectedPosDevice);
            var tempSettings = new AgentSettings
            {
                PosDevices = new List<PosDeviceSettings> { deviceClone }
            };

            var requestId = Guid.NewGuid();
            // The request number is the card reader number within its provider, the total comes
            // from GetTestRequestTotal, and only the simulator provider is asked to show a dialog.
            var request = new PosPaymentRequest
            {
                Id = requestId,
                Code = deviceClone.ProviderKey,
                Number = deviceClone.CardReaderNumber,
                Total = GetTestRequestTotal(deviceClone),
                ShowDialog = string.Equals(deviceClone.ProviderKey, "SIMULATOR", StringComparison.OrdinalIgnoreCase)
            };

            // The id is stored so Cancel and window close can ask the service to cancel this
            // request.
            _posTestRequestId = requestId;
            _posTestCts?.Dispose();
            _posTestCts = new CancellationTokenSource();

            // Marks the test as running, which disables Test and enables Cancel.
            SetPosTestState(true, "در حال ارسال درخواست تست...", Brushes.DarkBlue);
            PosTransactionResult? result = null;
            bool cancelled = false;
            string? errorMessage = null;

            try
            {
                // A cancelled token ends here as OperationCanceledException; other exceptions keep
                // only their message for display after cleanup.
                result = await _posService.ProcessPaymentAsync(request, tempSettings, _posTestCts.Token);
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
            finally
            {
                // Token and id are cleared in finally so later Cancel clicks or a window close do
                // not target a finished request.
                _posTestCts?.Dispose();
                _posTestCts = null;
                _posTestRequestId = Guid.Empty;
            }

            if (cancelled)
            {
                SetPosTestState(false, "تست لغو شد.", Brushes.Gray);
                return;
            }

            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                SetPosTestState(false, "خطا در اجرای تست.", Brushes.DarkRed);
                MessageBox.Show("خطا در اجرای تست کارتخوان: " + errorMessage, "کارتخوان", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // A null result without an exception is reported as no response from the card reader.
            if (result == null)
            {
                SetPosTestState(false, "پاسخی از کارتخوان دریافت نشد.", Brushes.DarkRed);
                MessageBox.Show("پاسخی از کارتخوان دریافت نشد.", "کارتخوان", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The service's message is preferred; when it is blank a generic success or failure
            // text is used.
            var messageText = string.IsNullOrWhiteSpace(result.Message)
                ? result.Success ? "تست با موفقیت انجام شد." : "تست ناموفق بود."
                : result.Message;

            // Green for success, gray when the result is marked cancelled, red otherwise; this
            // call also ends the running state.
            SetPosTestState(false, messageText, result.Success ? Brushes.ForestGreen : result.IsCancelled ? Brushes.Gray : Brushes.DarkRed);

            // Only the identifiers the result actually carries are appended to the popup, each on
            // its own line.
            var extraDetails = new List<string>();
            if (!string.IsNullOrWhiteSpace(result.ReferenceNumber))
            {
                extraDetails.Add("شماره مرجع: " + result.ReferenceNumber);
            }
            if (!string.IsNullOrWhiteSpace(result.TraceNumber))
            {
                extraDetails.Add("شماره پیگیری: " + result.TraceNumber);
            }
            if (!string.IsNullOrWhiteSpace(result.ResponseCode))
            {
                extraDetails.Add("کد پاسخ: " + result.ResponseCode);
            }
            if (!string.IsNullOrWhiteSpace(result.CardNumberMask))
            {
                extraDetails.Add("کارت: " + result.CardNumberMask);
            }

            var popupMessage = messageText;
            if (extraDetails.Count > 0)
            {
                popupMessage += Environment.NewLine + string.Join(Environment.NewLine, extraDetails);
            }

            MessageBox.Show(popupMessage,
                "نتیجه تست کارتخوان",
                MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        /// <summary>
        /// Cancels the running test's token and asks the service to cancel by request id; the
        /// test's own completion then resets the running state.
        /// </summary>
        private async void PosCancelTestButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_isPosTestRunning)
            {
                return;
            }

            // Cancel is disabled at once so repeated clicks send only one request.
            PosCancelTestButton.IsEnabled = false;
            UpdatePosTestStatus("در حال لغو تست...", Brushes.DarkBlue);

            try
            {
                _posTestCts?.Cancel();
                if (_posTestRequestId != Guid.Empty)
                {
                    await _posService.CancelPaymentAsync(_posTestRequestId);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطا در لغو تست کارتخوان: " + ex.Message, "کارتخوان", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Loads a device into the editor and enables it; a card reader number of 0 or less shows
        /// as an empty box, and the provider combo changes only when the device has a key.
        /// </summary>
        private void PopulatePosEditor(PosDeviceSettings device)
        {
            PosSettingsGroup.IsEnabled = true;
            RemovePosButton.IsEnabled = true;
            PosIsActiveCheckBox.IsChecked = device.IsActive;
            PosRequiresIdentificationCheckBox.IsChecked = device.RequiresIdentification;
            PosRequiresPaymentConfirmationCheckBox.IsChecked = device.RequiresPaymentConfirmation;
            PosConvertToRialCheckBox.IsChecked = device.ConvertTomanToRial;
            PosNetworkAddressTextBox.Text = device.NetworkAddress;
            PosNetworkPortTextBox.Text = device.NetworkPort;
            PosComPortTextBox.Text = device.ComPort;
            PosBaudRateTextBox.Text = device.BaudRate;
            PosTerminalTextBox.Text = device.Terminal;
            PosSerialTextBox.Text = device.Serial;
            PosMerchantTextBox.Text = device.Merchant;
            PosLastTerminalTextBox.Text = device.LastTerminal;
            PosCardReaderNumberTextBox.Text = device.CardReaderNumber > 0 ? device.CardReaderNumber.ToString() : string.Empty;
            if (!string.IsNullOrWhiteSpace(device.ProviderKey))
            {
                PosModelComboBox.SelectedValue = device.ProviderKey;
            }
            RefreshPosTestButtons();
            // A running test's status is left in place while the user browses other devices.
            if (!_isPosTestRunning)
            {
                UpdatePosTestStatus(string.Empty);
            }
        }

        /// <summary>
        /// Clears and disables the editor after a removal or an empty selection, keeping a running
        /// test's status.
        /// </summary>
        private void ClearPosEditor()
        {
            PosSettingsGroup.IsEnabled = false;
            RemovePosButton.IsEnabled = false;
            PosIsActiveCheckBox.IsChecked = false;
            PosRequiresIdentificationCheckBox.IsChecked = false;
            PosRequiresPaymentConfirmationCheckBox.IsChecked = false;
            PosConvertToRialCheckBox.IsChecked = false;
            PosNetworkAddressTextBox.Text = string.Empty;
            PosNetworkPortTextBox.Text = string.Empty;
            PosComPortTextBox.Text = string.Empty;
            PosBaudRateTextBox.Text = string.Empty;
            PosTerminalTextBox.Text = string.Empty;
            PosSerialTextBox.Text = string.Empty;
            PosMerchantTextBox.Text = string.Empty;
            PosLastTerminalTextBox.Text = string.Empty;
            PosCardReaderNumberTextBox.Text = string.Empty;
            RefreshPosTestButtons();
            if (!_isPosTestRunning)
            {
                UpdatePosTestStatus(string.Empty);
            }
        }

        /// <summary>
        /// Writes the editor's values into the selected device, resolving the provider from the
        /// combo and repairing the card reader number, then redraws the list and the test buttons.
        /// </summary>
        private void SaveSelectedPosDevice()
        {
            if (_selectedPosDevice == null)
            {
                return;
            }

            if (PosModelComboBox.SelectedValue is string key)
            {
                // An unknown key leaves the device's provider unchanged.
                var option = PosOptions.FirstOrDefault(o => o.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
                if (option != null)
                {
                    _selectedPosDevice.ProviderKey = option.Key;
                    _selectedPosDevice.DisplayName = option.DisplayName;
                }
            }
            _selectedPosDevice.IsActive = PosIsActiveCheckBox.IsChecked == true;
            _selectedPosDevice.RequiresIdentification = PosRequiresIdentificationCheckBox.IsChecked == true;
            _selectedPosDevice.RequiresPaymentConfirmation = PosRequiresPaymentConfirmationCheckBox.IsChecked == true;
            _selectedPosDevice.ConvertTomanToRial = PosConvertToRialCheckBox.IsChecked == true;
            _selectedPosDevice.NetworkAddress = PosNetworkAddressTextBox.Text;
            _selectedPosDevice.NetworkPort = PosNetworkPortTextBox.Text;
            _selectedPosDevice.ComPort = PosComPortTextBox.Text;
            _selectedPosDevice.BaudRate = PosBaudRateTextBox.Text;
            _selectedPosDevice.Terminal = PosTerminalTextBox.Text;
            _selectedPosDevice.Serial = PosSerialTextBox.Text;
            _selectedPosDevice.Merchant = PosMerchantTextBox.Text;
            _selectedPosDevice.LastTerminal = PosLastTerminalTextBox.Text;
            // Text that is not a number counts as 0, which the duplicate check treats as invalid.
            var number = int.TryParse(PosCardReaderNumberTextBox.Text, out var parsedNumber) ? parsedNumber : 0;
            var providerKey = GetProviderGroupKey(_selectedPosDevice);
            // The number is replaced when it is 0 or less or already held by another device of the
            // same provider group; e.g. with devices numbered 1 and 2, typing 2 for the first
            // gives it 1, the lowest number no other device in that group uses.
            var isDuplicateNumber = number <= 0 || _posDevices.Any(d => d != _selectedPosDevice
                && GetProviderGroupKey(d).Equals(providerKey, StringComparison.OrdinalIgnoreCase)
                && d.CardReaderNumber == number);
            if (isDuplicateNumber)
            {
                number = GetNextAvailableCardReaderNumber(providerKey, _selectedPosDevice);
            }
            _selectedPosDevice.CardReaderNumber = number;
            // The box is rewritten so the user sees the number actually stored.
            PosCardReaderNumberTextBox.Text = number.ToString();
            PosDevicesListBox.Items.Refresh();
            RefreshPosTestButtons();
        }

        /// <summary>
        /// Makes a stored device's provider match an entry in PosOptions: a known key in any case
        /// gets the list's casing and display name, and without a key an exact display name match
        /// supplies it. Unknown values are left as they are.
        /// </summary>
        private static PosDeviceSettings NormalizePosDevice(PosDeviceSettings device)
        {
            if (!string.IsNullOrWhiteSpace(device.ProviderKey))
            {
                var option = PosOptions.FirstOrDefault(o => o.Key.Equals(device.ProviderKey, StringComparison.OrdinalIgnoreCase));
                if (option != null)
                {
                    device.ProviderKey = option.Key;
                    device.DisplayName = option.DisplayName;
                }
            }
            else if (!string.IsNullOrWhiteSpace(device.DisplayName))
            {
                var option = PosOptions.FirstOrDefault(o => o.DisplayName == device.DisplayName);
                if (option != null)
                {
                    device.ProviderKey = option.Key;
                    device.DisplayName = option.DisplayName;
                }
            }
            return device;
        }

        /// <summary>
        /// Gives every device a positive number unique in its provider group, walking the list in
        /// order so the first holder of a number keeps it. E.g. A=1, B=1, C=2 of one provider: A
        /// keeps 1, B gets 3 because 1 and 2 are held by A and C, and C keeps 2.
        /// </summary>
        private void EnsureCardReaderNumbers()
        {
            var usedByProvider = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
            foreach (var device in _posDevices)
            {
                var key = GetProviderGroupKey(device);
                if (!usedByProvider.TryGetValue(key, out var used))
                {
                    used = new HashSet<int>();
                    usedByProvider[key] = used;
                }

                var number = device.CardReaderNumber;
                if (number <= 0 || used.Contains(number))
                {
                    number = GetNextAvailableCardReaderNumber(key, device);
                }

                device.CardReaderNumber = number;
                used.Add(number);
            }
        }

        /// <summary>
        /// Returns the lowest positive number not held by any other device of the provider group,
        /// ignoring the current device's own number; e.g. numbers 1, 2 and 4 in use give 3.
        /// </summary>
        private int GetNextAvailableCardReaderNumber(string providerKey, PosDeviceSettings? current = null)
        {
            var normalizedKey = NormalizeProviderGroupKey(providerKey);
            var used = _posDevices
                .Where(d => d != current && GetProviderGroupKey(d).Equals(normalizedKey, StringComparison.OrdinalIgnoreCase))
                .Select(d => d.CardReaderNumber)
                .Where(n => n > 0)
                .ToHashSet();

            var next = 1;
            while (used.Contains(next))
            {
                next++;
            }

            return next;
        }

        /// <summary>
        /// Groups devices by trimmed provider key, or by display name when the key is blank;
        /// callers compare these keys case-insensitively.
        /// </summary>
        private static string GetProviderGroupKey(PosDeviceSettings device)
        {
            return NormalizeProviderGroupKey(string.IsNullOrWhiteSpace(device.ProviderKey)
                ? device.DisplayName
                : device.ProviderKey);
        }

        private static string NormalizeProviderGroupKey(string? providerKey)
        {
            return (providerKey ?? string.Empty).Trim();
        }

        /// <summary>
        /// On close, disconnects the serial scale, cancels and disposes any test token, and starts
        /// a cancel request to the POS service without awaiting it.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            DisconnectPosScale();
            base.OnClosed(e);
            // Errors from cancelling or disposing the token are ignored, and the field is cleared
            // either way.
            try
            {
                _posTestCts?.Cancel();
                _posTestCts?.Dispose();
            }
            catch
            {
            }
            finally
            {
                _posTestCts = null;
            }

            if (_posTestRequestId != Guid.Empty)
            {
                _ = _posService.CancelPaymentAsync(_posTestRequestId);
                _posTestRequestId = Guid.Empty;
            }
            _isPosTestRunning = false;
        }

        /// <summary>
        /// Sets the running flag, the status text and the button states in one call.
        /// </summary>
        private void SetPosTestState(bool isRunning, string status, Brush? brush = null)
        {
            _isPosTestRunning = isRunning;
            UpdatePosTestStatus(status, brush);
            RefreshPosTestButtons();
        }

        private void UpdatePosTestStatus(string status, Brush? brush = null)
        {
            PosTestStatusTextBlock.Text = status;
            if (brush != null)
            {
                PosTestStatusTextBlock.Foreground = brush;
            }
            else if (_defaultPosStatusBrush != null)
            {
                PosTestStatusTextBlock.Foreground = _defaultPosStatusBrush;
            }
        }

        /// <summary>
        /// Test needs an active selected device and no running test, while Cancel is enabled only
        /// during a test; it returns early if either button is null.
        /// </summary>
        private void RefreshPosTestButtons()
        {
            if (PosTestButton == null || PosCancelTestButton == null)
            {
                return;
            }
            var canTest = !_isPosTestRunning && _selectedPosDevice != null && _selectedPosDevice.IsActive;
            PosTestButton.IsEnabled = canTest;
            PosCancelTestButton.IsEnabled = _isPosTestRunning;
        }

        /// <summary>
        /// Copies each setting field by field into a new device, so the test request works on its
        /// own object.
        /// </summary>
        private static PosDeviceSettings ClonePosDevice(PosDeviceSettings device)
        {
            return new PosDeviceSettings
            {
                ProviderKey = device.ProviderKey,
                DisplayName = device.DisplayName,
                IsActive = device.IsActive,
                RequiresIdentification = device.RequiresIdentification,
                RequiresPaymentConfirmation = device.RequiresPaymentConfirmation,
                NetworkAddress = device.NetworkAddress,
                NetworkPort = device.NetworkPort,
                ComPort = device.ComPort,
                BaudRate = device.BaudRate,
                Terminal = device.Terminal,
                Serial = device.Serial,
                Merchant = device.Merchant,
                LastTerminal = device.LastTerminal,
                ConvertTomanToRial = device.ConvertTomanToRial,
                CardReaderNumber = device.CardReaderNumber
            };
        }

        /// <summary>
        /// Returns the test amount, 10000; for a device that converts toman to rial it returns
        /// 10000 / 10 = 1000, rounded away from zero to a whole number.
        /// </summary>
        private static decimal GetTestRequestTotal(PosDeviceSettings device)
        {
            if (device.ConvertTomanToRial)
            {
                return Math.Round(PosTestAmountRial / 10m, 0, MidpointRounding.AwayFromZero);
            }

            return PosTestAmountRial;
        }

        /// <summary>
        /// Checks in order: a provider key, a positive number, then, except for the simulator, a
        /// network address or a serial port; the first failed check sets the error text.
        /// </summary>
        private static bool ValidatePosDeviceForTest(PosDeviceSettings device, out string error)
        {
            if (string.IsNullOrWhiteSpace(device.ProviderKey))
            {
                error = "نوع کارتخوان مشخص نشده است.";
                return false;
            }

            if (device.CardReaderNumber <= 0)
            {
                error = "شماره کارتخوان معتبر نیست.";
                return false;
            }

            if (string.Equals(device.ProviderKey, "SIMULATOR", StringComparison.OrdinalIgnoreCase))
            {
                error = string.Empty;
                return true;
            }

            if (string.IsNullOrWhiteSpace(device.NetworkAddress) && string.IsNullOrWhiteSpace(device.ComPort))
            {
                error = "برای تست کارتخوان باید آدرس شبکه یا پورت سریال مشخص شود.";
                return false;
            }

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Reads a JSON object of string values into a dictionary; blank text, a JSON null or text
        /// that fails to parse, including non-string values, gives an empty dictionary.
        /// </summary>
        private static Dictionary<string, string> ParseProperties(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return new Dictionary<string, string>();
            try
            {
                return JsonSerializer.Deserialize<Dictionary<string, string>>(text) ?? new();
            }
            catch
            {
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Reapplies localized texts to this window whenever the application language changes.
        /// </summary>
        private void OnLanguageChanged(object? sender, EventArgs e)
        {
            AgentLocalization.Apply(this);
        }
    }
}
