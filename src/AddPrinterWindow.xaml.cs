/*
 * Lets the user install a Windows printer queue from driver packages kept in subfolders of a fixed
 * root directory, and launch executables found in that root after a confirmation overlay. Choosing
 * a folder fills the INF list, choosing an INF fills the model list, and choosing a model fills
 * the printer name, so each selection drives the next. The install handler validates the form,
 * then runs the port, driver, queue and default-printer steps on a background thread, reporting
 * progress through the dispatcher. When a step fails for lack of privileges, it falls back to an
 * elevated install. A pending executable path is shared between the double-click handler and the
 * confirmation buttons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace QuadeTec
{
    public partial class AddPrinterWindow : Window
    {
        /// <summary>
        /// Driver folders and launchable executables are both listed from this one directory, and
        /// list entries hold bare names that handlers later join back onto it with Path.Combine.
        /// </summary>
        private const string RootDir = @"C:\XR";
        /// <summary>
        /// Set only by the executable double-click and cleared by both confirmation buttons, so a
        /// stale path cannot run on a later Yes.
        /// </summary>
        private string _pendingExePath; // Caminho do EXE a executar após confirmação

        /// <summary>
        /// InitializeComponent must run before the loaders, because they assign to named controls
        /// created by it; any exception from these steps shows a message and closes the window.
        /// </summary>
        public AddPrinterWindow()
        {
            try
            {
                InitializeComponent();
                LoadFolders();
                LoadUsbPorts();
                LoadExeFiles(); // Carrega EXEs da pasta
                IpTextBox.Focus();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"FATAL ERROR in AddPrinterWindow:\n{ex.Message}\n\n{ex.InnerException?.Message}", "Erro Crítico", MessageBoxButton.OK, MessageBoxImage.Error);
                this.Close();
            }
        }

        /// <summary>
        /// Fills the folder list with directory names sorted by the default string comparer; when
        /// the root is missing, it tries to create it and leaves the list empty, ignoring any
        /// creation error.
        /// </summary>
        private void LoadFolders()
        {
            try
            {
                if (Directory.Exists(RootDir))
                {
                    var folders = Directory.GetDirectories(RootDir)
                                         .Select(d => new DirectoryInfo(d).Name)
                                         .OrderBy(n => n)
                                         .ToList();
                    FoldersListBox.ItemsSource = folders;
                }
                else
                {
                    try { Directory.CreateDirectory(RootDir); } catch { }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao listar pastas: {ex.Message}", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Lists only executables directly in the root, since GetFiles is called without a
        /// recursive search option; any error is swallowed and the list stays unset.
        /// </summary>
        private void LoadExeFiles()
        {
            try
            {
                if (Directory.Exists(RootDir))
                {
                    var exeFiles = Directory.GetFiles(RootDir, "*.exe")
                                            .Select(f => new FileInfo(f).Name)
                                            .OrderBy(n => n)
                                            .ToList();
                    ExeFilesListBox.ItemsSource = exeFiles;
                }
            }
            catch { }
        }

        /// <summary>
        /// Existence is checked again at click time because the list was filled when the window
        /// opened and the file may have gone; nothing runs here, only the confirmation overlay is
        /// shown.
        /// </summary>
        private void ExeFilesListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ExeFilesListBox.SelectedItem is string fileName)
            {
                string fullPath = Path.Combine(RootDir, fileName);
                if (File.Exists(fullPath))
                {
                    // Guarda o caminho e mostra o overlay de confirmação
                    _pendingExePath = fullPath;
                    ConfirmMessageTextBlock.Text = $"Deseja executar '{fileName}'?";
                    ConfirmOverlay.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// UseShellExecute lets the shell open the file; a failure reuses the status overlay with
        /// the tag "Error", so its close button only hides the overlay instead of closing the
        /// window.
        /// </summary>
        private void ConfirmYes_Click(object sender, RoutedEventArgs e)
        {
            ConfirmOverlay.Visibility = Visibility.Collapsed;

            if (!string.IsNullOrEmpty(_pendingExePath))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(_pendingExePath) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    StatusTitleTextBlock.Text = "Erro";
                    StatusTitleTextBlock.Foreground = System.Windows.Media.Brushes.OrangeRed;
                    StatusMessageTextBlock.Text = $"Falha ao executar:\n{ex.Message}";
                    InstallationProgressBar.Visibility = Visibility.Collapsed;
                    CloseOverlayButton.Visibility = Visibility.Visible;
                    CloseOverlayButton.Tag = "Error";
                    StatusOverlay.Visibility = Visibility.Visible;
                }
                // Cleared after every attempt, success or failure, so pressing Yes again does
                // nothing until another double-click.
                _pendingExePath = null;
            }
        }

        private void ConfirmNo_Click(object sender, RoutedEventArgs e)
        {
            ConfirmOverlay.Visibility = Visibility.Collapsed;
            _pendingExePath = null;
        }

        /// <summary>
        /// Every existing port is offered, but the first one whose name starts with USB in any case
        /// is preselected; for example, with the ports LPT1: and USB001, USB001 is chosen, with no
        /// USB port the first port is chosen, and with none nothing is selected.
        /// </summary>
        private void LoadUsbPorts()
        {
            try
            {
                var existingPorts = PrinterInstaller.GetExistingPorts();
                var usbPorts = existingPorts.Where(p => p.StartsWith("USB", StringComparison.OrdinalIgnoreCase)).ToList();

                // Set all ports to ComboBox
                UsbPortsComboBox.ItemsSource = existingPorts;

                if (usbPorts.Any())
                {
                    UsbPortsComboBox.SelectedItem = usbPorts.First();
                }
                else if (existingPorts.Any())
                {
                    UsbPortsComboBox.SelectedIndex = 0;
                }
            }
            catch (Exception)
            {
                // Silent fail
            }
        }

        /// <summary>
        /// Nothing here is awaited, so the scan runs synchronously on the UI thread under a wait
        /// cursor; both dependent lists are cleared first so models from the previous folder never
        /// linger.
        /// </summary>
        private async void FoldersListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            InfFilesListBox.ItemsSource = null;
            ModelsListBox.ItemsSource = null;

            if (FoldersListBox.SelectedItem is string folderName)
            {
                string fullPath = Path.Combine(RootDir, folderName);

                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    var dir = new DirectoryInfo(fullPath);
                    // The search is recursive, so INF files in nested subfolders of the chosen
                    // folder are included.
                    var allInfs = dir.GetFiles("*.inf", SearchOption.AllDirectories);

                    var filteredInfs = new List<FileInfo>();
                    // Cheap name filters run before parsing: autorun.inf and any name containing
                    // fax or scan, in any case, are dropped without opening the file.
                    foreach (var inf in allInfs)
                    {
                        // Ignore autorun.inf (inf padrão windows)
                        if (inf.Name.Equals("autorun.inf", StringComparison.OrdinalIgnoreCase)) continue;

                        // Ignore Fax/Scan
                        if (inf.Name.IndexOf("fax", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            inf.Name.IndexOf("scan", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                        // Each file has its own try, so one unreadable INF is skipped instead of
                        // aborting the whole listing; a file is kept only if it passes the printer
                        // check and reports at least one model.
                        try
                        {
                            // Primeira validação: o arquivo é um INF de impressora?
                            if (!SmartInfParser.IsValidPrinterInf(inf.FullName)) continue;

                            // Segunda validação: tem drivers mapeados?
                            if (SmartInfParser.GetSupportedModels(inf.FullName).Count > 0)
                            {
                                filteredInfs.Add(inf);
                            }
                        }
                        catch { /* ignora arquivos inválidos */ }
                    }

                    // Setting SelectedIndex to 0 raises InfFilesListBox_SelectionChanged, which
                    // then fills the model list, so one folder click can cascade through to the
                    // printer name.
                    InfFilesListBox.ItemsSource = filteredInfs.OrderBy(f => f.Name).ToList();

                    if (filteredInfs.Count > 0)
                    {
                        InfFilesListBox.SelectedIndex = 0;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Erro ao listar arquivos: {ex.Message}", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
            }
        }

        /// <summary>
        /// The INF is parsed again for its models rather than reusing the scan's result; any parse
        /// error leaves the model list empty with no message.
        /// </summary>
        private void InfFilesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ModelsListBox.ItemsSource = null;

            if (InfFilesListBox.SelectedItem is FileInfo infFile)
            {
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    var models = SmartInfParser.GetSupportedModels(infFile.FullName);

                    ModelsListBox.ItemsSource = models;

                    if (models.Count > 0)
                    {
                        // Selecting the first model raises ModelsListBox_SelectionChanged, which
                        // overwrites the printer name.
                        ModelsListBox.SelectedIndex = 0;
                    }
                }
                catch (Exception)
                {

                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
            }
        }

        /// <summary>
        /// Any name the user typed is replaced whenever the model selection changes to a string.
        /// </summary>
        private void ModelsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ModelsListBox.SelectedItem is string modelName)
            {
                // Auto-preenche o nome da impressora com o modelo selecionado
                PrinterNameTextBox.Text = modelName;

                // Move focus to IP TextBox
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Posting the focus change at Input priority lets the list box finish handling
                    // the selection first, so it does not keep focus.
                    IpTextBox.Focus();
                }), DispatcherPriority.Input);
            }
        }


        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Checks run in a fixed order (name, then model, then INF, then port), and each failure
        /// shows a warning and returns before any overlay or install step starts.
        /// </summary>
        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            // 1. Validar se o usuário digitou o nome da impressora
            string printerName = PrinterNameTextBox.Text.Trim();
            if (string.IsNullOrEmpty(printerName))
            {
                MessageBox.Show("Por favor, informe o Nome da Impressora.", "Validação", MessageBoxButton.OK, MessageBoxImage.Warning);
                PrinterNameTextBox.Focus();
                return;
            }

            // 2. Validar se tem Modelo e Inf
            var selectedModel = ModelsListBox.SelectedItem as string;
            if (selectedModel == null)
            {
                MessageBox.Show("Por favor, selecione um Modelo de Impressora (Drivers).", "Validação", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var selectedInf = InfFilesListBox.SelectedItem as FileInfo;
            if (selectedInf == null)
            {
                MessageBox.Show("Por favor, selecione um arquivo INF.", "Validação", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 3. Validar Porta com base na Aba Selecionada
            string portName = "";
            bool isNetwork = false;
            string ipAddress = "";

            // Tab 0 is IP, 1 is USB and any other index is the manual tab, which is treated like
            // IP; for example, entering printer01 gives the port name IP_printer01 and marks the
            // install as network.
            int selectedTab = PortTabControl.SelectedIndex;

            if (selectedTab == 0) // Aba IP
            {
                ipAddress = IpTextBox.Text.Trim();
                if (string.IsNullOrEmpty(ipAddress))
                { MessageBox.Show("Por favor, informe o Endereço IP.", "Validação", MessageBoxButton.OK, MessageBoxImage.Warning); IpTextBox.Focus(); return; }
                portName = $"IP_{ipAddress}";
                isNetwork = true;
            }
            else if (selectedTab == 1) // Aba USB
            {
                if (UsbPortsComboBox.SelectedItem == null)
                { MessageBox.Show("Por favor, selecione uma porta.", "Validação", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                portName = UsbPortsComboBox.SelectedItem.ToString();
                isNetwork = false;
            }
            else // Aba Manual
            {
                ipAddress = ManualPortTextBox.Text.Trim();
                if (string.IsNullOrEmpty(ipAddress))
                { MessageBox.Show("Por favor, informe o Hostname ou IP.", "Validação", MessageBoxButton.OK, MessageBoxImage.Warning); ManualPortTextBox.Focus(); return; }
                portName = $"IP_{ipAddress}";
                isNetwork = true;
            }



            // All control values are read into locals before Task.Run, because the background work
            // must not touch WPF controls directly.
            bool setDefault = DefaultPrinterCheckBox.IsChecked == true;

            // The overlay appears and both buttons are disabled so a second install cannot start
            // while this one runs.
            StatusOverlay.Visibility = Visibility.Visible;
            StatusTitleTextBlock.Text = "Instalando...";
            InstallationProgressBar.Visibility = Visibility.Visible;
            CloseOverlayButton.Visibility = Visibility.Collapsed;
            InstallButton.IsEnabled = false;
            CancelButton.IsEnabled = false;

            try
            {
                // Runs on a pool thread; UpdateStatus marshals each message back to the UI thread.
                await Task.Run(() =>
                {
                    if (isNetwork)
                    {
                        UpdateStatus("Criando Porta TCP/IP...");
                        // A TCP/IP port is created only for the IP and manual tabs; the USB path
                        // uses the selected existing port as is.
                        PrinterInstaller.CreateStandardTcpIpPort(ipAddress, portName);
                    }

                    // True once the elevated path has run, meaning the queue was handled there and
                    // the normal queue step below is skipped.
                    bool needsElevation = false;

                    // Driver installation is attempted only when the model's driver is not already
                    // present; an error other than access denied propagates to the error overlay.
                    if (!PrinterInstaller.IsDriverInstalled(selectedModel))
                    {
                        try
                        {
                            UpdateStatus($"Instalando Driver '{selectedModel}'...");
                            PrinterInstaller.InstallDriver(selectedInf.FullName, selectedModel);
                        }
                        catch (Exception ex) when (IsAccessDeniedError(ex))
                        {
                            // Driver requires admin — elevate
                            UpdateStatus("Aguardando autorizacao do administrador...");
                            // The elevated call gets the IP only for network ports and null for
                            // USB, plus the same port, INF, model and printer name used by the
                            // normal path.
                            PrinterInstaller.InstallPrinterElevated(
                                isNetwork ? ipAddress : null,
                                portName,
                                selectedInf.FullName,
                                selectedModel,
                                printerName,
                                false
                            );
                            // A declined UAC prompt or a failed elevated install throws above, so
                            // the failure is shown. The queue is only attempted when the driver can
                            // now be found; its errors are swallowed, since the elevated process
                            // has already created the queue.
                            if (PrinterInstaller.IsDriverInstalled(selectedModel))
                            {
                                // Driver installed via UAC
                                try { UpdateStatus("Verificando fila de impressao..."); PrinterInstaller.AddPrinterToSystem(printerName, portName, selectedModel); } catch { }
                            }
                            // Set even when the driver still cannot be found afterwards, so the
                            // normal queue step is skipped in that case too.
                            needsElevation = true;
                        }
                    }

                    // The normal queue creation also falls back to the elevated install when it is
                    // refused for privileges; any other error goes to the error overlay.
                    if (!needsElevation)
                    {
                        try
                        {
                            UpdateStatus("Criando Fila de Impressao...");
                            PrinterInstaller.AddPrinterToSystem(printerName, portName, selectedModel);
                        }
                        catch (Exception ex) when (IsAccessDeniedError(ex))
                        {
                            UpdateStatus("Aguardando autorizacao do administrador...");
                            PrinterInstaller.InstallPrinterElevated(
                                isNetwork ? ipAddress : null,
                                portName,
                                selectedInf.FullName,
                                selectedModel,
                                printerName,
                                false
                            );
                        }
                    }

                    // Setting the default comes last, so a failure here shows the error overlay
                    // even though the queue was already created.
                    if (setDefault)
                    {
                        UpdateStatus("Definindo como padrao...");
                        PrinterInstaller.SetDefaultPrinterByName(printerName);
                    }
                });

                // After the await, execution is back on the UI thread, so controls are set
                // directly; the buttons stay disabled because closing the overlay on success
                // closes the window.
                StatusTitleTextBlock.Text = "Sucesso!";
                StatusTitleTextBlock.Foreground = System.Windows.Media.Brushes.LightGreen;
                StatusMessageTextBlock.Text = $"Impressora '{printerName}' instalada com sucesso!";
                InstallationProgressBar.Visibility = Visibility.Collapsed;
                CloseOverlayButton.Visibility = Visibility.Visible;
                CloseOverlayButton.Tag = "Success";
            }
            catch (Exception ex)
            {
                StatusTitleTextBlock.Text = "Erro";
                StatusTitleTextBlock.Foreground = System.Windows.Media.Brushes.OrangeRed;
                StatusMessageTextBlock.Text = $"Falha na instalacao:\n{ex.Message}";
                InstallationProgressBar.Visibility = Visibility.Collapsed;
                CloseOverlayButton.Visibility = Visibility.Visible;
                CloseOverlayButton.Tag = "Error";
                // Re-enabled only on failure so the user can correct the form and retry.
                InstallButton.IsEnabled = true;
                CancelButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// The tag set by the last result decides the action: "Success" closes the window, while
        /// "Error" or no tag only hides the overlay.
        /// </summary>
        private void CloseOverlayButton_Click(object sender, RoutedEventArgs e)
        {
            if (CloseOverlayButton.Tag?.ToString() == "Success")
            {
                this.Close();
            }
            else
            {
                StatusOverlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Invoke blocks the background thread until the text is set, so status messages appear in
        /// order.
        /// </summary>
        private void UpdateStatus(string message)
        {
            this.Dispatcher.Invoke(() =>
            {
                StatusMessageTextBlock.Text = message;
            });
        }

        /// <summary>
        /// Checks if an exception is caused by insufficient privileges.
        /// </summary>
        private static bool IsAccessDeniedError(Exception ex)
        {
            // Check for Win32Exception with ACCESS_DENIED (5) or ERROR_PRIVILEGE_NOT_HELD (1314)
            if (ex is System.ComponentModel.Win32Exception win32)
            {
                if (win32.NativeErrorCode == 5 || win32.NativeErrorCode == 1314)
                    return true;
            }
            // Also check message text
            string msg = ex.Message + ex.InnerException?.Message;
            // Matching is case-sensitive substring matching on the outer message joined with any
            // inner message; for example, "Access is denied." matches, "ACCESS DENIED" does not,
            // and any text containing "permiss" also matches.
            return msg.Contains("Access") || msg.Contains("denied") || msg.Contains("privilege") || msg.Contains("permiss");
        }
    }
}
