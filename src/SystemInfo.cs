/*
 * Reads facts about the local machine. Each static method does its own lookup: WMI queries for the
 * operating system and the processor counts, registry keys for the processor name, the browser
 * version and the Word.Application class, DNS for an IPv4 address, and directory probes for the
 * \\tsclient redirected upload and download folders. No state is shared between the methods, so
 * they can be called in any order, and several of them also write a line to the console.
 * CheckOnWebRemoteDesktopPath tries three localized folder names in turn through
 * CheckWebRemoteClientUpAndDownPaths and reports the pair it ended on.
 */
using System;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using Microsoft.Win32;

namespace Gartetix.GartetixX.Tools {
	
	public static class SystemInfo
    {
        /// <summary>
        /// Queries every Win32_OperatingSystem instance and keeps the Caption of the last one that
        /// carries it. When no instance has it, the result is the empty string, never null.
        /// </summary>
        public static string getOperatingSystemInfo_ClientOSVerion()
        {
            System.Console.WriteLine("Displaying operating system info....\n");
            // The searcher and the collection it returns are both disposed when the method ends,
            // through using declarations.
            using var win32OperatingSystem = new ManagementObjectSearcher("select * from Win32_OperatingSystem");
            using var results = win32OperatingSystem.Get();
            var strOperSys = "";
            foreach (ManagementObject mgmtObject in results)
            {
                if (mgmtObject["Caption"] != null)
                {
                    strOperSys = mgmtObject["Caption"].ToString();
                }
            }
            return strOperSys;
        }
        /// <summary>
        /// Runs the same query as the Caption lookup but returns OSArchitecture. The result is the
        /// empty string when no instance carries that property.
        /// </summary>
        public static string getOperatingSystemInfo_OSArchitecture()
        {
            System.Console.WriteLine("Displaying operating system info....\n");
            using var win32OperatingSystem = new ManagementObjectSearcher("select * from Win32_OperatingSystem");
            using var results = win32OperatingSystem.Get();
            var strOperSys = "";
            foreach (ManagementObject mgmtObject in results)
            {
                if (mgmtObject["OSArchitecture"] != null)
                {
                    strOperSys = mgmtObject["OSArchitecture"].ToString();
                }
            }
            return strOperSys;
        }
        /// <summary>
        /// Returns CSDVersion, the service pack text. When the property is null on every instance,
        /// the result is the empty string.
        /// </summary>
        public static string getOperatingSystemInfo_OSSystemServicePack()
        {
            System.Console.WriteLine("Displaying operating system info....\n");
            using var win32OperatingSystem = new ManagementObjectSearcher("select * from Win32_OperatingSystem");
            using var results = win32OperatingSystem.Get();
            var strOperSys = "";
            foreach (ManagementObject mgmtObject in results)
            {
                if (mgmtObject["CSDVersion"] != null)
                {
                    strOperSys = mgmtObject["CSDVersion"].ToString();
                }
            }
            return strOperSys;
        }
        /// <summary>
        /// Reads the name of processor 0 from the hardware description key. Unlike the WMI lookups
        /// above, it gives null rather than an empty string when the key or the value is missing.
        /// </summary>
        public static string getProcessorInfo()
        {
            // ReadSubTree opens the key for reading only.
            using var rk = Registry.LocalMachine.OpenSubKey(@"Hardware\Description\System\CentralProcessor\0", RegistryKeyPermissionCheck.ReadSubTree);
            if (rk != null && rk.GetValue("ProcessorNameString") != null)
            {
                return rk.GetValue("ProcessorNameString").ToString();
            }
            return null;
        }
        public static string getIEVersion() {
            var subRegistryKey = @"Software\Microsoft\Internet Explorer";
            // A missing key or value gives null.
            using var rk = Registry.LocalMachine.OpenSubKey(subRegistryKey, false);
            return rk?.GetValue("Version")?.ToString();
        }
        public static string getCurrentLoggedInUser() {
            return WindowsIdentity.GetCurrent().Name;
        }
        /// <summary>
        /// Resolves the host's own name through DNS and returns the first IPv4 address in the list.
        /// IPv6 entries are skipped, and an empty string comes back when no entry is IPv4.
        /// </summary>
        public static string LocalIPAddress() {
            string ipAddress = "";
            // A name that cannot be resolved makes Dns.GetHostEntry throw, and the exception goes
            // to the caller.
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList) {
                if (ip.AddressFamily == AddressFamily.InterNetwork) {
                    ipAddress = ip.ToString();
                    break;
                }
            }

