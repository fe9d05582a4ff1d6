/*
 * Main window of a WPF tool that signs a user in through a cookie-based session, then downloads
 * driver packages by model name, fetches a collector kit, checks an asset tag against a web
 * report, uploads files for admin users and opens printer and system utilities. Login creates a
 * CookieAuthService, publishes it on App, queries the user level to decide whether the upload
 * controls may be enabled, and starts a four-minute session renewal timer. Driver and kit
 * downloads share one pipeline: probe extensions with HEAD requests, download to a temp file over
 * one or many ranged connections, then move an executable or extract an archive under C:\XR.
 * SetControlsEnabled is the single place that toggles the action controls, and it re-applies the
 * admin rule each time they are turned back on. Most handlers catch their own exceptions and
 * report them in a message box or a progress line instead of letting them escape the async void
 * handler.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace QuadeTec
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Root folder for all download results: executables land directly in it and archives are
        /// extracted into a subfolder named after the model. It is created before each download,
        /// and the folder button only opens it if it already exists.
        /// </summary>
        private const string DestinoPastaRD = @"C:\XR";
        private readonly IHttpClientFactory _httpClientFactory;
        private string? _cachedUsername;
        /// <summary>
        /// Path chosen in the file dialog; the upload handler checks that it still exists and
        /// clears it in its finally block whether the upload succeeded or failed, so each upload
        /// needs a new selection.
        /// </summary>
        private string? _filePathToUpload;

        /// <summary>
        /// Static, so it counts running multi-connection downloads across the whole process;
        /// DownloadMultiThreadAsync raises and lowers it with Interlocked, and its monitor only
        /// adds connections while this count is exactly one.
        /// </summary>
        private static int _activeMultiDownloads = 0;

        /// <summary>
        /// Replaced with a new instance on every login attempt; the renewal timer and the upload
        /// handler use whichever instance was created last.
        /// </summary>
        private CookieAuthService? _cookieAuthService;
        private readonly CookieContainer _cookieContainer;
        private System.Windows.Threading.DispatcherTimer? _tokenRenewalTimer;
        /// <summary>
        /// Decides whether the two upload buttons can be enabled; SetControlsEnabled reads it every
        /// time the controls are re-enabled.
        /// </summary>
        private bool _isAdmin = false;
        /// <summary>
        /// Counts failed attempts since the last successful login and is reset to zero on success;
        /// it drives the message and the attempt counter shown in the error overlay.
        /// </summary>
        private int _loginFailureCount = 0;
        private const int MAX_LOGIN_ATTEMPTS = 3;

        /// <summary>
        /// Timer that pings the health endpoint while a file is selected for upload; null when
        /// stopped.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _workerKeepAliveTimer;

        /// <summary>
        /// The CookieContainer is stored here and handed to each CookieAuthService created at
        /// login.
        /// </summary>
        public MainWindow(IHttpClientFactory httpClientFactory, CookieContainer cookieContainer)
        {
            InitializeComponent();
            _httpClientFactory = httpClientFactory;
            _cookieContainer = cookieContainer;
            UsuarioTextBox.Focus();
        }

        /// <summary>
        /// Login handler. The button is disabled while the request runs and re-enabled in both
        /// catch blocks; on success it stays disabled because the login grid is hidden.
        /// </summary>
        private async void EntrarButton_Click(object sender, RoutedEventArgs e)
        {
            string? username = UsuarioTextBox.Text;
            string? password = SenhaPasswordBox.Password;

            // Whitespace-only input is rejected before any network call and does not count as a
            // failed attempt.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                MessageBox.Show("Por favor, preencha o usuário e a senha.", "Entrada Inválida", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            EntrarButton.IsEnabled = false;
            EntrarButton.Content = "Verificando em servidor.example";

            try
            {
                // A fresh service per attempt, built from the typed credentials; if
                // AuthenticateAsync throws, control goes to one of the catch blocks below.
                _cookieAuthService = new CookieAuthService(_httpClientFactory, _cookieContainer, username, password, "https://servidor.example");
                await _cookieAuthService.AuthenticateAsync();

                _cachedUsername = username;
                _loginFailureCount = 0;
                // Published on App only after authentication succeeded.
                App.CurrentAuthService = _cookieAuthService;
                // Starts as non-admin; only a successful level check below can raise it.
                _isAdmin = false;

                // The level check has its own catch, so any failure here leaves the user logged in
                // as a non-admin instead of failing the login.
                try
                {
                    var client = _httpClientFactory.CreateClient("DownloaderClient");
                    var response = await client.GetAsync("https://servidor.example/auth/check");
                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        var json = JsonDocument.Parse(content);
                        // A response without userLevel counts as "cliente"; only "tecnico" or
                        // "admin" grant admin rights. Example: {"userLevel":"admin"} gives true,
                        // {} gives false.
                        string? userLevel = json.RootElement.TryGetProperty("userLevel", out var lvl) ? lvl.GetString() : "cliente";
                        _isAdmin = userLevel == "tecnico" || userLevel == "admin";
                    }
                }
                catch { _isAdmin = false; }

                // Disables the upload controls right away; SetControlsEnabled keeps them disabled
                // later for non-admins.
                if (!_isAdmin)
                {
                    SelecionarArquivoButton.IsEnabled = false;
                    EnviarCdnPrivadoButton.IsEnabled = false;
                }

                SenhaPasswordBox.Clear();
                this.Title = $"Instalador XR v6.2 - Login: {username} Autenticado - servidor.example";

                // The grid swap and fade-in run in the Completed handler, so the main content
                // appears only after the login grid has faded out.
                var fadeOutStory = (Storyboard)this.FindResource("FadeOut");
                fadeOutStory.Completed += (s, a) =>
                {
                    LoginGrid.Visibility = Visibility.Collapsed;
                    MainContentGrid.Visibility = Visibility.Visible;
                    MainContentGrid.BeginStoryboard((Storyboard)this.FindResource("FadeIn"));
                    this.ModelosTextBox.Focus();
                };
                LoginGrid.BeginStoryboard(fadeOutStory);

                // Session renewal starts only after a successful login.
                StartTokenRenewalTimer();
            }
            catch (HttpRequestException reqEx) when (reqEx.InnerException is WebException webEx && webEx.Status == WebExceptionStatus.SecureChannelFailure)
            {
                // Reached only when the inner WebException reports a secure channel failure; it
                // shows a TLS hint and, unlike the general catch, does not count as a failed
                // attempt.
                MessageBox.Show("Erro de conexao segura (TLS).\n\nSe voce esta no Windows 7, instale a atualizacao KB3140245 do Windows Update e reinicie o computador.",
                                "Erro de Conexao", MessageBoxButton.OK, MessageBoxImage.Error);
                EntrarButton.IsEnabled = true;
                EntrarButton.Content = "Autenticar no Servidor";
            }
            catch (Exception ex)
            {
                // Every other failure counts, including network errors, not only wrong
                // credentials.
                _loginFailureCount++;

                string displayMessage = "Credenciais inválidas ou erro de conexão";
                // A TLS or SSL mention in the message takes precedence over the attempt limit.
                // Example: a third failure whose message contains "SSL" shows the TLS text, not
                // the limit text.
                if (ex.Message.Contains("TLS") || ex.Message.Contains("SSL"))
                {
                    displayMessage = "Erro de conexão segura (TLS/SSL)\n\nWindows 7 requer atualização KB3140245";
                }
                else if (_loginFailureCount >= MAX_LOGIN_ATTEMPTS)
                {
                    displayMessage = "LIMITE EXCEDIDO\n\nSua IP foi bloqueada por 1 hora";
                }

                ShowLoginErrorModal(displayMessage, _loginFailureCount);

                EntrarButton.IsEnabled = true;
                EntrarButton.Content = "Autenticar no Servidor";
            }
        }

        /// <summary>
        /// Renews the session every four minutes on the UI thread, colouring the connection
        /// indicator green on success or orange-red on failure. A failed renewal does not stop the
        /// timer, so the next tick tries again.
        /// </summary>
        private void StartTokenRenewalTimer()
        {
            _tokenRenewalTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(4)
            };
            _tokenRenewalTimer.Tick += async (s, e) =>
            {
                if (_cookieAuthService != null)
                {
                    try
                    {
                        await _cookieAuthService.RenewSessionAsync();
                        ConnectionIndicator.Fill = Brushes.LimeGreen;
                        ConnectionStatusText.Text = "Conectado";
                    }
                    catch
                    {
                        ConnectionIndicator.Fill = Brushes.OrangeRed;
                        ConnectionStatusText.Text = "Reconectando...";
                    }
                }
            };
            _tokenRenewalTimer.Start();
        }

        /// <summary>
        /// Downloads up to two driver models typed in the models box, in parallel, from the folder
        /// chosen in the source combo box.
        /// </summary>
        private async void BaixarDriveButton_Click(object sender, RoutedEventArgs e)
        {
            // Each of the three entries maps to a base folder URL; no selection (-1) or any other
            // index yields null and stops below.
            string? baseUrl = SourceComboBox.SelectedIndex switch
            {
                0 => "https://arquivos.example/XR/tecnico/0_Drivers/",
                1 => "https://arquivos.example/XR/tecnico/Pendrive-Privado/",
                2 => "https://arquivos.example/XR/Pendrive-Publico/",
                _ => null
            };

            if (baseUrl == null)
            {
                MessageBox.Show("Por favor, selecione um diretorio valido.", "Erro", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Models are separated by spaces; repeated spaces are ignored and anything past the
            // second model is dropped. Example: "A1  B2 C3" gives ["A1", "B2"].
            List<string> modelList = ModelosTextBox.Text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Take(2).ToList();
            if (!modelList.Any())
            {
                MessageBox.Show("Por favor, digite pelo menos um modelo de driver.", "Erro", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SetControlsEnabled(false);
            // Each DownloadAndProcessModelAsync call adds its own progress panel, so old panels
            // are cleared first.
            ProgressPanel.Children.Clear();
            // Failures are reported per model in its own panel inside
            // DownloadAndProcessModelAsync, so one failing model does not stop the other.
            await Task.WhenAll(modelList.Select(modelo => DownloadAndProcessModelAsync(modelo, baseUrl)));
            SetControlsEnabled(true);
            // Focus is queued at Input priority so it runs after the re-enable above has been
            // processed.
            Dispatcher.BeginInvoke(new Action(() => ModelosTextBox.Focus()), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Starts the keep-alive before the dialog opens, so the server is pinged while the user
        /// browses; cancelling the dialog stops it again, and a chosen file keeps it running until
        /// the upload starts.
        /// </summary>
        private void SelecionarArquivoButton_Click(object sender, RoutedEventArgs e)
        {
            StartWorkerKeepAlive();

            var openFileDialog = new OpenFileDialog { Title = "Selecione o arquivo para enviar para Pendrive Privado", Filter = "Arquivos Suportados (*.zip, *.7z, *.rar, *.exe)|*.zip;*.7z;*.rar;*.exe" };
            if (openFileDialog.ShowDialog() == true)
            {
                _filePathToUpload = openFileDialog.FileName;
                ProgressPanel.Children.Clear();
                ProgressPanel.Children.Add(new TextBlock { Foreground = Brushes.LightGreen, Text = $"✓ Arquivo selecionado: '{Path.GetFileName(_filePathToUpload)}'\n\nClique em 'Enviar para o Pendrive Privado' para iniciar o upload." });
            }
            else
            {
                StopWorkerKeepAlive();
            }
        }

        /// <summary>
        /// Stops any previous timer first, so at most one keep-alive timer exists. It then pings
        /// the health endpoint every seven seconds plus once right away on a pool thread, ignoring
        /// every error and response.
        /// </summary>
        private void StartWorkerKeepAlive()
        {
            StopWorkerKeepAlive();

            _workerKeepAliveTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(7)
            };
            _workerKeepAliveTimer.Tick += async (s, e) =>
            {
                try
                {
                    var client = _httpClientFactory.CreateClient("DownloaderClient");
                    await client.GetAsync("https://servidor.example/health");
                }
                catch
                {
                }
            };
            _workerKeepAliveTimer.Start();

            _ = Task.Run(async () =>
            {
                try
                {
                    var client = _httpClientFactory.CreateClient("DownloaderClient");
                    await client.GetAsync("https://servidor.example/health");
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Does nothing when no timer is running.
        /// </summary>
        private void StopWorkerKeepAlive()
        {
            if (_workerKeepAliveTimer != null)
            {
                _workerKeepAliveTimer.Stop();
                _workerKeepAliveTimer = null;
            }
        }

        /// <summary>
        /// Uploads the selected file. Files under 99,614,720 bytes are sent with one PUT to a fixed
        /// endpoint; larger ones first request a signed URL and are PUT there. Both paths report
        /// progress through the same stream content.
        /// </summary>
        private async void EnviarCdnPrivadoButton_Click(object sender, RoutedEventArgs e)
        {
            // The keep-alive only covers the time between selection and this click.
            StopWorkerKeepAlive();

            // The file may have been moved or deleted since it was selected.
            if (string.IsNullOrEmpty(_filePathToUpload) || !File.Exists(_filePathToUpload))
            {
                ProgressPanel.Children.Clear();
                ProgressPanel.Children.Add(new TextBlock { Foreground = Brushes.Red, Text = "Por favor, use o botão 'Selecionar' para escolher um arquivo válido primeiro." });
                return;
            }

            SetControlsEnabled(false);
            ProgressPanel.Children.Clear();
            // These three controls are reused by the progress callback and the catch block to show
            // status, percentage and size in MB.
            var uploadStatusText = new TextBlock { Foreground = Brushes.White, Margin = new Thickness(0, 5, 0, 0) };
            var uploadProgressBar = new ProgressBar { Height = 7, Foreground = Brushes.DodgerBlue, Margin = new Thickness(0, 5, 0, 0) };
            var progressDetailsText = new TextBlock { Foreground = Brushes.LightGray, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Right };
            var panel = new StackPanel();
            panel.Children.Add(uploadStatusText);
            panel.Children.Add(uploadProgressBar);
            panel.Children.Add(progressDetailsText);
            this.ProgressPanel.Children.Add(panel);

            try
            {
                uploadStatusText.Text = "Validando sessao...";
                uploadProgressBar.IsIndeterminate = true;

                if (_cookieAuthService != null)
                {
                    // Checked before the upload starts; if it throws, the catch block shows the
                    // message.
                    await _cookieAuthService.EnsureAuthenticatedAsync();
                }

                var client = _httpClientFactory.CreateClient("DownloaderClient");
                string fileName = Path.GetFileName(_filePathToUpload);
                // The size decides which upload path is used below.
                long fileSize = new FileInfo(_filePathToUpload).Length;

                uploadStatusText.Text = "Enviando: " + fileName;
                uploadProgressBar.IsIndeterminate = false;

                // Opened for asynchronous reads with a 2 MiB buffer; other processes may still
                // read the file during the upload.
                using var fileStream = new FileStream(_filePathToUpload, FileMode.Open, FileAccess.Read, FileShare.Read, 2 * 1024 * 1024, true);
                // Called with bytes sent and total; it posts the update to the UI thread with
                // BeginInvoke, so the sender does not wait for the UI. Example: 52,428,800 of
                // 209,715,200 bytes shows "50.0 MB / 200.0 MB (25%)".
                var progress = new Action<long, long>((sent, total) =>
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        double percentage = (double)sent / total * 100;
                        uploadProgressBar.Value = percentage;
                        progressDetailsText.Text = string.Format("{0:F1} MB / {1:F1} MB ({2:F0}%)", sent / 1048576.0, total / 1048576.0, percentage);
                    }));
                });

                var fileContent = new ProgressableStreamContent(fileStream, progress);
                fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(MimeTypes.GetMimeType(fileName));

                // 99,614,720 bytes is 95 × 1,048,576, so 95 MiB and above take the signed URL
                // path.
                if (fileSize >= 99614720L)
                {
                    uploadStatusText.Text = "Preparando upload grande: " + fileName;

                    // The size is sent as a string.
                    var metadataRequest = new
                    {
                        fileName = fileName,
                        contentType = MimeTypes.GetMimeType(fileName),
                        size = fileSize.ToString()
                    };

                    var metadataResponse = await client.PostAsJsonAsync("https://servidor.example/upload/gerarurl-pendcdnpriv", metadataRequest);
                    metadataResponse.EnsureSuccessStatusCode();

                    var uploadUrlData = await metadataResponse.Content.ReadFromJsonAsync<JsonElement>();

                    // A successful response without signedUrl is turned into an exception so the
                    // catch block reports it.
                    if (!uploadUrlData.TryGetProperty("signedUrl", out var signedUrlElement))
                    {
                        throw new Exception("Servidor nao retornou URL de upload. Tente novamente.");
                    }

                    string? signedUrl = signedUrlElement.GetString();
                    uploadStatusText.Text = "Enviando: " + fileName;

                    var gcsRequest = new HttpRequestMessage(HttpMethod.Put, signedUrl);
                    gcsRequest.Content = fileContent;

                    var gcsResponse = await client.SendAsync(gcsRequest);
                    gcsResponse.EnsureSuccessStatusCode();
                }
                else
                {
                    var request = new HttpRequestMessage(HttpMethod.Put, "https://servidor.example/upload/put-pendcdnpriv");
                    // The file name travels in a header because the body carries only the raw file
                    // bytes.
                    request.Headers.Add("X-File-Name", fileName);
                    request.Content = fileContent;

                    var response = await client.SendAsync(request);
                    response.EnsureSuccessStatusCode();
                }

                // Forced to 100 because the last progress callback may not have run yet.
                uploadProgressBar.Value = 100;
                uploadStatusText.Text = $"'{fileName}' enviado com sucesso!";
                uploadStatusText.Foreground = Brushes.LightGreen;
            }
            catch (Exception ex)
            {
                uploadStatusText.Text = "Falha no envio do arquivo: " + ex.Message;
                uploadStatusText.Foreground = Brushes.Red;
                uploadProgressBar.Foreground = Brushes.Red;
            }
            finally
            {
                SetControlsEnabled(true);
                // Cleared even after a failure, so a retry needs a new selection.
                _filePathToUpload = null;
            }
        }

        /// <summary>
        /// Finds the model's file by trying each extension, downloads it to a temp file, then moves
        /// an .exe into C:\XR or extracts an archive into C:\XR\model. Without a status control it
        /// builds and adds its own panel; the kit download passes its own controls but no speed
        /// text, which is why speedTextBlock is checked for null below. Errors go to the status
        /// line rather than being rethrown, and the temp file is removed in finally.
        /// </summary>
        private async Task DownloadAndProcessModelAsync(string modelo, string baseUrl, TextBlock? statusTextBlock = null, ProgressBar? progressBarControl = null, TextBlock? speedTextBlock = null)
        {
            if (statusTextBlock == null)
            {
                // Runs only when the caller passed no controls.
                statusTextBlock = new TextBlock { Foreground = Brushes.White, Margin = new Thickness(0, 5, 0, 5) };
                progressBarControl = new ProgressBar { Height = 7, Foreground = Brushes.DodgerBlue };
                speedTextBlock = new TextBlock { Foreground = Brushes.LightGray, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Right };
                var panel = new StackPanel { Children = { statusTextBlock, progressBarControl, speedTextBlock } };
                // The panel is added on the UI thread through the dispatcher.
                await Dispatcher.InvokeAsync(() => ProgressPanel.Children.Add(panel));
            }

            string? downloadUrl = null;
            // Order matters: the first extension whose HEAD request succeeds wins, so a .zip is
            // used even if an .exe also exists.
            string[] possibleExtensions = { ".zip", ".7z", ".rar", ".exe" };
            string fileExtension = null!;
            string tempFilePath = null!;
            // Probes and downloads use the "CleanDownloaderClient" client, while login, upload and
            // report code use "DownloaderClient".
            var httpClient = _httpClientFactory.CreateClient("CleanDownloaderClient");
            // Holds the last HEAD response; its headers decide below between single and
            // multi-connection download, and it is disposed in finally.
            HttpResponseMessage response = null!;

            try
            {
                foreach (string ext in possibleExtensions)
                {
                    string testUrl = baseUrl + modelo + ext;
                    var request = new HttpRequestMessage(HttpMethod.Head, testUrl);

                    try
                    {
                        // Each earlier failed HEAD response is disposed before the next probe
                        // replaces it.
                        if (response != null) response.Dispose();
                        response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                        if (response.IsSuccessStatusCode)
                        {
                            downloadUrl = testUrl;
                            fileExtension = ext;
                            break;
                        }
                    }
                    finally
                    {
                        request.Dispose();
                    }
                }

                // If all four probes fail, this message reaches the status line through the catch
                // block.
                if (downloadUrl == null) throw new FileNotFoundException("Arquivo não encontrado no servidor com as extensões .zip, .7z, .rar ou .exe.");

                // A GUID in the name keeps two downloads of the same model from sharing a temp
                // file.
                tempFilePath = Path.Combine(Path.GetTempPath(), $"{modelo}_{Guid.NewGuid()}{fileExtension}");
                // Created before the download so the move or extraction target root exists.
                Directory.CreateDirectory(DestinoPastaRD);

                // Files from this host are always downloaded over a single connection, whatever
                // the HEAD headers say.
                if (downloadUrl.Contains("arquivos.example"))
                {
                    await DownloadSingleThreadAsync(httpClient, downloadUrl, tempFilePath, modelo, statusTextBlock, progressBarControl, speedTextBlock);
                }
                else
                {
                    // Multi-connection download needs both Accept-Ranges: bytes and a known
                    // Content-Length in the HEAD response; otherwise it falls back to a single
                    // stream.
                    bool supportsRange = response.Headers.AcceptRanges?.Contains("bytes") == true;
                    var contentLength = response.Content.Headers.ContentLength;

                    if (supportsRange && contentLength.HasValue)
                    {
                        long totalSize = contentLength.Value;
                        await DownloadMultiThreadAsync(httpClient, downloadUrl, tempFilePath, totalSize, modelo, statusTextBlock, progressBarControl, speedTextBlock);
                    }
                    else
                    {
                        await DownloadSingleThreadAsync(httpClient, downloadUrl, tempFilePath, modelo, statusTextBlock, progressBarControl, speedTextBlock);
                    }
                }

                // Executables are saved as they are; every other extension is opened as an
                // archive.
                if (fileExtension.Equals(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        progressBarControl.Value = 100;
                        statusTextBlock.Text = $"Salvando {modelo}.exe...";
                        if (speedTextBlock != null) speedTextBlock.Text = "";
                    });
                    string destFilePath = Path.Combine(DestinoPastaRD, $"{modelo}{fileExtension}");
                    // An existing copy is deleted first because File.Move does not overwrite.
                    if (File.Exists(destFilePath)) File.Delete(destFilePath);
                    await Task.Run(() => File.Move(tempFilePath, destFilePath));
                }
                else
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        progressBarControl.Value = 100;
                        statusTextBlock.Text = $"Descompactando {modelo}...";
                        if (speedTextBlock != null) speedTextBlock.Text = "";
                    });
                    // Each model gets its own folder; files already there with the same names are
                    // overwritten.
                    string destDir = Path.Combine(DestinoPastaRD, modelo);
                    Directory.CreateDirectory(destDir);

                    await Task.Run(() =>
                    {
                        // Full paths are compared so relative segments in entry keys are resolved
                        // before the check.
                        string safeDestDir = Path.GetFullPath(destDir);
                        using (var archive = ArchiveFactory.Open(tempFilePath))
                        {
                            foreach (var entry in archive.Entries.Where(e => !e.IsDirectory))
                            {
                                string fullPath = Path.GetFullPath(Path.Combine(safeDestDir, entry.Key));
                                // Entries whose resolved path does not start with the destination
                                // folder are skipped. Example: for model A1 an entry "..\x.dll"
                                // resolves to C:\XR\x.dll, outside C:\XR\A1, and is not written.
                                if (fullPath.StartsWith(safeDestDir, StringComparison.OrdinalIgnoreCase))
                                {
                                    // ExtractFullPath keeps the folder structure stored inside the
                                    // archive.
                                    entry.WriteToDirectory(safeDestDir, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
                                }
                            }
                        }
                    });
                }

                await Dispatcher.InvokeAsync(() =>
                {
                    statusTextBlock.Text = $"{modelo} - Concluído com sucesso!";
                    progressBarControl.Foreground = Brushes.DodgerBlue;
                });
            }
            catch (Exception ex)
            {
                // Errors from probing, download, move or extraction all end here and show in red
                // on the model's own line.
                await UpdateUIForError(statusTextBlock, progressBarControl, modelo, $"ERRO: {ex.Message}");
            }
            finally
            {
                if (response != null) response.Dispose();
                // After a successful .exe move the temp file no longer exists, so this removes
                // leftovers from archives or failures; a failed delete is ignored.
                if (!string.IsNullOrEmpty(tempFilePath) && File.Exists(tempFilePath))
                {
                    try { File.Delete(tempFilePath); } catch { }
                }
            }
        }

        /// <summary>
        /// Maps file size in MiB to a connection count: under 30 gives 2, under 80 gives 4, under
        /// 200 gives 8, under 500 gives 16, under 1024 gives 32, otherwise 64. Example: 150 MiB
        /// gives 8, 700 MiB gives 32.
        /// </summary>
        private int CalculateConnectionCount(long totalSize)
        {
            double sizeInMB = totalSize / (1024.0 * 1024.0);

            if (sizeInMB < 30.0) return 2;
            if (sizeInMB < 80.0) return 4;
            if (sizeInMB < 200.0) return 8;
            if (sizeInMB < 500.0) return 16;
            if (sizeInMB < 1024.0) return 32;
            return 64;
        }

        /// <summary>
        /// One ranged chunk read by a worker and waiting to be written: its file offset, the bytes,
        /// and how many of them are valid.
        /// </summary>
        private class DownloadBlock
        {
            public long Offset { get; set; }
            public byte[]? Buffer { get; set; }
            public int Length { get; set; }
        }

        /// <summary>
        /// Downloads one file with several ranged GET requests. Workers claim 512 KiB ranges from a
        /// shared offset and queue the bytes; one consumer writes them at their offsets into a file
        /// pre-sized to totalSize; a monitor may add workers and an updater refreshes the UI.
        /// Shutdown order: workers finish, the queue is completed, the consumer drains it, and only
        /// then is the token cancelled to stop the monitor and updater.
        /// </summary>
        private async Task DownloadMultiThreadAsync(HttpClient httpClient, string url, string tempFilePath, long totalSize, string modelo, TextBlock statusText, ProgressBar progressBar, TextBlock speedText)
        {
            // Incremented before any work and decremented in finally, so the shared count stays
            // right even when this method fails.
            Interlocked.Increment(ref _activeMultiDownloads);

            try
            {
                // Pre-sizes the file so blocks can be written at any offset in any order.
                using (var fileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.Read, 4096, true))
                {
                    fileStream.SetLength(totalSize);
                }

                // Bounded at 512 blocks, up to 256 MiB of buffers; workers wait in Add when the
                // writer falls behind.
                var blocksQueue = new BlockingCollection<DownloadBlock>(512);
                var cts = new CancellationTokenSource();
                var token = cts.Token;

                long nextOffset = 0;
                // Bytes written to disk, updated only by the consumer and read by the updater
                // through Interlocked.
                long totalReceivedBytes = 0;
                var stopwatch = Stopwatch.StartNew();

                const int BLOCK_SIZE = 512 * 1024;

                // The single writer; its own FileStream opens the pre-sized file without
                // truncating it. A failed write of one block is ignored and its bytes are not
                // counted.
                var consumerTask = Task.Run(() =>
                {
                    using (var fileStream = new FileStream(tempFilePath, FileMode.Open, FileAccess.Write, FileShare.Read, 4096, false))
                    {
                        // Enumeration ends once CompleteAdding has been called and the queue is
                        // empty, or throws if the token is cancelled first.
                        foreach (var block in blocksQueue.GetConsumingEnumerable(token))
                        {
                            try
                            {
                                fileStream.Seek(block.Offset, SeekOrigin.Begin);
                                fileStream.Write(block.Buffer!, 0, block.Length);
                                Interlocked.Add(ref totalReceivedBytes, block.Length);
                            }
                            catch { }
                        }
                    }
                }, token);

                // Claims ranges until the file end or cancellation; any exception ends this worker
                // only.
                async Task WorkerAsync()
                {
                    try
                    {
                        while (!token.IsCancellationRequested)
                        {
                            // Interlocked.Add returns the new value, so subtracting BLOCK_SIZE
                            // gives this worker its own start. Example: the first three calls get
                            // 0, 524,288 and 1,048,576.
                            long start = Interlocked.Add(ref nextOffset, BLOCK_SIZE) - BLOCK_SIZE;
                            if (start >= totalSize) break;

                            // The last block is clipped to the file end. Example: totalSize
                            // 1,200,000 gives ranges 0–524,287, 524,288–1,048,575 and
                            // 1,048,576–1,199,999 (151,424 bytes); the next start, 1,572,864, is
                            // past the end, so the worker stops.
                            long end = Math.Min(start + BLOCK_SIZE - 1, totalSize - 1);

                            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                            {
                                request.Headers.Range = new RangeHeaderValue(start, end);

                                using (var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token))
                                {
                                    response.EnsureSuccessStatusCode();
                                    using (var contentStream = await response.Content.ReadAsStreamAsync())
                                    {
                                        // The int cast fits because a range never exceeds
                                        // BLOCK_SIZE.
                                        int expected = (int)(end - start + 1);
                                        byte[] buffer = new byte[expected];
                                        int readTotal = 0;
                                        // One read can return less than asked, so reading repeats
                                        // until the range is full or the stream ends; Length
                                        // records what was actually read.
                                        while (readTotal < expected)
                                        {
                                            int r = await contentStream.ReadAsync(buffer, readTotal, expected - readTotal, token);
                                            if (r == 0) break;
                                            readTotal += r;
                                        }

                                        var block = new DownloadBlock { Offset = start, Buffer = buffer, Length = readTotal };
                                        blocksQueue.Add(block, token);
                                    }
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException) { }
                    catch { }
                }

                // Starts with at most 16 workers, even for files that map to 32 or 64.
                int initialConnections = Math.Min(CalculateConnectionCount(totalSize), 16);
                var workerTasks = new List<Task>();

                for (int i = 0; i < initialConnections; i++)
                {
                    workerTasks.Add(Task.Run(WorkerAsync, token));
                }

                // Every 500 ms, if this is the only multi-connection download, it adds workers in
                // steps of up to four until the target is reached. Example: 700 MiB starts with 16
                // and the target is 32, so 16, 20, 24, 28, 32 over four ticks.
                var monitorTask = Task.Run(async () =>
                {
                    try
                    {
                        int currentConnectionCount = initialConnections;

                        while (!token.IsCancellationRequested)
                        {
                            // CompareExchange with equal values acts as an atomic read of the
                            // shared counter.
                            if (Interlocked.CompareExchange(ref _activeMultiDownloads, 0, 0) == 1)
                            {
                                // The target is never below the starting count and never above 64.
                                int targetConnections = Math.Min(64, Math.Max(initialConnections, CalculateConnectionCount(totalSize)));

                                if (currentConnectionCount < targetConnections)
                                {
                                    int connectionsToAdd = Math.Min(targetConnections - currentConnectionCount, 4);
                                    for (int i = 0; i < connectionsToAdd; i++)
                                    {
                                        workerTasks.Add(Task.Run(WorkerAsync, token));
                                    }
                                    currentConnectionCount += connectionsToAdd;
                                }
                            }

                            await Task.Delay(500, token);
                        }
                    }
                    catch (OperationCanceledException) { }
                }, token);

                // Refreshes status text, percentage and speed on the UI thread about every 400 ms
                // until the token is cancelled.
                var updaterTask = Task.Run(async () =>
                {
                    try
                    {
                        while (!token.IsCancellationRequested)
                        {
                            await Dispatcher.InvokeAsync(() =>
                            {
                                long currentReceived = Interlocked.Read(ref totalReceivedBytes);
                                double percentage = ((double)currentReceived / totalSize) * 100.0;

                                double totalSeconds = stopwatch.Elapsed.TotalSeconds;
                                // Speed is the average in bits per second since the start, shown
                                // in Mbps above 1,000,000 and in Kbps otherwise. Example:
                                // 5,242,880 bytes in 2 s is 20,971,520 bps, shown as "21.0 Mbps".
                                double speedInBps = totalSeconds > 0 ? (currentReceived * 8.0) / totalSeconds : 0.0;
                                string speed = speedInBps > 1000000
                                    ? $"{speedInBps / 1000000.0:F1} Mbps"
                                    : $"{speedInBps / 1000.0:F0} Kbps";

                                double currentMb = currentReceived / (1024.0 * 1024.0);
                                double totalMb = totalSize / (1024.0 * 1024.0);

                                statusText.Text = $"Baixando {modelo}... {currentMb:F1} MB / {totalMb:F1} MB";
                                progressBar.Value = percentage;
                                if (speedText != null) speedText.Text = speed;
                            });

                            await Task.Delay(400, token);
                        }
                    }
                    catch (OperationCanceledException) { }
                }, token);

                // Worker errors are swallowed here; the queue is completed only after the workers
                // have finished adding blocks.
                try { await Task.WhenAll(workerTasks.ToArray()); } catch { }
                // Lets the consumer's loop end after it has written every queued block.
                blocksQueue.CompleteAdding();

                try { await consumerTask; } catch { }
                try
                {
                    // Cancelled only after the consumer finished, because cancelling earlier would
                    // make GetConsumingEnumerable throw and leave queued blocks unwritten.
                    cts.Cancel();
                }
                catch { }

                try { await monitorTask; } catch { }
                try { await updaterTask; } catch { }

                // DownloadAndProcessModelAsync later overwrites this status while it moves or
                // extracts the file.
                await Dispatcher.InvokeAsync(() =>
                {
                    statusText.Text = $"{modelo} - Concluído com sucesso!";
                    progressBar.Value = 100;
                    if (speedText != null) speedText.Text = "";
                });
            }
            catch (Exception ex)
            {
                // UI errors are caught as well, so the error path does not throw to the caller.
                try
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        statusText.Text = $"{modelo} - ERRO: {ex.Message}";
                        progressBar.Foreground = Brushes.Red;
                        statusText.Foreground = Brushes.Red;
                    });
                }
                catch { }
            }
            finally
            {
                Interlocked.Decrement(ref _activeMultiDownloads);
            }
        }

        /// <summary>
        /// Streams the response into the temp file with a 1 MiB buffer, updating progress at most
        /// once every 400 ms. Without a Content-Length, or with a length of zero, it downloads
        /// without progress updates. A failing status code throws from EnsureSuccessStatusCode for
        /// the caller to report.
        /// </summary>
        private async Task DownloadSingleThreadAsync(HttpClient httpClient, string url, string tempFilePath, string modelo, TextBlock statusText, ProgressBar progressBar, TextBlock speedText)
        {
            var stopwatch = Stopwatch.StartNew();
            using (var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                long? totalSize = response.Content.Headers.ContentLength;
                using (var contentStream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                {
                    var buffer = new byte[1048576];
                    long downloadedSize = 0;
                    // Separate from stopwatch: this one only limits how often the UI is updated,
                    // while stopwatch measures the average speed.
                    var reportStopwatch = Stopwatch.StartNew();
                    int bytesRead;
                    while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead);
                        downloadedSize += bytesRead;

                        if (totalSize.HasValue && totalSize > 0 && reportStopwatch.ElapsedMilliseconds > 400)
                        {
                            // Awaited, so reading pauses until the UI has been updated.
                            await Dispatcher.InvokeAsync(() =>
                            {
                                double percentage = ((double)downloadedSize / totalSize.Value) * 100.0;
                                double totalSeconds = stopwatch.Elapsed.TotalSeconds;
                                double speedInBps = totalSeconds > 0 ? (downloadedSize * 8.0) / totalSeconds : 0.0;
                                string speed = speedInBps > 1000000 ? $"{speedInBps / 1000000.0:F1} Mbps" : $"{speedInBps / 1000.0:F0} Kbps";

                                double currentMb = downloadedSize / (1024.0 * 1024.0);
                                double totalMb = totalSize.Value / (1024.0 * 1024.0);

                                statusText.Text = $"Baixando {modelo}... {currentMb:F1} MB / {totalMb:F1} MB";
                                progressBar.Value = percentage;
                                if (speedText != null) speedText.Text = speed;
                            });
                            reportStopwatch.Restart();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shows the message in red on the given status line and bar; DownloadAndProcessModelAsync
        /// uses it for any failure.
        /// </summary>
        private async Task UpdateUIForError(TextBlock status, ProgressBar progress, string modelo, string message)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                status.Text = $"{modelo} - {message}";
                progress.Foreground = Brushes.Red;
                status.Foreground = Brushes.Red;
            });
        }

        /// <summary>
        /// Downloads the collector kit into the dedicated kit controls instead of a new panel; no
        /// speed control is passed, so no speed is shown.
        /// </summary>
        private async void BaixarKTIButton_Click(object sender, RoutedEventArgs e)
        {
            SetControlsEnabled(false);
            ProgressPanel.Children.Clear();
            KTIStatusTextBlock.Text = "";
            KTIProgressBar.Value = 0;
            try
            {
                // Errors inside are normally shown in the kit status line, so this catch only sees
                // failures that escape that method's own catch.
                await DownloadAndProcessModelAsync("Kit-Coletor", "https://arquivos.example/XR/tecnico/0_kti/", KTIStatusTextBlock, KTIProgressBar);
            }
            catch
            {
                MessageBox.Show("Ocorreu um erro ao baixar o Coletor. Verifique sua conexão.", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetControlsEnabled(true);
            }
        }

        private async void VerificarKTIButton_Click(object sender, RoutedEventArgs e)
        {
            string term = PatrimonioTextBox.Text;
            // Text equal to the box's Tag is treated the same as empty input.
            if (string.IsNullOrWhiteSpace(term) || term == (string)PatrimonioTextBox.Tag)
            {
                MessageBox.Show("Por favor, digite o patrimônio a ser verificado.", "Entrada Inválida", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var httpClient = _httpClientFactory.CreateClient("DownloaderClient");
            SetControlsEnabled(false);
            VerificarKTIStatusTextBlock.Text = "Verificando...";
            try
            {
                VerificarKTIStatusTextBlock.Text = await SearchKTIAsync(httpClient, term);
            }
            catch
            {
                // Every failure, including network errors and a failed status code, shows the same
                // not-authorized text.
                VerificarKTIStatusTextBlock.Text = "Login não autorizado para essa consulta.";
            }
            finally
            {
                SetControlsEnabled(true);
                // Focus is queued at Input priority after the controls are re-enabled.
                await Dispatcher.InvokeAsync(() => PatrimonioTextBox.Focus(), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Fetches the report page and searches its items for the term, ignoring case. The first
        /// matching item decides the answer: its last reading if present, otherwise "Sem
        /// informação"; no match means the collector is not in the report.
        /// </summary>
        private async Task<string> SearchKTIAsync(HttpClient httpClient, string searchTerm)
        {
            string url = "https://arquivos.example/XR/Relatorio-kti-Dinamico/index.html";
            using (var response = await httpClient.GetAsync(url))
            {
                response.EnsureSuccessStatusCode();
                string content = await response.Content.ReadAsStringAsync();
                // Splits the report page at each data-item div. The first piece is the text before
                // the first item, so it is skipped.
                var dataItems = content.Split(new[] { "<div class=\"data-item\">" }, StringSplitOptions.None).Skip(1);
                // Only the first matching item is examined, because both branches inside return.
                // Example: the term "abc" matches an item containing "ABC123".
                foreach (var itemHtml in dataItems.Where(r => r.ToLowerInvariant().Contains(searchTerm.ToLowerInvariant())))
                {
                    // Captures the text of the first span after "Última leitura:" in the item; the
                    // lazy .*? stops at the nearest span.
                    var match = Regex.Match(itemHtml, @"Última leitura:.*?<span[^>]*>([^<]+)</span>", RegexOptions.IgnoreCase);
                    if (match.Success)
                    {
                        string lastReading = match.Groups[1].Value.Trim();
                        // An empty value or "Sem informação" gives the same answer as a missing
                        // match.
                        return string.IsNullOrEmpty(lastReading) || lastReading.Equals("Sem informação", StringComparison.OrdinalIgnoreCase)
                            ? "Ajustar Coletor. Consta como Sem Informação."
                            : $"Ajustar Coletor. Última leitura: {lastReading}";
                    }
                    return "Ajustar Coletor. Consta como Sem Informação.";
                }
                return "Coletor OK! Não está no relatório do site técnico XR";
            }
        }

        /// <summary>
        /// UseShellExecute makes Windows open the URL with the default browser; any failure shows a
        /// message instead of throwing.
        /// </summary>
        private void OpenPrintPageInBrowser(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { MessageBox.Show("Não foi possível abrir o link no navegador.", "Erro", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Each test button opens its own PDF through OpenPrintPageInBrowser.
        /// </summary>
        private void TestePBButton_Click(object sender, RoutedEventArgs e) => OpenPrintPageInBrowser("https://arquivos.example/XR/TestePrint/PBForcado.pdf");
        private void Teste4CorButton_Click(object sender, RoutedEventArgs e) => OpenPrintPageInBrowser("https://arquivos.example/XR/TestePrint/4CorForcado.pdf");
        private void TesteYellowButton_Click(object sender, RoutedEventArgs e) => OpenPrintPageInBrowser("https://arquivos.example/XR/TestePrint/YellowForcado.pdf");
        private void TesteCianoButton_Click(object sender, RoutedEventArgs e) => OpenPrintPageInBrowser("https://arquivos.example/XR/TestePrint/CianoForcado.pdf");
        private void TesteMagentaButton_Click(object sender, RoutedEventArgs e) => OpenPrintPageInBrowser("https://arquivos.example/XR/TestePrint/MargentaForcado.pdf");

        /// <summary>
        /// With UseShellExecute, fileName can be a program, a folder or a shell target and opens as
        /// Explorer would; launch errors show a message box.
        /// </summary>
        private void SafeProcessStart(string fileName, string arguments = "")
        {
            try
            {
                Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = true });
            }
            catch
            {
                MessageBox.Show($"Não foi possível iniciar o processo '{fileName}'.", "Erro de Execução", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CMDButton_Click(object sender, RoutedEventArgs e) => SafeProcessStart("cmd.exe");
        /// <summary>
        /// Opens C:\XR only if it exists; the first download creates it.
        /// </summary>
        private void PastaRDButton_Click(object sender, RoutedEventArgs e)
        {
            if (Directory.Exists(DestinoPastaRD))
                SafeProcessStart(DestinoPastaRD);
            else
                MessageBox.Show("A pasta 'C:\\XR' ainda não foi criada.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        /// <summary>
        /// Modal, with this window as owner.
        /// </summary>
        private void AddTCPIPButton_Click(object sender, RoutedEventArgs e) => new AddPrinterWindow { Owner = this }.ShowDialog();
        private void ImpressorasButton_Click(object sender, RoutedEventArgs e) => SafeProcessStart("explorer.exe", "shell:PrintersFolder");
        /// <summary>
        /// Opens the advanced sharing settings page of Network and Sharing Center.
        /// </summary>
        private void DesativarWSDButton_Click(object sender, RoutedEventArgs e) => SafeProcessStart("control.exe", "/name Microsoft.NetworkAndSharingCenter /page Advanced");
        /// <summary>
        /// Shuts down the whole application, not only this window.
        /// </summary>
        private void FecharButton_Click(object sender, RoutedEventArgs e) => Application.Current.Shutdown();

        /// <summary>
        /// Enables or disables the download and verify controls together. The two upload buttons
        /// follow a stricter rule: they are turned on only when enabling and the user is admin, so
        /// non-admins never get them back.
        /// </summary>
        private void SetControlsEnabled(bool isEnabled)
        {
            BaixarDriveButton.IsEnabled = isEnabled;
            BaixarKTIButton.IsEnabled = isEnabled;
            VerificarKTIButton.IsEnabled = isEnabled;
            ModelosTextBox.IsEnabled = isEnabled;
            PatrimonioTextBox.IsEnabled = isEnabled;
            
            if (isEnabled)
            {
                if (_isAdmin)
                {
                    SelecionarArquivoButton.IsEnabled = true;
                    EnviarCdnPrivadoButton.IsEnabled = true;
                }
                else
                {
                    SelecionarArquivoButton.IsEnabled = false;
                    EnviarCdnPrivadoButton.IsEnabled = false;
                }
            }
            else
            {
                SelecionarArquivoButton.IsEnabled = false;
                EnviarCdnPrivadoButton.IsEnabled = false;
            }
        }
        /// <summary>
        /// Enter in these boxes runs the same handler as the matching button, and only while that
        /// button is enabled.
        /// </summary>
        private void Login_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter && EntrarButton.IsEnabled) EntrarButton_Click(sender, e); }
        private void ModelosTextBox_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) BaixarDriveButton_Click(sender, e); }
        private void PatrimonioTextBox_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) VerificarKTIButton_Click(sender, e); }

        /// <summary>
        /// Fills and shows the error overlay. Example: attempt 1 shows "Tentativa 1/3", attempt 2
        /// adds a warning line, and attempt 3 or more replaces the detail with the block warning in
        /// red. The password box is cleared and focused for the next try.
        /// </summary>
        private void ShowLoginErrorModal(string message, int attemptNumber)
        {
            ErrorTitleTextBlock.Text = "Acesso Negado";
            ErrorMessageTextBlock.Text = message;
            ErrorDetailTextBlock.Text = $"Tentativa {attemptNumber}/{MAX_LOGIN_ATTEMPTS}";

            if (attemptNumber >= MAX_LOGIN_ATTEMPTS)
            {
                ErrorDetailTextBlock.Text = "⚠ BLOQUEIO IMINENTE ⚠\nSua IP será bloqueada por 1 hora após esta tentativa!";
                ErrorDetailTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 69, 58));
            }
            else if (attemptNumber == 2)
            {
                ErrorDetailTextBlock.Text += "\n⚠ Próxima falha bloqueará sua IP por 1 hora";
            }

            LoginErrorOverlay.Visibility = Visibility.Visible;
            SenhaPasswordBox.Clear();
            SenhaPasswordBox.Focus();
        }

        /// <summary>
        /// Hides the overlay and selects the user name so typing replaces it.
        /// </summary>
        private void RetryLoginButton_Click(object sender, RoutedEventArgs e)
        {
            LoginErrorOverlay.Visibility = Visibility.Collapsed;
            UsuarioTextBox.Focus();
            UsuarioTextBox.SelectAll();
        }
    }
}
