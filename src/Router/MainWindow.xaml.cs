/*
 * Runs the window that starts and stops a session through Core, stores the remote router address,
 * port and remote-connect flag in an ini file under the local application data folder, and charts
 * throughput. The constructor applies defaults, then reads or creates the ini file, applies it
 * through the property setters and keeps a copy in tempSettings. StartCollabo checks the license
 * limit, creates and starts Core, and can connect to the remote router with a 10-second timeout.
 * It then starts a one-second timer whose UpdateRates feeds the chart and the Clients grid.
 * StopCollabo restores values replaced by a URL, saves the ini file and stops Core and the timer.
 * The setters write each change to the ini file, but only after SettingsRead is true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using LiveCharts;
using Router.Dialogs;
using Router.Models;
using Collabo;
using ObtaVio.Licensing;
using System.Timers;
using System.Globalization;
using System.Net;
using System.Linq;

namespace Router
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Largest rate seen so far, in whole Mbit/s, starting at 10. UpdateRates only ever raises
        /// it, and StepMeasure is half of it, rounded up.
        /// </summary>
        private int MaxYValue = 10;
        private const int PointsToRemove = 10;
        /// <summary>
        /// Replaced on every StartCollabo and null until the first start, so StopCollabo reaches it
        /// through ?. and UpdateRates relies on the timer existing only after creation.
        /// </summary>
        private Core core;
        /// <summary>
        /// Created in StartCollabo after Core has started. Each Elapsed event runs UpdateRates on a
        /// thread-pool thread.
        /// </summary>
        private System.Timers.Timer m_statsTimer;

        private List<List<double>> historicalValues = new List<List<double>>();
        //we need to remember our settings from the main menu, to restore them later on, when switching back
        private TemporarySettings tempSettings = new();
        public SeriesCollection SeriesCollection { get; set; }
        public LiveCharts.Wpf.Axis YAxis { get; set; }
        public ObservableCollection<ClientData> Clients { get; set; }
        /// <summary>
        /// Mirrors the ini file. UpdateSetting changes only keys already present, so the key set
        /// comes from the file or from GetDefaultSettings.
        /// </summary>
        public Dictionary<string, string> Settings { get; set; }
        /// <summary>
        /// Set by SaveOldSettingsAndLoadNew. When it is true, StopCollabo writes tempSettings back
        /// and clears the flag.
        /// </summary>
        private bool IsCalledByURL = false;
        private string _remoteRouterIP;
        public string RemoteRouterIP
        {
            get { return _remoteRouterIP; }
            set
            {
                if (_remoteRouterIP != value)
                {
                    _remoteRouterIP = value;

                    // SettingsRead keeps SetDefaults in the constructor from reaching
                    // UpdateSetting while Settings is still null, where ContainsKey would throw.
                    if (SettingsRead) UpdateSetting("RemoteRouterIP", value);
                    OnPropertyChanged(nameof(RemoteRouterIP));
                }
            }
        }

        private int _remoteRouterPort;
        public int RemoteRouterPort
        {
            get { return _remoteRouterPort; }
            set
            {
                if (_remoteRouterPort != value)
                {
                    _remoteRouterPort = value;

                    if (SettingsRead) UpdateSetting("RemoteRouterPort", value.ToString());
                    OnPropertyChanged(nameof(RemoteRouterPort));
                }
            }
        }

        private bool connectToWebserver = true;
        public bool ConnectToWebserver
        {
            get { return connectToWebserver; }
            set
            {
                if (connectToWebserver != value)
                {
                    connectToWebserver = value;

                    if (SettingsRead) UpdateSetting("ConnectToWebserver", value.ToString());
                    OnPropertyChanged(nameof(ConnectToWebserver));
                }
            }
        }

        private bool _status;
        /// <summary>
        /// Unlike the other setters there is no equality check, so every assignment raises a change
        /// and rewrites StatusMessage.
        /// </summary>
        public bool Status
        {
            get { return _status; }
            set
            {
                _status = value;
                OnPropertyChanged(nameof(Status));
                if (!_status) StatusMessage = "Not Connected";
                else StatusMessage = "Connected";
            }
        }

        private string _statusMessage;
        public string StatusMessage
        {
            get { return _statusMessage; }
            set
            {
                if (_statusMessage != value)
                {
                    _statusMessage = value;
                    OnPropertyChanged(nameof(StatusMessage));
                }
            }
        }

        private bool collaboIsRunning;
        public bool CollaboIsRunning
        {
            get { return collaboIsRunning; }
            set
            {
                if (collaboIsRunning != value)
                {
                    collaboIsRunning = value;
                    OnPropertyChanged(nameof(CollaboIsRunning));
                }
            }
        }

        /// <summary>
        /// Set to true by ReadSettingsFromIni. From then on, every property setter persists its
        /// change.
        /// </summary>
        public bool SettingsRead = false;
        public double stepMeasure = 10;
        public double StepMeasure
        {
            get { return stepMeasure; }
            set
            {
                stepMeasure = value;
                OnPropertyChanged(nameof(StepMeasure));
            }
        }

        /// <summary>
        /// The order matters. SetDefaults runs first so GetDefaultSettings captures the constant
        /// defaults, and Settings is assigned before ApplySettings so the setters have a dictionary
        /// to update.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            // The Tags hold the fallback text that PortTextBox_LostFocus puts back into an emptied
            // box.
            IPTextBox.Tag = Constants.DefaultIP;
            PortTextBox.Tag = Constants.DefaultPort;
            SettingsRead = false;
            SetDefaults();
            Settings = ReadSettingsFromIni(GetDefaultSettings());
            ApplySettings(Settings);
            // Snapshot of the applied values, which StopCollabo restores after a session started
            // from a URL.
            UpdateTemporarySettings(RemoteRouterPort.ToString(), RemoteRouterIP, ConnectToWebserver);
            //create observablecollection for the client list
            Clients = new ObservableCollection<ClientData>();
            ClientsDataGrid.ItemsSource = Clients;

            YAxis = new LiveCharts.Wpf.Axis()
            {
                MinValue = 0,
                MaxValue = MaxYValue,
            };
            SeriesCollection = new SeriesCollection{
            new LiveCharts.Wpf.LineSeries {
                Title = "Received Rate",
                Values = new ChartValues<double>(),
                PointGeometry = null,
                Stroke = System.Windows.Media.Brushes.Blue
            },
            new LiveCharts.Wpf.LineSeries {
                Title = "Sent Rate",
                Values = new ChartValues<double>(),
                PointGeometry = null,
                Stroke = System.Windows.Media.Brushes.Green
            }
            };
            //fill historical values
            historicalValues.Add(new List<double>());
            historicalValues.Add(new List<double>());

            GraphButton.Background = (System.Windows.Media.Brush)FindResource("Button.SelectedColour");
            // Set last, after SeriesCollection and YAxis exist. Those properties raise no change
            // notification, so bindings must find them already filled.
            this.DataContext = this;
        }

        private void SetDefaults()
        {
            RemoteRouterIP = Constants.DefaultIP;
            RemoteRouterPort = Constants.DefaultPort;
            ConnectToWebserver = true;
            if (!Status) StatusMessage = "Not Connected";
            else StatusMessage = "Connected";
        }

        //tmp. boolean to test the udp client
        private static bool udpServer = true;

        private void StartCollabo(object sender, RoutedEventArgs e)
        {
            // The task is discarded. StartCollabo catches its own exceptions and calls StopCollabo
            // on failure.
            _ = StartCollabo();
        }

        public async Task StartCollabo()
        {
            PrepareStartState();

            // The local port is always the constant default and does not depend on
            // RemoteRouterPort.
            int port = Constants.DefaultPort;
            string fileDropFolder = null;

            Collabo.Utils.SetFileNameAddendum(port.ToString());

            var closingMessageBox = new CustomTextOnlyMessageBox("Unable to connect.");
            CustomTextOnlyMessageBox messageBox = new CustomTextOnlyMessageBox("Connecting...");

            try
            {
                Collabo.Utils.Log($"Checking Licensing", false);
                // The result is null off Windows, and in C# null < 1 is false, so a null limit
                // lets the start continue. A result of 0, meaning no license with a positive
                // limit, stops here.
                int? productLimits = CheckLicensing(ConnectToWebserver);

                core = new Core()
                {
                    ClientLimit = productLimits,
                    ClientName = Constants.ClientName
                };

                if (productLimits < 1)
                {
                    ErrorMessageBox clientLimitBox =
                        new ErrorMessageBox("Collaboration Module License not found, no connections allowed.\nPlease contact licensedesk@vendor.example");
                    clientLimitBox.Show();
                    System.Threading.Timer clientLimitTimer = null;
                    // Fires once after 10 seconds, because the period is infinite. The callback
                    // runs off the UI thread, so it closes the box through the Dispatcher and then
                    // disposes its own timer.
                    clientLimitTimer = new System.Threading.Timer(state =>
                    {
                        clientLimitBox.Dispatcher.Invoke(() =>
                        {
                            clientLimitBox.Close();
                        });
                        clientLimitTimer.Dispose();
                    }, null, TimeSpan.FromSeconds(10), Timeout.InfiniteTimeSpan);
                    StopCollabo();
                    return;
                }

                // Writes the current properties back through WriteIPAndPort, so the text boxes
                // show exactly what is used for the connection.
                WriteIPAndPort(RemoteRouterIP, RemoteRouterPort.ToString());

                core.Start(port,udpServer, fileDropFolder);

                if (ConnectToWebserver)
                {
                    //show connecting window
                    messageBox.Show();

                    //connect to webserver
                    var connectTask = Task.Run(() => core.ConnectToRouter(RemoteRouterIP, RemoteRouterPort));
                    // Races the connect against a 10,000 ms delay. If the connect finishes first,
                    // its bool result becomes Status. If the delay wins, the session is stopped.
                    if (await Task.WhenAny(connectTask, Task.Delay(10000)) == connectTask)
                    {
                        // Finish connecting
                        messageBox.Close();
                        Status = await connectTask;
                    }
                    else
                    {
                        //close connecting window and stop collabo
                        messageBox.Close();
                        closingMessageBox.Show();
                        try
                        {
                            System.Threading.Timer timer = null;
                            // The callback first runs after 2000 ms and closes the notice on the
                            // UI thread.
                            timer = new System.Threading.Timer(state =>
                            {
                                closingMessageBox.Dispatcher.Invoke(() =>
                                {
                                    closingMessageBox.Close();
                                });
                                timer.Dispose();
                            }, null, 2000, 3000);

                            StopCollabo();
                            return;
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("An error occurred: " + ex.Message);
                            CollaboIsRunning = false;
                        }
                    }
                }

                //broadcast self to local passive peers
                core.BroadcastAddresses();

                // One tick per second. Each tick adds one chart point, so the 60-point window in
                // UpdateRates covers one minute.
                m_statsTimer = new System.Timers.Timer(1000);
                m_statsTimer.Elapsed += OnTimedEvent;
                m_statsTimer.AutoReset = true;
                m_statsTimer.Enabled = true;

                // The session runs from here, with or without the remote connect; Status is only
                // set by a remote connect.
                CollaboIsRunning = true;
                if (Status)
                {
                    StatusMessage = "Connected";
                }
            }
            catch (Exception ex)
            {
                // The app has no console, so the error is shown, and StopCollabo undoes the start.
                Console.WriteLine("An error occurred: " + ex.Message);
                new CustomMessageBox("An error occurred: " + ex.Message).Show();
                StopCollabo();
            }
        }
        /// <summary>
        /// Swaps Start for Stop and locks the address, port and remote-connect inputs while a
        /// session runs.
        /// </summary>
        private void PrepareStartState()
        {
            //Update UI
            StartButton.Visibility = System.Windows.Visibility.Hidden;
            StartButtonLabel.Visibility = System.Windows.Visibility.Hidden;
            StopButton.Visibility = System.Windows.Visibility.Visible;
            StopButtonLabel.Visibility = System.Windows.Visibility.Visible;
            IPTextBox.IsEnabled = false;
            PortTextBox.IsEnabled = false;
            RemoteConnectionCheckbox.IsEnabled = false;
        }

        public void StopCollabo(object sender, RoutedEventArgs e)
        {
            StopCollabo();
        }

        /// <summary>
        /// The UI is reset before the stop work begins, so the window returns to its idle state
        /// even if a later step throws.
        /// </summary>
        private void StopCollabo()
        {
            PrepareStopState();
            try
            {
                // The pre-URL values are restored before SaveSettingsToIni, so the setters and the
                // save persist the manual settings rather than the URL ones.
                if (IsCalledByURL)
                {
                    IsCalledByURL = false;
                    WriteIPAndPort(tempSettings.IP, tempSettings.Port);
                    RemoteConnectionCheckbox.IsChecked = tempSettings.IsConnectedToWebserver;
                }

                SaveSettingsToIni(Settings);
                core?.Stop();
                m_statsTimer?.Stop();
                CollaboIsRunning = false;
                Status = false;
            }
            catch (Exception ex)
            {
                // Errors while stopping are only written to the console output, and the rest of
                // the stop steps after the failing one are skipped.
                Console.WriteLine("An error occurred while stopping: " + ex.Message);
            }
        }

        private void PrepareStopState()
        {
            StatusMessage = "Not Connected";
            //Update UI
            StartButton.Visibility = System.Windows.Visibility.Visible;
            StartButtonLabel.Visibility = System.Windows.Visibility.Visible;
            StopButton.Visibility = System.Windows.Visibility.Hidden;
            StopButtonLabel.Visibility = System.Windows.Visibility.Hidden;
            IPTextBox.IsEnabled = true;
            PortTextBox.IsEnabled = true;
            RemoteConnectionCheckbox.IsEnabled = true;
        }

        /// <summary>
        /// Called from the timer thread. It sums received and sent bandwidth over all clients and
        /// converts each sum to Mbit/s, rounded to 2 places. For example, 250000 bytes/s gives
        /// 2,000,000 bits, which is 2.0.
        /// </summary>
        private void UpdateRates()
        {
            var clientStats = core.ReturnClientStatsList();
            SeriesCollection[0].Values.Add(Math.Round(GetRateInMbitDouble(clientStats.Sum(m => m.BandWidthReceived)), 2));
            SeriesCollection[1].Values.Add(Math.Round(GetRateInMbitDouble(clientStats.Sum(m => m.BandWidthSend)), 2));

            // Remove old values if necessary
            if (SeriesCollection[0].Values.Count > 60) //60 seconds
            {
                // Both series are trimmed together, so they always hold the same number of points.
                SeriesCollection[0].Values.RemoveAt(0);
                SeriesCollection[1].Values.RemoveAt(0);
            }

            // The cast truncates. With a maximum of 10 and a new rate of 12.7, the maximum becomes
            // 12.
            MaxYValue = (int)Math.Max(MaxYValue, Math.Max(GetRateInMbitDouble(clientStats.Sum(m => m.BandWidthReceived)), GetRateInMbitDouble(clientStats.Sum(m => m.BandWidthSend))));
            // Half the maximum, rounded up, so a maximum of 7 gives a step of 4.
            StepMeasure = MathF.Ceiling(MaxYValue / 2f);

            // The bound ObservableCollection is rebuilt from scratch on the UI thread each tick.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Clients.Clear();
                foreach (var client in clientStats)
                {
                    string clientName = "";
                    // Routers get a fixed label with their Id. A name that is blank once NUL
                    // characters are removed gets a fallback label with the Id. Any other name is
                    // shown with its NUL characters stripped.
                    if (client.Type == ClientType.Router)
                    {
                        clientName = $"moreViz Router {client.Id}";
                    }
                    else if (string.IsNullOrWhiteSpace(client.ClientName.Replace("\0", "")))
                    {
                        clientName = "moreViz " + client.Id.ToString();
                    }
                    else
                    {
                        clientName = client.ClientName.Replace("\0", "");
                    }
                    ClientData clientData = new ClientData()
                    {
                        ID = client.Id,
                        ClientName = clientName ?? "",
                        Status = "Connected",
                        BandWidthReceived = GetRateString(client.BandWidthReceived),
                        BandWidthSend = GetRateString(client.BandWidthSend),
                        TotalBytesTransferred = GetRateStringWithoutSeconds(client.TotalBytesTransfered)
                    };
                    Clients.Add(clientData);
                }
            });
        }

        /// <summary>
        /// Parses the number before the first space in invariant culture, so "12.5 MBit/s" gives
        /// 12.5. It throws ArgumentException when that part is not a number.
        /// </summary>
        private static double ConvertBandwidthString(string bandwidth)
        {
            // Find the index of the first space in the string
            int spaceIndex = bandwidth.IndexOf(' ');

            // Extract the numeric portion of the string by taking the portion of the string up to the space
            string numericPortion = spaceIndex >= 0 ? bandwidth.Substring(0, spaceIndex) : bandwidth;

            // Parse the numeric portion of the string into a double value
            if (double.TryParse(numericPortion, NumberStyles.Number, CultureInfo.InvariantCulture, out double value))
            {
                return value;
            }
            else
            {
                throw new ArgumentException("Invalid bandwidth string format");
            }
        }

        public string GetRateString(long bytesPerSecond)
        {
            // Bytes are shown as bits, 8 to a byte, as on the chart. The thresholds are strict, so
            // 125 bytes/s gives "1000 Bits/s" and 126 gives "1.01 KBit/s".
            long bitsPerSecond = bytesPerSecond * 8;
            return bitsPerSecond > 1000000 ? $"{bitsPerSecond / 1000000.0:F2} MBit/s" : bitsPerSecond > 1000 ? $"{bitsPerSecond / 1000.0:F2} KBit/s" : $"{bitsPerSecond} Bits/s";
        }

        /// <summary>
        /// Uses the same strict thresholds as GetRateString, without the per-second suffix. For
        /// example, 200000 bytes gives 1,600,000 bits, which shows as "1.60 MBit".
        /// </summary>
        public string GetRateStringWithoutSeconds(long bytes)
        {
            long bits = bytes * 8;
            return bits > 1000000 ? $"{bits / 1000000.0:F2} MBit" : bits > 1000 ? $"{bits / 1000.0:F2} KBit" : $"{bits} Bits";
        }

        public string GetRateInMbit(int bytesPerSecond)
        {
            // Always uses MBit, with no thresholds, so 125000 bytes/s gives "1.00 MBit/s".
            return $"{bytesPerSecond * 8 / 1000000.0:F2} MBit/s";
        }

        public double GetRateInMbitDouble(int bytesPerSecond)
        {
            // This is the chart value. For example, 125000 bytes/s gives 1.0.
            return bytesPerSecond * 8 / 1000000.0;
        }

        /// <summary>
        /// Keeps only lines that split into exactly two parts on '=', without trimming, so a value
        /// that contains '=' is dropped. A repeated key makes Add throw. If the file is missing,
        /// the defaults are written and that same dictionary is returned.
        /// </summary>
        public Dictionary<string, string> ReadSettingsFromIni(Dictionary<string, string> defaultSettings)
        {
            var settings = new Dictionary<string, string>();
            var file = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "moreViz", "RouterSettings.ini");
            if (File.Exists(file))
            {
                foreach (var line in File.ReadAllLines(file))
                {
                    var parts = line.Split('=');
                    if (parts.Length == 2)
                    {
                        var key = parts[0];
                        var value = parts[1];
                        settings.Add(key, value);
                    }
                }
            }
            else
            {
                SaveSettingsToIni(defaultSettings);
                settings = defaultSettings;
            }
            // Set on both paths, which enables write-through for ApplySettings and for every later
            // change.
            SettingsRead = true;
            return settings;
        }
        

        public void SaveSettingsToIni(Dictionary<string, string> settings)
        {
            // Rewrites the whole file on each call, one key=value line per entry. CreateDirectory
            // does nothing if the folder already exists.
            var file = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "moreViz", "RouterSettings.ini");
            // Create the directory if it doesn't exist
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            using (var writer = new StreamWriter(file))
            {
                foreach (var setting in settings)
                {
                    writer.WriteLine(setting.Key + "=" + setting.Value);
                }
            }
        }

        /// <summary>
        /// Keys that are missing leave the current values as they are. A port that is not numeric
        /// makes int.Parse throw, while a flag that is not a valid boolean is ignored.
        /// </summary>
        public void ApplySettings(Dictionary<string, string> settings)
        {
            if (settings.ContainsKey("RemoteRouterIP"))
            {
                RemoteRouterIP = settings["RemoteRouterIP"];
            }
            if (settings.ContainsKey("RemoteRouterPort"))
            {
                RemoteRouterPort = int.Parse(settings["RemoteRouterPort"]);
            }
            if (settings.TryGetValue("ConnectToWebserver", out var value) && Boolean.TryParse(value, out var connectToWebserver))
            {
                ConnectToWebserver = connectToWebserver;
            }
        }

        /// <summary>
        /// Only keys already in Settings are stored. An empty IP or port is replaced by its default
        /// before it is stored, and every change saves the whole file.
        /// </summary>
        private void UpdateSetting(string key, string value)
        {
            if (Settings.ContainsKey(key))
            {
                if (key.Contains("RemoteRouterIP") && string.IsNullOrEmpty(value))
                {
                    value = Constants.DefaultIP;
                }
                else if (key.Contains("RemoteRouterPort") && string.IsNullOrEmpty(value))
                {
                    value = Constants.DefaultPort.ToString();
                }
                Settings[key] = value;
                SaveSettingsToIni(Settings);
            }
        }

        /// <summary>
        /// Built from the current properties, which in the constructor are the SetDefaults values.
        /// The boolean is written as "True" or "False", which Boolean.TryParse in ApplySettings
        /// reads back.
        /// </summary>
        public Dictionary<string, string> GetDefaultSettings()
        {
            return new Dictionary<string, string>
            {
                { "RemoteRouterIP", RemoteRouterIP ?? "" },
                { "RemoteRouterPort", $"{RemoteRouterPort}" },
                { "ConnectToWebserver", $"{ConnectToWebserver}"}
            };
        }
        /// <summary>
        /// Save current IP and Port settings in a TempSettings object. This way they can be restored when moreViz is closed or we switch back to manual setting.
        /// </summary>
        public void SaveOldSettingsAndLoadNew(bool calledByURL, string ip, string port)
        {
            IsCalledByURL = calledByURL;
            // The snapshot must come before WriteIPAndPort, which overwrites the properties it
            // copies.
            UpdateTemporarySettings(RemoteRouterPort.ToString(), RemoteRouterIP, ConnectToWebserver);
            WriteIPAndPort(ip, port);
        }

        /// <summary>
        /// Convert.ToInt32 throws FormatException for text that is not numeric and gives 0 for
        /// null. Both setters persist through UpdateSetting once settings have been read.
        /// </summary>
        public void WriteIPAndPort(string ip, string port)
        {
            PortTextBox.Text = port;
            RemoteRouterPort = Convert.ToInt32(port);
            RemoteRouterIP = ip;
            IPTextBox.Text = ip;
        }
        private void UpdateTemporarySettings(string port, string ip, bool isConnectedToWebserver)
        {
            tempSettings.IP = ip;
            tempSettings.Port = port;
            tempSettings.IsConnectedToWebserver = isConnectedToWebserver;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the window be dragged by any area that passes this event through.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void MinimizeWindow(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            // Stopping first saves the settings and shuts Core down before the window closes.
            StopCollabo(sender, e);
            Close();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// ShowGraph, ShowActiveClients and ShowStats each show one of the three panels and
        /// highlight its button.
        /// </summary>
        private void ShowGraph(object sender, RoutedEventArgs e)
        {
            //Update UI
            GraphStackPannel.Visibility = Visibility.Visible;
            StatsStackPannel.Visibility = Visibility.Hidden;
            ActiveClientsStackPannel.Visibility = Visibility.Hidden;
            GraphButton.Background = (System.Windows.Media.Brush)FindResource("Button.SelectedColour");
            ActiveClientsButton.Background = System.Windows.Media.Brushes.Transparent;
            StatsButton.Background = System.Windows.Media.Brushes.Transparent;
        }

        private void ShowActiveClients(object sender, RoutedEventArgs e)
        {
            //Update UI
            ActiveClientsStackPannel.Visibility = Visibility.Visible;
            GraphStackPannel.Visibility = Visibility.Hidden;
            StatsStackPannel.Visibility = Visibility.Hidden;
            GraphButton.Background = System.Windows.Media.Brushes.Transparent;
            ActiveClientsButton.Background = (System.Windows.Media.Brush)FindResource("Button.SelectedColour");
            StatsButton.Background = System.Windows.Media.Brushes.Transparent;
        }

        private void ShowStats(object sender, RoutedEventArgs e)
        {
            //Update UI
            StatsStackPannel.Visibility = Visibility.Visible;
            ActiveClientsStackPannel.Visibility = Visibility.Hidden;
            GraphStackPannel.Visibility = Visibility.Hidden;
            GraphButton.Background = System.Windows.Media.Brushes.Transparent;
            ActiveClientsButton.Background = System.Windows.Media.Brushes.Transparent;
            StatsButton.Background = (System.Windows.Media.Brush)FindResource("Button.SelectedColour");
        }

        private void OnTimedEvent(Object sender, ElapsedEventArgs e)
        {
            UpdateRates();
        }

        /// <summary>
        /// Returns null off Windows. On Windows, when there is no remote connect, it verifies the
        /// products and requires Attributes.CollaboBase, and the failure handler ends the process.
        /// It returns the largest positive CollaboLimit, or 0, so limits of 0, 5 and 20 give 20.
        /// </summary>
        private static int? CheckLicensing(bool connectRemote)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var licensemanager = new ObtaVio.Licensing.LicenseManager(Constants.LicenseCompany);

                //check for local collabo licensing
                if (!connectRemote)
                {
                    licensemanager.VerificationFailed += OnLicensingVerificationFailed;
                    licensemanager.VerifyProducts();

                    if (!licensemanager.HasAttribute(Attributes.CollaboBase))
                    {
                        OnLicensingVerificationFailed(null,
                            "This computer does not have a Collabo license. You can only use collabo without a license if you are connecting to a remote collabo server.");
                    }

                    licensemanager.RequireAttribute(Attributes.CollaboBase);
                }

                return licensemanager.Licenses.Where(l => l.CollaboLimit > 0).OrderByDescending(l => l.CollaboLimit)
                    .FirstOrDefault()?.CollaboLimit ?? 0;
            }

            return null;
        }

        /// <summary>
        /// Prints the reason, waits for a key, then ends the process with exit code 42.
        /// </summary>
        private static void OnLicensingVerificationFailed(object sender, string e)
        {
            Console.WriteLine($"Licensing verification failed: {e}" + "\nPress any key to continue...");
            Console.ReadKey();
            Environment.Exit(42);
        }

        /// <summary>
        /// Only logs the exception type, message and stack trace. It does not keep the process from
        /// terminating.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var exception = (Exception)e.ExceptionObject;
            Collabo.Utils.Log($"{exception.GetType().Name}: {exception.Message}\n{exception.StackTrace}", false);
        }

        private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // When the aggregate has an inner exception, the first one is logged. Otherwise the
            // aggregate itself is logged.
            if (e.Exception.InnerException != null)
            {
                var exception = e.Exception.InnerException;
                Collabo.Utils.Log($"{exception.GetType().Name}: {exception.Message}\n{exception.StackTrace}", false);
            }
            else if (e.Exception.InnerExceptions.Count > 0)
            {
                foreach (var ex in e.Exception.InnerExceptions)
                {
                    Collabo.Utils.Log($"{ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}", false);
                }
            }
            else
            {
                Collabo.Utils.Log($"Unexpected exception: {e.Exception.GetType().Name}: {e.Exception}", false);
            }
        }

        private void InviteToCollabo(object sender, RoutedEventArgs e)
        {
            string serverAddress = WebUtility.UrlEncode($"{RemoteRouterIP}:{RemoteRouterPort}");

            string url = $"mv://{serverAddress}/";
            var invitation = "You are invited to a collaboration session with moreViz";
            invitation += "\n\nYou can download moreViz here:\nhttps://www.vendor.example/software-downloads ";
            invitation += $"\n\nAfter installation you can click this link to join:\n{url}";
            invitation += "\n\nSee you in VR!";
            // Replaces the clipboard with the full invitation text, which ends with the join link.
            Clipboard.SetText(invitation);
        }

        private void CopyLink(object sender, RoutedEventArgs e)
        {
            string serverAddress = WebUtility.UrlEncode($"{RemoteRouterIP}:{RemoteRouterPort}");

            string url = $"mv://{serverAddress}/";
            Clipboard.SetText(url);
        }

        private void PortTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var textBox = sender as TextBox;

            // Rejects text whose last character is not a digit. It also rejects any text once the
            // box holds 5 characters, the length of the largest port, 65535.
            if (!char.IsDigit(e.Text, e.Text.Length - 1) ||
                    textBox.Text.Length >= 5 && e.Text.Length > 0)
            {
                e.Handled = true;
            }
        }

        private void EmptyInputHandler(object sender, KeyEventArgs e)
        {
            // Only top-row and numpad digits, Space and Backspace get through. All other keys are
            // marked handled.
            if ((e.Key < Key.D0 || e.Key > Key.D9) && (e.Key < Key.NumPad0 || e.Key > Key.NumPad9) && (e.Key != Key.Space && e.Key != Key.Back))
            {
                e.Handled = true;
            }
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
            }
        }

        private void PortTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = sender as TextBox;
            var text = textBox.Text.Trim();

            // Whitespace-only text is treated as empty and replaced with the Tag value, the
            // default IP or port set in the constructor. Other text is trimmed.
            if (string.IsNullOrEmpty(text))
            {
                textBox.Text = textBox.Tag?.ToString();
                return;
            }

            textBox.Text = text;
        }

        private void Clear(object sender, MouseButtonEventArgs e)
        {
            ((TextBox)sender).Text = "";
        }
    }
}