            return ipAddress;
        }
        /// <summary>
        /// Sums NumberOfProcessors over the Win32_ComputerSystem instances and prints each value.
        /// It gives 0 when no instance carries the property; for example, one instance reporting 2
        /// gives 2.
        /// </summary>
        public static int CountPhysicalProcessors() {
			int count = 0;
            using ManagementObjectSearcher objects = new ManagementObjectSearcher("Select * from Win32_ComputerSystem");
            using var results = objects.Get();
            foreach (var item in results) {
                if (item["NumberOfProcessors"] != null) {
                    System.Console.WriteLine("Number Of Physical Processors: {0} ", item["NumberOfProcessors"]);
					count += Convert.ToInt32(item["NumberOfProcessors"]);
                }              
            }
            return count;
        }

        /// <summary>
        /// Adds up NumberOfCores over the Win32_Processor instances, one per socket, so two sockets
        /// of 4 cores give 8. The total is printed once, after the loop.
        /// </summary>
        public static int CountProcessorCores() {
            int coreCount = 0;
            using var searcher = new ManagementObjectSearcher("Select * from Win32_Processor");
            using var results = searcher.Get();
            foreach (var item in results) {
                if (item["NumberOfCores"] != null) {
                    // This parses the ToString form, where the other counters call Convert.ToInt32
                    // on the raw value; both give the same number for a numeric property.
                    coreCount += int.Parse(item["NumberOfCores"].ToString());
                }
            }
            System.Console.WriteLine("Number Of Cores: {0}", coreCount);
            return coreCount;
        }

        /// <summary>
        /// Follows the same pattern as CountPhysicalProcessors but uses NumberOfLogicalProcessors,
        /// which counts hardware threads. Here each value is added before it is printed.
        /// </summary>
        public static int CountLogicalProcessor() {
			int count = 0;
			using ManagementObjectSearcher objects = new ManagementObjectSearcher("Select * from Win32_ComputerSystem");
            using var results = objects.Get();
            foreach (var item in results) {
                if (item["NumberOfLogicalProcessors"] != null) {
					count += Convert.ToInt32(item["NumberOfLogicalProcessors"]);
                    System.Console.WriteLine("Number Of Logical Processors: {0}", item["NumberOfLogicalProcessors"]);
                }
            }
            return count;
        }

        /// <summary>
        /// True when HKEY_CLASSES_ROOT has a Word.Application key, that is, when the COM class is
        /// registered. Whether the program files exist is not checked.
        /// </summary>
        public static bool CheckForMSWord() {
            var rv = false;
            using(var rk = Registry.ClassesRoot.OpenSubKey("Word.Application")){
                rv = rk != null;
            }
            return rv;
        }

        /// <summary>
        /// Reads the default value of Word.Application\CurVer and turns its last dotted part into a
        /// major.0 version, the form used in the Office registry paths. When the Word.Application
        /// key is missing, the result is the empty string.
        /// </summary>
        public static string GetCurrentMSWord_Version() {
            string retWordVersion = string.Empty;
            using(var rkWordApp = Registry.ClassesRoot.OpenSubKey("Word.Application")) {
                if (rkWordApp != null) {
                    using(var rkVerCur = rkWordApp.OpenSubKey("CurVer")) {
                        retWordVersion = rkVerCur.GetValue("").ToString();
                        if (!string.IsNullOrWhiteSpace(retWordVersion) && retWordVersion.Contains(".")) {
                            // For Word.Application.16, LastIndexOf finds the dot before 16,
                            // Substring takes "16", and the format gives "16.0". A value without a
                            // dot is returned unchanged.
                            retWordVersion = string.Format("{0}.0",retWordVersion.Substring(retWordVersion.LastIndexOf(".") + 1));
                        }
                    }
                }
            }
            return retWordVersion;
        }

