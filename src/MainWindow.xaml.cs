using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace KioskInstaller
{
    /// <summary>
    /// The one window: catalog, install type and version, download and start of the installer,
    /// the Android QR and APK, cache and language. Every text comes from Loc and is set again on a language switch.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        private MinioClient _minio;
        private Manifest _manifest;
        private CancellationTokenSource _download;
        private string _qrJson;
        private Func<string> _status = () => "";
        private Func<string> _androidNote = () => "";
        private Func<string> _errorTitle = () => "";
        private Func<string> _errorDetail = () => "";

        public MainWindow()
        {
            InitializeComponent();
            RegularMode.IsChecked = true;
            Loc.LanguageChanged += ApplyTexts;
            Closed += (s, e) => Loc.LanguageChanged -= ApplyTexts;
            Loaded += async (s, e) => await LoadAsync(false);
        }

        private void ApplyTexts()
        {
            Title = Loc.T("subtitle");
            SubtitleText.Text = Loc.T("subtitle");
            RefreshButton.Content = Loc.T("refreshVersions");
            RefreshButton.ToolTip = Loc.T("refreshVersionsTip");
            ClearCacheButton.Content = Loc.T("clearCache");
            ClearCacheButton.ToolTip = Loc.T("clearCacheTip");
            LanguageButton.Content = (Loc.Language == Loc.En ? Loc.Ru : Loc.En).ToUpperInvariant();
            ErrorTitle.Text = _errorTitle();
            ErrorDetail.Text = _errorDetail();
            RetryButton.Content = Loc.T("retry");
            InstallTypeLabel.Text = Loc.T("installType");
            RegularMode.Content = Loc.T("modeRegular");
            DemoMode.Content = Loc.T("modeDemo");
            AndroidMode.Content = Loc.T("modeAndroid");
            VersionLabel.Text = Loc.T(AndroidMode.IsChecked == true ? "androidVersion" : "kioskVersion");
            for (var i = 0; i < VersionList.Items.Count; i++)
                ((ListBoxItem)VersionList.Items[i]).Content = _manifest.Versions[i].Version + (i == 0 ? " · " + Loc.T("latest") : "");
            FrontApiLabel.Text = Loc.T("frontApi");
            DemoTitle.Text = Loc.T("demoStand");
            var demo = _manifest == null ? null : _manifest.Demo;
            DemoDetails.Text = demo == null ? Loc.T("demoUnavailable")
                : string.IsNullOrWhiteSpace(demo.Version) ? Loc.T("demoDetails") : Loc.F("demoDetailsVer", demo.Version);
            AndroidHint.Text = Loc.T("androidHint");
            QrImage.ToolTip = Loc.T("androidZoomTip");
            AndroidNote.Text = _androidNote();
            SaveQrButton.Content = Loc.T("androidSaveQr");
            DownloadApkButton.Content = Loc.T("androidDownloadApk");
            RefreshLinkButton.Content = Loc.T("androidRefreshLink");
            InstallButton.Content = Loc.T(_download == null ? "install" : "cancel");
            StatusText.Text = _status();
        }

        private void ShowStatus(Func<string> text)
        {
            _status = text;
            StatusText.Text = text();
        }

        private void ShowError(Func<string> title, Func<string> detail)
        {
            _errorTitle = title;
            _errorDetail = detail;
            _status = () => "";
            MainPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Visible;
            ApplyTexts();
        }

        private async Task LoadAsync(bool refresh)
        {
            var endpoint = AppSettings.Get("minioEndpoint");
            var bucket = AppSettings.Get("minioBucket");
            var accessKey = AppSettings.Get("minioAccessKey");
            var secretKey = AppSettings.Get("minioSecretKey");
            if (new[] { endpoint, bucket, accessKey, secretKey }.Any(string.IsNullOrWhiteSpace))
            {
                ShowError(() => Loc.T("notConfigured"), () => Loc.T("contactSupport"));
                return;
            }
            try
            {
                _minio = new MinioClient(endpoint, bucket, accessKey, secretKey);
            }
            catch (UriFormatException)
            {
                ShowError(() => Loc.T("loadFailed"), () => Loc.T("badConfig"));
                return;
            }

            ErrorPanel.Visibility = Visibility.Collapsed;
            if (!refresh) MainPanel.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = RetryButton.IsEnabled = false;
            ShowStatus(() => Loc.T(refresh ? "refreshVersionsBusy" : "loading"));
            try
            {
                var manifest = await ManifestClient.LoadAsync(_http, _minio, CancellationToken.None);
                if (manifest == null || manifest.Versions == null || manifest.Versions.Count == 0)
                {
                    ShowError(() => Loc.T("noVersions"), () => Loc.T("tryLater"));
                    return;
                }
                _manifest = manifest;
                VersionList.Items.Clear();
                foreach (var version in manifest.Versions)
                    VersionList.Items.Add(new ListBoxItem());
                ApplyTexts();
                VersionList.SelectedIndex = 0;
                MainPanel.Visibility = Visibility.Visible;
                ShowStatus(() => refresh ? Loc.T("refreshVersionsOk") : "");
            }
            catch (Exception ex)
            {
                ShowError(() => Loc.T("loadFailed"), () => ErrorText(ex));
            }
            finally
            {
                RefreshButton.IsEnabled = RetryButton.IsEnabled = true;
            }
        }

        private static string ErrorText(Exception ex)
        {
            if (ex is TaskCanceledException) return Loc.T("timeout");
            if (ex is HttpRequestException || ex is WebException) return Loc.T("noNetwork");
            if (ex is InvalidOperationException || ex is InvalidDataException) return ex.Message;
            return Loc.T("unexpected");
        }

        private ManifestVersion SelectedVersion()
        {
            return VersionList.SelectedIndex < 0 ? null : _manifest.Versions[VersionList.SelectedIndex];
        }

        private static Visibility Shown(bool visible)
        {
            return visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Mode_Checked(object sender, RoutedEventArgs e)
        {
            VersionPanel.Visibility = Shown(DemoMode.IsChecked != true);
            FrontApiPanel.Visibility = Shown(RegularMode.IsChecked == true);
            DemoPanel.Visibility = Shown(DemoMode.IsChecked == true);
            AndroidPanel.Visibility = Shown(AndroidMode.IsChecked == true);
            InstallButton.Visibility = Shown(AndroidMode.IsChecked != true);
            ShowAndroid();
            ApplyTexts();
        }

        private void VersionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FrontApiList.Items.Clear();
            var version = SelectedVersion();
            if (version != null && version.Installers != null)
                foreach (var installer in version.Installers)
                    FrontApiList.Items.Add(installer.FrontApi);
            ShowAndroid();
        }

        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            if (_download != null)
            {
                _download.Cancel();
                return;
            }
            var version = SelectedVersion();
            var installer = DemoMode.IsChecked == true ? _manifest.Demo
                : version != null && FrontApiList.SelectedIndex >= 0 ? version.Installers[FrontApiList.SelectedIndex] : null;
            if (installer == null)
            {
                ShowStatus(() => Loc.T(DemoMode.IsChecked == true ? "demoUnavailable" : "pickFront"));
                return;
            }

            var download = _download = new CancellationTokenSource();
            InstallButton.Content = Loc.T("cancel");
            DownloadBar.Value = 0;
            ShowStatus(() => Loc.T("connecting"));
            try
            {
                var path = await Downloader.DownloadAsync(_http, _minio, installer, new Progress<DownloadProgress>(ShowProgress), download.Token);
                ShowStatus(() => Loc.T("launching"));
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                ShowStatus(() => Loc.T("launchCancelled"));
            }
            catch (OperationCanceledException) when (download.IsCancellationRequested)
            {
                ShowStatus(() => Loc.T("downloadCancelled"));
            }
            catch (Exception ex)
            {
                ShowStatus(() => ErrorText(ex));
            }
            finally
            {
                download.Dispose();
                _download = null;
                InstallButton.Content = Loc.T("install");
            }
        }

        private void ShowProgress(DownloadProgress p)
        {
            DownloadBar.Value = p.FromCache ? 100 : p.Total > 0 ? 100.0 * p.Received / p.Total : 0;
            ShowStatus(() => p.FromCache ? Loc.T("cached") : ProgressText(p));
        }

        /// <summary>"received of total · speed/s · time left".</summary>
        private static string ProgressText(DownloadProgress p)
        {
            var text = Size(p.Received) + " " + Loc.T("of") + " " + Size(p.Total) + " · " + Size(p.BytesPerSecond) + Loc.T("perSec");
            if (p.BytesPerSecond <= 0 || p.Total <= p.Received) return text;
            var seconds = (long)Math.Ceiling((p.Total - p.Received) / p.BytesPerSecond);
            return text + " · " + (seconds >= 60 ? Loc.F("etaMin", seconds / 60, seconds % 60) : Loc.F("etaSec", seconds));
        }

        private static string Size(double bytes)
        {
            if (bytes >= 1 << 30) return (bytes / (1 << 30)).ToString("0.0", Loc.Culture) + Loc.T("gb");
            if (bytes >= 1 << 20) return (bytes / (1 << 20)).ToString("0.0", Loc.Culture) + Loc.T("mb");
            if (bytes >= 1 << 10) return (bytes / (1 << 10)).ToString("0", Loc.Culture) + Loc.T("kb");
            return bytes.ToString("0", Loc.Culture) + Loc.T("b");
        }

        /// <summary>Builds the QR of the chosen version's APK; the link is signed for 7 days unless the catalog or publicBaseUrl gives one.</summary>
        private void ShowAndroid()
        {
            _qrJson = null;
            QrImage.Source = null;
            var version = SelectedVersion();
            var android = version == null ? null : version.Android;
            if (AndroidMode.IsChecked != true)
                _androidNote = () => "";
            else if (version == null)
                _androidNote = () => Loc.T("androidPickVersion");
            else if (android == null)
                _androidNote = () => Loc.T("androidNoApk");
            else
            {
                try
                {
                    var url = AndroidProvisioningQr.ResolveDownloadUrl(android, AppSettings.Get("publicBaseUrl"));
                    _androidNote = () => "";
                    if (url == null && !string.IsNullOrWhiteSpace(android.Path))
                    {
                        var now = DateTime.UtcNow;
                        url = _minio.PresignGet(android.Path, TimeSpan.FromDays(7), now);
                        var until = now.AddDays(7).ToLocalTime();
                        _androidNote = () => Loc.F("androidLinkValidUntil", until.ToString("g", Loc.Culture));
                    }
                    _qrJson = AndroidProvisioningQr.BuildPayloadJson(android, url);
                    QrImage.Source = AndroidProvisioningQr.ToBitmapImage(_qrJson);
                }
                catch (Exception ex)
                {
                    _androidNote = () => Loc.T("androidQrFailed") + ": " + ex.Message;
                }
            }
            AndroidNote.Text = _androidNote();
            SaveQrButton.IsEnabled = _qrJson != null;
            DownloadApkButton.IsEnabled = RefreshLinkButton.IsEnabled = android != null && !string.IsNullOrWhiteSpace(android.Path);
        }

        private void QrImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_qrJson == null) return;
            new Window
            {
                Title = Loc.T("androidZoomQr"),
                Owner = this,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new Image { Source = AndroidProvisioningQr.ToBitmapImage(_qrJson, 16), Stretch = Stretch.None },
            }.ShowDialog();
        }

        private void SaveQrButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Title = Loc.T("saveDialogTitle"),
                Filter = Loc.T("pngFilter"),
                FileName = AndroidProvisioningQr.DefaultFileName(SelectedVersion().Version),
            };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                File.WriteAllBytes(dialog.FileName, AndroidProvisioningQr.ToPngBytes(_qrJson));
                ShowStatus(() => Loc.F("androidSaved", dialog.FileName));
            }
            catch (Exception ex)
            {
                ShowStatus(() => ErrorText(ex));
            }
        }

        private async void DownloadApkButton_Click(object sender, RoutedEventArgs e)
        {
            var android = SelectedVersion().Android;
            var dialog = new SaveFileDialog
            {
                Title = Loc.T("androidSaveApkTitle"),
                Filter = Loc.T("androidApkFilter"),
                FileName = Path.GetFileName(android.Path),
            };
            if (dialog.ShowDialog(this) != true) return;
            DownloadApkButton.IsEnabled = false;
            DownloadBar.Value = 0;
            ShowStatus(() => Loc.T("connecting"));
            try
            {
                await Downloader.DownloadObjectAsync(_http, _minio, android.Path, 0, null, dialog.FileName, Loc.T("apk"),
                    new Progress<DownloadProgress>(ShowProgress), CancellationToken.None);
                ShowStatus(() => Loc.F("androidApkSaved", dialog.FileName));
            }
            catch (Exception ex)
            {
                ShowStatus(() => ErrorText(ex));
            }
            finally
            {
                DownloadApkButton.IsEnabled = RefreshLinkButton.IsEnabled;   // ShowAndroid sets both for the version chosen now
            }
        }

        private void RefreshLinkButton_Click(object sender, RoutedEventArgs e)
        {
            ShowAndroid();
            if (_qrJson != null) ShowStatus(() => Loc.T("androidLinkRefreshed"));
        }

        private void ClearCacheButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var removed = Downloader.ClearCache();
                if (removed.Item1 == 0)
                    ShowStatus(() => Loc.T("cacheEmpty"));
                else
                    ShowStatus(() => Loc.F("cacheCleared", removed.Item1, Size(removed.Item2)));
            }
            catch (IOException)
            {
                ShowStatus(() => Loc.T("cacheClearFailed"));
            }
            catch (UnauthorizedAccessException)
            {
                ShowStatus(() => Loc.T("cacheClearFailed"));
            }
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadAsync(true);
        }

        private async void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadAsync(false);
        }

        private void LanguageButton_Click(object sender, RoutedEventArgs e)
        {
            Loc.SetLanguage(Loc.Language == Loc.En ? Loc.Ru : Loc.En);
        }
    }
}
