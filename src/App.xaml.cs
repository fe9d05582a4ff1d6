using System;
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace QuadeTec
{
    public partial class App : Application
    {
        /// <summary>
        /// Set by MainWindow after a successful login.
        /// </summary>
        public static CookieAuthService? CurrentAuthService { get; set; }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Started by PrinterInstaller.InstallPrinterElevated: install and end, with no window.
            if (e.Args.Length == 6)
            {
                Shutdown(InstallPrinter(e.Args[0], e.Args[1], e.Args[2], e.Args[3], e.Args[4], bool.Parse(e.Args[5])));
                return;
            }

            // One container for the whole session: the login cookie goes with every request of
            // "DownloaderClient".
            var cookieContainer = new CookieContainer();
            var services = new ServiceCollection();
            services.AddHttpClient("DownloaderClient", client => client.Timeout = Timeout.InfiniteTimeSpan)
                    .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { CookieContainer = cookieContainer });
            services.AddHttpClient("CleanDownloaderClient")
                    .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { UseCookies = false });
            var httpClientFactory = services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();

            new MainWindow(httpClientFactory, cookieContainer).Show();
        }

        /// <summary>
        /// The install of the elevated process. Returns the Windows error code, 0 on success.
        /// </summary>
        private static int InstallPrinter(string host, string portName, string infPath, string model, string printerName, bool setDefault)
        {
            try
            {
                if (host.Length > 0) PrinterInstaller.CreateStandardTcpIpPort(host, portName);
                if (!PrinterInstaller.IsDriverInstalled(model)) PrinterInstaller.InstallDriver(infPath, model);
                PrinterInstaller.AddPrinterToSystem(printerName, portName, model);
                if (setDefault) PrinterInstaller.SetDefaultPrinterByName(printerName);
                return 0;
            }
            catch (Win32Exception ex)
            {
                return ex.NativeErrorCode;
            }
        }
    }
}
