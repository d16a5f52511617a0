/*
 * Lets a WPF window edit the integration server's settings and send them to a web API on
 * localhost. The constructor loads the JSON config into a static ServerConfig, points the shared
 * HttpClient at the configured WebApiPort, and waits for the channel list before building the UI.
 * Each connection property returns what the user typed, or else the value from the loaded config.
 * The rows that pair a reader name with a channel live in _channelBinding, and the list view is
 * given a new collection built from that list after each change. Saving posts a whole new
 * ServerConfig; if the analytics settings changed, the config and channels are then reloaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Binding = System.Windows.Data.Binding;

namespace PercoIntegrationGUI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The order matters: WebApiPort must be loaded before BaseAddress uses it, and the
        /// channels must be known before InitializeComponent. GetResult blocks the UI thread, but
        /// every await inside SetChannelInfo uses ConfigureAwait(false), so resuming does not need
        /// that thread.
        /// </summary>
        public MainWindow()
        {
            SetServerConfig();
            // Relative paths such as perco/channels and perco/save_settings resolve against this
            // address.
            Client.BaseAddress = new Uri($"http://localhost:{_serverConfig.WebApiPort}/");

            Client.DefaultRequestHeaders.Accept.Clear();
            Client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            SetChannelInfo().GetAwaiter().GetResult();

            InitializeComponent();
        }

        /// <summary>
        /// Static, so one client and its default headers are shared by every request the window
        /// makes.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();
        /// <summary>
        /// Static and replaced on each call to SetServerConfig, so reads use null-conditional
        /// access on its sections.
        /// </summary>
        private static ServerConfig _serverConfig;
        private IReadOnlyList<string> ChannelNames { get; set; }
        private IReadOnlyList<ChannelInfo> ChannelInfo { get; set; }
        /// <summary>
        /// These backing fields stay null until the user edits a field, and the public getters fall
        /// back to the config while they are null.
        /// </summary>
        private string _percoHost;
        private string _percoPort;
        private string _percoLogin;
        private string _percoPassword;
        private string _analyticsHost;
        private string _analyticsPort;
        private string _analyticsLogin;
        private string _analyticsPassword;
        /// <summary>
        /// Holds the binding rows; list view row i matches entry i, which OnDelete relies on.
        /// </summary>
        private List<ChannelBinding> _channelBinding { get; set; }

        public List<ChannelBinding> ChannelBind
        {
            get => _channelBinding;
            // The setter appends the given rows to the current list instead of replacing it.
            set => _channelBinding.AddRange(value);
        }

        private static void SetServerConfig()
        {
            // On Windows this resolves to
            // ProgramData\Torlarex\PercoIntegration\server_config.json, and otherwise under the
            // HOME variable. A missing file throws.
            var serverConfigPath = Path.Combine(Path.Combine(Environment.GetEnvironmentVariable(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "ProgramData" : "HOME"), "Torlarex", "PercoIntegration"), "server_config.json");
            // Newtonsoft runs the ServerConfig constructor first, so a file without Name or
            // WebApiPort keeps "Integration Server" and 5010.
            _serverConfig = JsonConvert.DeserializeObject<ServerConfig>(File.ReadAllText(serverConfigPath));
        }

        private async Task SetChannelInfo()
        {
            // ChannelNames keeps the same order as ChannelInfo, and each row shares that one names
            // list.
            ChannelInfo = await GetChannelsInfo().ConfigureAwait(false);
            ChannelNames = ChannelInfo.Select(x => x.Name).ToList();
            // The list is empty when the config has no ChannelBinder list. SelectedChannel stays
            // null when a stored ChannelIndex matches no current channel.
            _channelBinding = _serverConfig?.ChannelBinder?.Select(x => new ChannelBinding
            {
                Channels = ChannelNames,
                ReaderName = x.ReaderName,
                SelectedChannel = ChannelInfo.FirstOrDefault(i => i.Index == x.ChannelIndex)?.Name,
                SelectedChannelId = x.ChannelIndex
            }).ToList() ?? new List<ChannelBinding>();
        }

        private async Task<IReadOnlyList<ChannelInfo>> GetChannelsInfo()
        {
            // With no analytics section, no request is made and the list is empty, so every stored
            // binding gets a null SelectedChannel.
            if (_serverConfig?.AnalyticServer == null)
                return new List<ChannelInfo>();

            var response = await Client.GetAsync("perco/channels").ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // When called from the constructor, this exception comes out of GetResult and
                // stops the window being built.
                throw new Exception("Get channels error");
            }

            var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<IReadOnlyList<ChannelInfo>>(responseContent);
        }

        public string PercoHost
        {
            // The ?? only falls back on null: if the user has typed nothing, the config's Host is
            // shown, but once set, even to "", the typed value wins.
            get => _percoHost ?? _serverConfig?.PercoIntegration?.Host;
            set => _percoHost = value;
        }

        public string PercoPort
        {
            get => _percoPort ?? _serverConfig?.PercoIntegration?.Port;
            set => _percoPort = value;
        }

        public string PercoLogin
        {
            get => _percoLogin ?? _serverConfig?.PercoIntegration?.Username;
            set => _percoLogin = value;
        }

        public string PercoPassword
        {
            get => _percoPassword ?? _serverConfig?.PercoIntegration?.Password;
            set => _percoPassword = value;
        }

        public string AnalyticsHost
        {
            get => _analyticsHost ?? _serverConfig?.AnalyticServer?.Host;
            set => _analyticsHost = value;
        }

        public string AnalyticsPort
        {
            get => _analyticsPort ?? _serverConfig?.AnalyticServer?.Port;
            set => _analyticsPort = value;
        }

        public string AnalyticsLogin
        {
            get => _analyticsLogin ?? _serverConfig?.AnalyticServer?.Login;
            set => _analyticsLogin = value;
        }

        public string AnalyticsPassword
        {
            get => _analyticsPassword ?? _serverConfig?.AnalyticServer?.Password;
            set => _analyticsPassword = value;
        }

        private void OnAdd(object sender, RoutedEventArgs e)
        {
            AddNewChannel();
        }

        /// <summary>
        /// A List does not notify the view of changes, so a new ObservableCollection holding the
        /// existing rows plus one blank row is assigned as ItemsSource.
        /// </summary>
        private void AddNewChannel()
        {
            var items = new ObservableCollection<ChannelBinding>();
            if (ChannelBind != null)
            {
                foreach (var existingBinding in ChannelBind)
                {
                    items.Add(existingBinding);
                }
            }

            // The blank row has no SelectedChannel, so SaveSettingsAsync skips it until a channel
            // is picked.
            var channelBinding = new ChannelBinding { Channels = ChannelNames, ReaderName = "" };
            items.Add(channelBinding);

            // Invoke is used because OnSave can call this after ConfigureAwait(false), off the UI
            // thread.
            Dispatcher.Invoke(() =>
            {
                BinderView.ItemsSource = items;
            });

            if (_channelBinding == null)
                _channelBinding = new List<ChannelBinding>();
            _channelBinding.Add(channelBinding);
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            // Walks up from the clicked button to its ListViewItem so the row's position can be
            // found.
            var listViewItem = GetAncestorOfType<ListViewItem>(sender as Button);
            var index = BinderView.ItemContainerGenerator.IndexFromContainer(listViewItem);

            var items = new ObservableCollection<ChannelBinding>();
            if (ChannelBind != null)
            {
                foreach (var channelBinding in ChannelBind)
                {
                    items.Add(channelBinding);
                }
            }

            // The row is removed from the new collection and from _channelBinding at the same
            // index, so the view and the list stay aligned.
            items.RemoveAt(index);

            BinderView.ItemsSource = items;
            _channelBinding.RemoveAt(index);
        }

        private T GetAncestorOfType<T>(FrameworkElement child) where T : FrameworkElement
        {
            // The recursion stops at the first ancestor of type T, or at the root, where the null
            // parent is cast and returned.
            var parent = VisualTreeHelper.GetParent(child);
            if (parent != null && !(parent is T))
                return GetAncestorOfType<T>((FrameworkElement)parent);
            return (T)parent;
        }

        /// <summary>
        /// Invalid settings, a refused save or an unreachable service are shown in a message box;
        /// the window stays open.
        /// </summary>
        private async void OnSave(object sender, RoutedEventArgs e)
        {
            try
            {
                // A change is found by comparing JSON text; for example, editing only
                // AnalyticsPort gives a different string, which makes analyticsServerChanged true.
                var analyticsServerRaw = JsonConvert.SerializeObject(_serverConfig?.AnalyticServer);
                var analyticsServer = new AnalyticServerSettings(AnalyticsHost, AnalyticsPort, AnalyticsLogin, AnalyticsPassword);
                var analyticsServerChanged = JsonConvert.SerializeObject(analyticsServer) != analyticsServerRaw;
                // Both a refused save and a failed HTTP status end up in the message box.
                if (!await SaveSettingsAsync(analyticsServerChanged).ConfigureAwait(false))
                    throw new Exception("The settings were not saved!");

                if (analyticsServerChanged)
                {
                    // Rereads the config file, fetches channels from the new server, rebuilds the
                    // rows from the stored bindings, then adds a blank row.
                    SetServerConfig();
                    await SetChannelInfo().ConfigureAwait(false);
                    AddNewChannel();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private async void OnSynchronizeDB(object sender, RoutedEventArgs e)
        {
            try
            {
                // Uses HttpWebRequest with a full URL instead of the shared client; the returned
                // bool is discarded, so only errors are shown.
                await GetResponseAsync<bool>($"http://localhost:{_serverConfig.WebApiPort}/perco/synchronize_db").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private async Task<bool> SaveSettingsAsync(bool analyticsServerChanged)
        {
            if (!ValidateRequest())
            {
                // Caught by OnSave and shown to the user.
                throw new Exception("Invalid settings!");
            }

            // A row with no channel chosen binds nothing and is not saved.
            var config = new ServerConfig
            {
                AnalyticServer = new AnalyticServerSettings(AnalyticsHost, AnalyticsPort, AnalyticsLogin, AnalyticsPassword),
                 PercoIntegration = new PercoIntegration(PercoHost, PercoPort, PercoLogin, PercoPassword),
                 ChannelBinder =
                             analyticsServerChanged
                                     ? new List<ChannelBinder>()
                                     : ChannelBind.Where(x => x.SelectedChannel != null).Select(x => new ChannelBinder
                                             {
                                                     ChannelIndex = ChannelInfo.First(i => i.Name == x.SelectedChannel).Index,
                                                     ReaderName = x.ReaderName
                                             })
                                             .ToList()
            };
            // If analyticsServerChanged is true, an empty binder list is sent. Otherwise each
            // row's channel name is mapped back to its Index through ChannelInfo, and First throws
            // if no channel has that name.
            var response = await Client.PostAsJsonAsync("perco/save_settings", config).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
                return false;

            var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The response body must be a JSON boolean, and true means the settings were saved.
            return JsonConvert.DeserializeObject<bool>(responseContent);
        }

        /// <summary>
        /// All eight values must be non-empty after the config fallback; a value of only spaces
        /// still passes.
        /// </summary>
        private bool ValidateRequest()
        {
            
            if (string.IsNullOrEmpty(PercoHost))
            {
                return false;
            }
            if (string.IsNullOrEmpty(PercoPort))
            {
                return false;
            }
            if (string.IsNullOrEmpty(PercoLogin))
            {
                return false;
            }
            if (string.IsNullOrEmpty(PercoPassword))
            {
                return false;
            }
            if (string.IsNullOrEmpty(AnalyticsHost))
            {
                return false;
            }
            if (string.IsNullOrEmpty(AnalyticsPort))
            {
                return false;
            }
            if (string.IsNullOrEmpty(AnalyticsLogin))
            {
                return false;
            }
            if (string.IsNullOrEmpty(AnalyticsPassword))
            {
                return false;
            }

            return true;
        }

        public static async Task<T> GetResponseAsync<T>(string url)
        {
            var httpRequest = (HttpWebRequest)WebRequest.Create(url);
            // Wraps the Begin/End pair in a Task; for error statuses, EndGetResponse throws a
            // WebException, which the caller reports.
            var httpResponse = (HttpWebResponse)await Task.Factory.FromAsync(httpRequest.BeginGetResponse, httpRequest.EndGetResponse, null).ConfigureAwait(false);
            using (var stream = httpResponse.GetResponseStream())
            using (var streamReader = new StreamReader(stream))
            {
                var webContent = await streamReader.ReadToEndAsync();
                // The whole body is read as text, then deserialized into T.
                return JsonConvert.DeserializeObject<T>(webContent);
            }
        }
    }
}