        /// <summary>
        /// Tries the German, English and French names of the redirected remote-desktop drive in
        /// that order and stops at the first pair whose folders both exist. The tuple carries the
        /// result together with the last pair tried, so on false it holds the French paths or the
        /// pair whose check threw.
        /// </summary>
        public static Tuple<bool, string, string> CheckOnWebRemoteDesktopPath() {
            // Download Path: \\tsclient\Virtuelles Remotedesktop-Laufwerk\Downloads
            // Upload Path: \\tsclient\Virtuelles Remotedesktop-Laufwerk\Uploads
            bool retVal = false;
            string pathFromDownload = string.Empty;
            string pathFromUpload = string.Empty;
            try {
                pathFromDownload = "\\\\tsclient\\Virtuelles Remotedesktop-Laufwerk\\Downloads";
                pathFromUpload = "\\\\tsclient\\Virtuelles Remotedesktop-Laufwerk\\Uploads";
                retVal = CheckWebRemoteClientUpAndDownPaths(pathFromDownload, pathFromUpload);
                if (!retVal) {
                    pathFromDownload = "\\\\tsclient\\Remote Desktop Virtual Drive\\Downloads";
                    pathFromUpload = "\\\\tsclient\\Remote Desktop Virtual Drive\\Uploads";
                    retVal = CheckWebRemoteClientUpAndDownPaths(pathFromDownload, pathFromUpload);
                }
                if (!retVal) {
                    pathFromDownload = "\\\\tsclient\\Unité virtuelle du Bureau à distance\\Téléchargements";
                    pathFromUpload = "\\\\tsclient\\Unité virtuelle du Bureau à distance\\Chargements";
                    retVal = CheckWebRemoteClientUpAndDownPaths(pathFromDownload, pathFromUpload);
                }
            } catch (Exception exWebService) {
                // An Uploads folder without a matching Downloads folder arrives here through the
                // exception thrown by CheckWebRemoteClientUpAndDownPaths. The remaining languages
                // are then not tried, and false is returned.
                Log.ErrorLogger.StaticLogger.Log(Log.ErrorLogLevel.Debug, "LorneVia.SystemInfo.CheckOnWebRemoteUserPath()", "Checking on Web-RemoteDesktopPaths failed.", exWebService);
                retVal = false;
            }
            return new Tuple<bool, string, string>(retVal, pathFromDownload, pathFromUpload);
        }

        /// <summary>
        /// Returns false when Uploads is missing and true when both folders exist. It throws when
        /// only Uploads exists, which the caller treats as a failed check.
        /// </summary>
        private static bool CheckWebRemoteClientUpAndDownPaths(string aDownloadPath, string aUploadPath) {
            // Uploads is probed first and Downloads only when Uploads exists.
            bool retVal = System.IO.Directory.Exists(aUploadPath);
            if (retVal) {
                retVal = System.IO.Directory.Exists(aDownloadPath);
                if (!retVal) {
                    throw new Exception("Uploads-Path " + aUploadPath + " was found successfull but Downloads-Path " + aDownloadPath + " not available!");
                }
            }
            return retVal;
        }

        /// <summary>
        /// Walks the tree depth-first and logs every subdirectory at debug level. An access error
        /// ends only the branch where it happens and is written to the console.
        /// </summary>
        private static void ListPaths(string path) {
            try {
                // Get all subdirectories in the current path
                string [] subDirectories = System.IO.Directory.GetDirectories(path);
                foreach (string subDirectory in subDirectories) {
                    Log.ErrorLogger.StaticLogger.Log(Log.ErrorLogLevel.Debug, "WebRemote", "Directory: " + subDirectory, null);
                    // Recursively list paths in subdirectories
                    ListPaths(subDirectory);
                }
            } catch (Exception ex) {
                Console.WriteLine("An error occurred while accessing " + path + ": " + ex.Message);
            }
        }
    }
}
