/*
 * Installs a network printer through the Windows print spooler by enumerating ports and drivers,
 * creating a raw TCP port on 9100 through the Standard TCP/IP port monitor, uploading and
 * installing a driver package, adding the queue and optionally making it the default. The public
 * methods share no state, but AddPrinterToSystem refers to the port and the driver by name, so
 * both must exist before it runs. Both enumerations go through EnumNames, which asks the spooler
 * for the buffer size and then reads the names. Spooler calls report errors through
 * GetLastWin32Error, while the driver package calls return HRESULTs that ThrowOnFailure turns back
 * into plain Windows codes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace QuadeTec
{
    /// <summary>
    /// Ports, drivers and print queues through the Windows print spooler (winspool.drv). Every
    /// failure throws Win32Exception with the Windows error code, so AddPrinterWindow can tell an
    /// access denied (5, 1314) from any other error.
    /// </summary>
    public static class PrinterInstaller
    {
        /// <summary>
        /// The error values are compared against GetLastWin32Error, XcvData status and caught
        /// exception codes; the others are flags and selectors passed to the spooler.
        /// </summary>
        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        private const int ERROR_CANCELLED = 1223;
        private const int SERVER_ACCESS_ADMINISTER = 0x1;
        private const int PROTOCOL_RAWTCP_TYPE = 1;
        private const int UPDP_SILENT_UPLOAD = 0x1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PRINTER_DEFAULTS
        {
            public IntPtr pDatatype;
            public IntPtr pDevMode;
            public int DesiredAccess;
        }

        /// <summary>
        /// ByValTStr with CharSet.Unicode stores each string inline as a fixed WCHAR array of
        /// SizeConst characters, and the 540-byte Reserved block keeps the later fields at their
        /// native offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PORT_DATA_1
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string sztPortName;
            public int dwVersion;
            public int dwProtocol;
            public int cbSize;
            public int dwReserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 49)] public string sztHostAddress;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string sztSNMPCommunity;
            public int dwDoubleSpool;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string sztQueue;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string sztIPAddress;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 540)] public byte[] Reserved;
            public int dwPortNumber;
            public int dwSNMPEnabled;
            public int dwSNMPDevIndex;
        }

        /// <summary>
        /// Each string becomes a pointer to a Unicode string, so the optional fields left unset
        /// reach AddPrinter as null pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PRINTER_INFO_2
        {
            public string? pServerName;
            public string pPrinterName;
            public string? pShareName;
            public string pPortName;
            public string pDriverName;
            public string? pComment;
            public string? pLocation;
            public IntPtr pDevMode;
            public string? pSepFile;
            public string pPrintProcessor;
            public string pDatatype;
            public string? pParameters;
            public IntPtr pSecurityDescriptor;
            public int Attributes;
            public int Priority;
            public int DefaultPriority;
            public int StartTime;
            public int UntilTime;
            public int Status;
            public int cJobs;
            public int AveragePPM;
        }

        /// <summary>
        /// Lets EnumNames run the same size-then-fill sequence over EnumPorts and
        /// EnumPrinterDrivers.
        /// </summary>
        private delegate bool EnumFunction(IntPtr buffer, int bufferSize, out int needed, out int returned);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumPorts(string? pName, int level, IntPtr pPorts, int cbBuf, out int pcbNeeded, out int pcReturned);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumPrinterDrivers(string? pName, string? pEnvironment, int level, IntPtr pDriverInfo, int cbBuf, out int pcbNeeded, out int pcReturned);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool XcvData(IntPtr hXcv, string pszDataName, ref PORT_DATA_1 pInputData, int cbInputData, IntPtr pOutputData, int cbOutputData, out int pcbOutputNeeded, out int pdwStatus);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr AddPrinter(string? pName, int level, ref PRINTER_INFO_2 pPrinter);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDefaultPrinter(string pszPrinter);

        /// <summary>
        /// These two return an HRESULT directly instead of setting the last error, so they are
        /// checked through ThrowOnFailure.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
        private static extern int UploadPrinterDriverPackage(string? pszServer, string pszInfPath, string? pszEnvironment, int dwFlags, IntPtr hwnd, StringBuilder pszDestInfPath, ref int pcchDestInfPath);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
        private static extern int InstallPrinterDriverFromPackage(string? pszServer, string pszInfPath, string pszDriverName, string? pszEnvironment, int dwFlags);

        public static List<string> GetExistingPorts()
        {
            return EnumNames((IntPtr buffer, int size, out int needed, out int returned) => EnumPorts(null, 1, buffer, size, out needed, out returned));
        }

        public static void CreateStandardTcpIpPort(string host, string portName)
        {
            if (GetExistingPorts().Contains(portName, StringComparer.OrdinalIgnoreCase)) return;

            var defaults = new PRINTER_DEFAULTS { DesiredAccess = SERVER_ACCESS_ADMINISTER };
            // A name starting with a comma and ",XcvMonitor" opens the port monitor's XcvData
            // interface on the local server, not a printer queue.
            if (!OpenPrinter(",XcvMonitor Standard TCP/IP Port", out IntPtr hXcv, ref defaults))
            {
                int error = Marshal.GetLastWin32Error();
                // Sem direito de criar a porta: InstallPrinterElevated cria depois, com o endereço.
                if (error == ERROR_ACCESS_DENIED) return;
                throw new Win32Exception(error);
            }

            try
            {
                // The struct's full marshalled size goes in cbSize and is also passed as the input
                // length, so both sides agree on the layout.
                var portData = new PORT_DATA_1
                {
                    sztPortName = portName,
                    dwVersion = 1,
                    dwProtocol = PROTOCOL_RAWTCP_TYPE,
                    cbSize = Marshal.SizeOf(typeof(PORT_DATA_1)),
                    sztHostAddress = host,
                    sztSNMPCommunity = "public",
                    sztQueue = "",
                    sztIPAddress = "",
                    Reserved = new byte[540],
                    dwPortNumber = 9100
                };
                // A false return means the call itself failed, while status carries the port
                // monitor's own result, so each is checked separately.
                if (!XcvData(hXcv, "AddPort", ref portData, portData.cbSize, IntPtr.Zero, 0, out _, out int status))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // A denied status is ignored like a denied OpenPrinter, leaving the port to be
                // created by the elevated install.
                if (status == ERROR_ACCESS_DENIED) return;
                if (status != 0) throw new Win32Exception(status);
            }
            finally
            {
                // Runs on every path after a successful OpenPrinter, including the early returns
                // and the throws.
                ClosePrinter(hXcv);
            }
        }

        public static bool IsDriverInstalled(string model)
        {
            var drivers = EnumNames((IntPtr buffer, int size, out int needed, out int returned) => EnumPrinterDrivers(null, null, 1, buffer, size, out needed, out returned));
            return drivers.Contains(model, StringComparer.OrdinalIgnoreCase);
        }

        public static void InstallDriver(string infPath, string model)
        {
            // UploadPrinterDriverPackage writes the path of the INF copied into the driver store
            // here, and destLength tells it how many characters fit.
            var destInfPath = new StringBuilder(260);
            int destLength = destInfPath.Capacity;
            ThrowOnFailure(UploadPrinterDriverPackage(null, infPath, null, UPDP_SILENT_UPLOAD, IntPtr.Zero, destInfPath, ref destLength));
            // Installs from the uploaded copy, not from infPath, so it must run after the upload
            // succeeds.
            ThrowOnFailure(InstallPrinterDriverFromPackage(null, destInfPath.ToString(), model, null, 0));
        }

        public static void AddPrinterToSystem(string printerName, string portName, string model)
        {
            // Only the name, port, driver, print processor and RAW datatype are set; every other
            // field stays null or zero.
            var info = new PRINTER_INFO_2
            {
                pPrinterName = printerName,
                pPortName = portName,
                pDriverName = model,
                pPrintProcessor = "winprint",
                pDatatype = "RAW"
            };
            IntPtr hPrinter = AddPrinter(null, 2, ref info);
            if (hPrinter == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            // The returned handle is only checked, then closed, and the queue stays installed.
            ClosePrinter(hPrinter);
        }

        public static void SetDefaultPrinterByName(string printerName)
        {
            if (!SetDefaultPrinter(printerName)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Runs this same program as administrator with the six values; App's startup does the
        /// install in that process and returns the Windows error code as its exit code. A declined
        /// UAC prompt throws too, since nothing was installed.
        /// </summary>
        public static void InstallPrinterElevated(string? host, string portName, string infPath, string model, string printerName, bool setDefault)
        {
            // A null host becomes an empty string so the elevated process always receives six
            // arguments in the same order; setDefault becomes "True" or "False".
            string[] values = { host ?? "", portName, infPath, model, printerName, setDefault.ToString() };
            // Each value is quoted and inner quotes are escaped with a backslash, so a printer
            // name such as Office "A" arrives as one argument.
            var startInfo = new ProcessStartInfo(Process.GetCurrentProcess().MainModule!.FileName)
            {
                Arguments = string.Join(" ", values.Select(v => "\"" + v.Replace("\"", "\\\"") + "\"")),
                UseShellExecute = true,
                Verb = "runas"
            };

            try
            {
                // With UseShellExecute and the runas verb, a declined UAC prompt makes
                // Process.Start throw a Win32Exception with code 1223, which the filter below
                // catches.
                using (var process = Process.Start(startInfo)!)
                {
                    process.WaitForExit();
                    // A nonzero exit code from the elevated process is taken as a Windows error
                    // code and rethrown here.
                    if (process.ExitCode != 0) throw new Win32Exception(process.ExitCode);
                }
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == ERROR_CANCELLED)
            {
                // O usuário recusou o UAC: nada foi instalado.
                throw new Win32Exception(ERROR_CANCELLED, "Autorizacao do administrador recusada.");
            }
        }

        private static List<string> EnumNames(EnumFunction enumFunction)
        {
            // Level 1 structures (PORT_INFO_1, DRIVER_INFO_1) hold only a pointer to the name.
            if (!enumFunction(IntPtr.Zero, 0, out int needed, out _))
            {
                // With a zero-sized buffer, a list that has entries fails with insufficient
                // buffer, which is expected; any other error stops here.
                int error = Marshal.GetLastWin32Error();
                if (error != ERROR_INSUFFICIENT_BUFFER) throw new Win32Exception(error);
            }

            var names = new List<string>();
            // If the first call succeeded with nothing to list, needed is 0, and at least one byte
            // is still allocated; the second call then returns 0 entries and the list stays empty.
            IntPtr buffer = Marshal.AllocHGlobal(Math.Max(needed, 1));
            try
            {
                if (!enumFunction(buffer, needed, out _, out int returned)) throw new Win32Exception(Marshal.GetLastWin32Error());
                for (int i = 0; i < returned; i++)
                {
                    // The entries are packed one pointer apart, so entry i sits at i * IntPtr.Size
                    // (byte 16 for i = 2 on 64-bit); the strings live in the same buffer and must
                    // be copied before it is freed.
                    names.Add(Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer, i * IntPtr.Size))!);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return names;
        }

        private static void ThrowOnFailure(int hresult)
        {
            // Any non-negative HRESULT counts as success; for a failure in the Win32 facility only
            // the low 16 bits are kept, so 0x80070002 becomes 2, and every other failure is passed
            // on unchanged.
            if (hresult >= 0) return;
            // HRESULT_FROM_WIN32: E_ACCESSDENIED (0x80070005) gives 5.
            throw new Win32Exception((hresult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000) ? hresult & 0xFFFF : hresult);
        }
    }
}
