/*
 * Groups process, file and environment helpers. They find, start, focus and kill processes by name
 * through System.Diagnostics and WMI, copy files, probe folders for write access, map paths to the
 * UAC VirtualStore, detect programs through their App Paths entries, classify the Windows version,
 * and switch the Word PreferredView setting. OpenProcessIfNotRunning decides through IsProcessOpen
 * or the WMI-based GetProcessInstancesOrKillThemByName, then raises the window through
 * BringProcessToFront and the User32 imports. The only shared state is the cached operating-system
 * code. CheckAndSetMSWord_PreferredView returns the value it replaced so that
 * SetMSWord_PreferredView can write it back later.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Authentication;
using System.Security.Permissions;
using System.Security.Principal;
using System.Windows.Forms;

namespace Gartetix.GartetixX.Tools {
	
	public static class SystemTools {
        /// <summary>
        /// This ShowWindow command restores a minimized window to its previous size and position.
        /// It is sent only when IsIconic reports the window as minimized.
        /// </summary>
        private const int SW_RESTORE = 9;
        /// <summary>
        /// Cache for GetOperatingSystem: null until the first call, then the computed code. It has
        /// no lock, so concurrent first calls may both compute it, with the same result.
        /// </summary>
        private static int? _operatingSystem = null;

        #region TOOLS

        /// <summary>
        /// Streams the source in 64 KB blocks.
        /// </summary>
        public static void FileCopy(string aSourceFilePath, string aDestinationFilePath, bool aOverwrite) {
            // With aOverwrite false an existing destination is left as it is and the copy fails
            // with an IOException, as File.Copy does.
            if (aOverwrite && System.IO.File.Exists(aDestinationFilePath)) {
                // With the old file removed, FileMode.Create below starts a fresh file. If the
                // source then fails to open, the destination stays deleted.
                System.IO.File.Delete(aDestinationFilePath);
            }
            const int BUFFER_SIZE = 64 * 1024; // 64KB
            // FileShare.ReadWrite lets the copy read a file that another process still holds open
            // for writing.
            using (FileStream fileSource = new FileStream(aSourceFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                using (FileStream fileDest = new FileStream(aDestinationFilePath, aOverwrite ? FileMode.Create : FileMode.CreateNew)) {
                    byte [] buffer = new byte[BUFFER_SIZE];
                    int bytesRead;

                    // read from source and write to destination
                    while ((bytesRead = fileSource.Read(buffer, 0, buffer.Length)) > 0) {
                        fileDest.Write(buffer, 0, bytesRead);
                    }
                }
            }
        }

        /// <summary>
        /// Brings only the first process with that name to the front, then disposes every Process
        /// object. Returns false when no process has that name.
        /// </summary>
        public static bool CheckIfProcessIsRunningAndBringToFront(string aProcessName) {
            var proc = System.Diagnostics.Process.GetProcessesByName(aProcessName);
            if (proc.Count() > 0) {
                BringProcessToFront(proc.First());
                foreach (var process in proc) {
                    process.Dispose();
                }
                return true;
            } else {
                return false;
            }
        }
        /// <summary>
        /// Does the same as the method above but returns nothing; when no process matches, nothing
        /// happens.
        /// </summary>
        public static void BringProcessToFront(string aProcessName)
        {
            var proc = System.Diagnostics.Process.GetProcessesByName(aProcessName);
            if (proc.Any()) {
                BringProcessToFront(proc.First());
                foreach (var process in proc) {
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// User32 imports used by BringProcessToFront; their return values are ignored there.
        /// </summary>
        [DllImport("User32.dll")]
        static extern bool SetForegroundWindow(IntPtr handle);
        [DllImport("User32.dll")]
        static extern bool ShowWindow(IntPtr handle, int nCmdShow);
        [DllImport("User32.dll")]
        static extern bool IsIconic(IntPtr handle);
        /// <summary>
        /// Restores the main window if it is minimized, then asks Windows to make it the foreground
        /// window. A process without a main window gives a zero handle, and Windows can refuse the
        /// foreground request; the result is not checked.
        /// </summary>
        public static void BringProcessToFront(System.Diagnostics.Process aProcess)
        {
            IntPtr windowHandle = aProcess.MainWindowHandle;
            if (IsIconic(windowHandle)) {
                ShowWindow(windowHandle, SW_RESTORE);
            }
            SetForegroundWindow(windowHandle);
        }

        public static bool IsProcessOpen(string aProcessName) {
            // The whole name must match, ignoring case, so "word" does not match "winword"; it
            // checks every user's processes, unlike the WMI-based search. A process that exits
            // during the lookup is not counted.
            var processes = System.Diagnostics.Process.GetProcessesByName(aProcessName);
            bool isOpen = processes.Length > 0;
            foreach (var process in processes) {
                process.Dispose();
            }
            return isOpen;
        }

        /// <summary>
        /// Returns true when it started the program, and false when the program was already running
        /// and was brought to the front. Returns null when the start failed, or when the program
        /// was running and aBringToFront is false. With aCheckUserProcessesOnly, only processes
        /// owned by the current account count, found through WMI; otherwise any user's process
        /// counts.
        /// </summary>
        public static bool? OpenProcessIfNotRunning(string aProcessName, string aProcessPath, bool aCheckUserProcessesOnly = false, bool aBringToFront = true, string aArguments = null) {
            // Process names have no ".exe", so a name given with it is looked up without it.
            string processName = aProcessName.EndsWith(".exe") ? Path.GetFileNameWithoutExtension(aProcessName) : aProcessName;
            // GetProcessInstancesOrKillThemByName adds .exe itself, so it receives the name
            // exactly as given.
            if((aCheckUserProcessesOnly && GetProcessInstancesOrKillThemByName(aProcessName, true, false).Length == 0)
                || (!aCheckUserProcessesOnly && !IsProcessOpen(processName))) {
                using var process = new System.Diagnostics.Process();
                try {
                    // The file name gets ".exe"; the lookup by process name below goes without it.
                    process.StartInfo.FileName = System.IO.Path.Combine(aProcessPath, aProcessName.EndsWith(".exe") ? aProcessName : aProcessName + ".exe");
                    if (aArguments != null) {
                        process.StartInfo.Arguments = aArguments;
                    }
                    process.Start();
                    // WaitForInputIdle waits until the new process's message loop is idle, so its
                    // main window exists before BringProcessToFront looks it up. For a process
                    // without a graphical interface it throws, which leads to the catch and a null
                    // result even though the process started.
                    process.WaitForInputIdle();
                    BringProcessToFront(processName);
                    return true;
                } catch (Exception exPStart) {
                    Log.ErrorLogger.StaticLogger.Log(Log.ErrorLogLevel.Debug, "SystemTools.OpenProcessIfNotRunning", $"Error running process - Name: {(string.IsNullOrWhiteSpace(aProcessName) ? "NULL" : aProcessName)} - Path - {(string.IsNullOrWhiteSpace(aProcessPath) ? "NULL" : aProcessPath)} - Arguments - {(string.IsNullOrWhiteSpace(aArguments) ? "NULL" : aArguments)}", exPStart);
                    return null;
                }
            } else if (aBringToFront) {
                BringProcessToFront(processName);
                return false;
            }
            return null;
        }
        /// <summary>
        /// Kills the first process with that name and waits up to 500 ms for it to exit. The loop
        /// returns on its first pass, so other instances keep running. Returns false when nothing
        /// matches or Kill throws.
        /// </summary>
        public static bool KillProcessByName(string aProcessName) {
            System.Diagnostics.Process [] proc = System.Diagnostics.Process.GetProcessesByName(aProcessName);
            foreach (System.Diagnostics.Process process in proc) {
                try {
                    process.Kill();
                    process.WaitForExit(500);
                    return true;
                }
                catch {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// GetProcessById is called outside the try, so an id with no running process throws
        /// ArgumentException to the caller instead of returning false.
        /// </summary>
        public static bool KillProcessById(int aProcessId) {
            System.Diagnostics.Process proc = System.Diagnostics.Process.GetProcessById(aProcessId);
            try {
                proc.Kill();
                proc.WaitForExit(500);
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Finds processes whose WMI Caption equals the name with .exe, optionally only those owned
        /// by the current account, and either returns their ids or kills them. When killing, the
        /// returned array is empty. Any exception ends the whole call with an empty array, which
        /// drops ids already collected.
        /// </summary>
        public static int [] GetProcessInstancesOrKillThemByName(string processName, bool currentUserOnly = true, bool killFoundProcesses = false) {
            if (!processName.EndsWith(".exe")) {
                processName += ".exe";
            }
            try {
                string userName = null;
                if (currentUserOnly) {
                    var identity = WindowsIdentity.GetCurrent();
                    if (identity == null) {
                        throw new InvalidCredentialException("No current user ? !");
                    }
                    userName = identity.Name;
                }

                // Backslashes and single quotes are escaped for the WQL string literal, so o'x.exe
                // becomes o\'x.exe inside the quotes.
                string escapedProcessName = processName.Replace("\\", "\\\\").Replace("'", "\\'");
                using var mos = new ManagementObjectSearcher(string.Format("Select * from Win32_Process where Caption ='{0}'", escapedProcessName));
                using var wmiProcesses = mos.Get();
                // No matching process returns at once with an empty array, without looking up the
                // current user's processes.
                if (wmiProcesses.Count == 0) {
                    return new int[] { };
                }
                List<int> foundProcesses = new List<int>();

                foreach (var wmiProcess in wmiProcesses) {

                    int idProcess = Convert.ToInt32(wmiProcess["ProcessId"]);

                    System.Diagnostics.Process processById;
                    try {
                        processById = System.Diagnostics.Process.GetProcessById(idProcess);
                    } catch (ArgumentException) {
                        // The process ended after the query; the others are still handled.
                        continue;
                    }

                    if (currentUserOnly) {
                        // GetOwner fills the two out slots with the user name and the domain name
                        // of the process owner.
                        var ownerArgs = new object[2];
                        ((ManagementObject)wmiProcess).InvokeMethod("GetOwner", ownerArgs);
                        string userNameProc = (string)ownerArgs[0];
                        string domainNameProc = (string)ownerArgs[1];
                        if (!string.IsNullOrEmpty(domainNameProc)) {
                            userNameProc = string.Format("{0}\\{1}", domainNameProc, userNameProc);
                        }

                        if (string.CompareOrdinal(userNameProc, userName) == 0) {
                            if (killFoundProcesses) {
                                processById.Kill();
                            } else {
                                foundProcesses.Add(idProcess);
                            }
                        }
                    } else if (killFoundProcesses) {
                        processById.Kill();
                    } else {
                        foundProcesses.Add(idProcess);
                    }
                    // Reached only when Kill did not throw; a throwing Kill jumps straight to the
                    // outer catch.
                    processById.Dispose();

                }
                return foundProcesses.ToArray();
            } catch (Exception) {
            }
            return new int [] { };
        }

        /// <summary>
        /// True only when the permission check passes and a temporary file can be created in the
        /// folder. The file has a random name and DeleteOnClose, so nothing is left behind.
        /// </summary>
        public static bool IsFolderWriteable(string aFolderName) {
            bool isWriteable = true;
            PermissionSet writePermission = new PermissionSet(PermissionState.None);
            FileIOPermission fileWritePermission = new FileIOPermission(FileIOPermissionAccess.Write, aFolderName);
            writePermission.AddPermission(fileWritePermission);
            // This evaluates code-access permissions of the AppDomain, not NTFS ACLs; in a
            // full-trust domain it is true for any path, so a file is then also created and
            // deleted there to ask the file system.
            isWriteable = writePermission.IsSubsetOf(AppDomain.CurrentDomain.PermissionSet);
            if (isWriteable) {
                try {
                    File.Create(Path.Combine(aFolderName, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose).Dispose();
                } catch (Exception) {
                    isWriteable = false;
                }
            }
            return isWriteable;
        }

        /// <summary>
        /// Maps a path under ProgramData\gartetix32 or under the Windows folder to its UAC
        /// VirtualStore copy when that copy contains aFilename; otherwise the input comes back
        /// unchanged.
        /// </summary>
        public static string CheckVirtualStorePath(string aPathToCheck, string aFilename) {
            // Null, empty or whitespace arguments skip all mapping, and the path comes back as
            // given.
            if (!string.IsNullOrWhiteSpace(aPathToCheck) && !string.IsNullOrWhiteSpace(aFilename)) {
                // Lower-casing makes the substring tests ignore case; when nothing matches, the
                // original casing is returned.
                var pathToCheck = aPathToCheck.ToLower();
                if (pathToCheck.Contains("programdata\\gartetix32\\")) {
                    if (pathToCheck.EndsWith("\\")) {
                        pathToCheck = pathToCheck.Substring(0, pathToCheck.LastIndexOf('\\'));
                    }
                    // Only the last path segment is compared, so "c:\programdata\gartetix32\data\"
                    // gives "data".
                    var lookingFor = pathToCheck.Substring(pathToCheck.LastIndexOf('\\')+1);
                    var wantedPath = @"programdata\gartetix32\" + lookingFor;
                    string candidatePath = null;
                    // This is the per-user VirtualStore folder under local application data, where
                    // UAC puts writes redirected from protected folders.
                    string virtualStoreRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\VirtualStore";
                    if (Directory.Exists(virtualStoreRoot)) {
                        // Searches the whole VirtualStore tree. An inaccessible subfolder throws
                        // out of the method.
                        foreach (var testPath in Directory.GetDirectories(virtualStoreRoot, "*.*", System.IO.SearchOption.AllDirectories)) {
                            if (testPath.ToLower().Contains("programdata\\gartetix32")) {
                                // Rebuilds the programdata\gartetix32\<last segment> form from the
                                // candidate's last segment. A
                                // VirtualStore\ProgramData\gartetix32\Data folder therefore
                                // matches a wanted path ending in data, and so would a deeper
                                // folder also named Data.
                                candidatePath = @"programdata\gartetix32\" + testPath.Substring(testPath.LastIndexOf('\\')+1).ToLower();
                                if (wantedPath == candidatePath) {
                                    if (File.Exists(Path.Combine(testPath, aFilename))) {
                                        return testPath;
                                    }

                                }
                            }
                        }
                    }
                } else if (pathToCheck.Contains(Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLower())) {
                    // For paths under the Windows folder, only the top VirtualStore\Windows folder
                    // is checked, whatever subfolder the input named.
                    string virtualStoreWindows = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"VirtualStore\Windows");
                    if (Directory.Exists(virtualStoreWindows) && File.Exists(Path.Combine(virtualStoreWindows, aFilename))) {
                        return virtualStoreWindows;
                    }
                }
            }

            return aPathToCheck;
        }


        #endregion

        #region OPERATINGSYSTEM

        /// <summary>
        /// True when the App Paths entry for OUTLOOK.EXE exists and its Path value followed by
        /// Outlook.exe names an existing file. The file name is appended directly, so Path must end
        /// with a backslash.
        /// </summary>
        public static bool OutlookInstalled() {
            using Microsoft.Win32.RegistryKey Rkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\Currentversion\App paths\OUTLOOK.EXE");
            if (Rkey != null)
            {
                // A missing Path value concatenates as empty, which leaves just Outlook.exe;
                // File.Exists then resolves that against the current directory.
                string Checkpath = (string)Rkey.GetValue("Path") + "Outlook.exe";
                if (Checkpath != null)
                    return File.Exists(Checkpath);
            }
            return false;
        }
        /// <summary>
        /// Maps the major.minor of Environment.OSVersion to a small code: 10.0 gives 1, 6.3 gives
        /// 2, and so on down to 5.0, which gives 8; any other version gives 0. For example,
        /// 6.1.7601 forms "6.1" and gives 4. The code is computed once and then served from
        /// _operatingSystem.
        /// </summary>
        public static int GetOperatingSystem()
        {
            if (!_operatingSystem.HasValue)
            {
                OperatingSystem o = Environment.OSVersion;
                string versionNumber = (o.Version.Major.ToString() + "." + o.Version.Minor.ToString());
                // Set before the switch so that unlisted versions keep 0.
                _operatingSystem = 0;
                switch (versionNumber)
                {
                    case "6.3":
                        _operatingSystem = 2; //"Windows 8.1");
                        break;
                    case "6.2":
                        _operatingSystem = 3; //"Windows 8");
                        break;
                    case "6.1":
                        _operatingSystem = 4; //"Windows 7");
                        break;
                    case "6.0":
                        _operatingSystem = 5; //"Windows Vista");
                        break;
                    case "5.2":
                        _operatingSystem = 6; //"Windows XP");
                        break;
                    case "5.1":
                        _operatingSystem = 7; //"Windows XP");
                        break;
                    case "5.0":
                        _operatingSystem = 8; //"Windows 2000");
                        break;
                    case "10.0":
                        _operatingSystem = 1; //"Windows 10");
                        break;
                }
            }

            return _operatingSystem.Value;
        }

        /// <summary>
        /// Same App Paths check as OutlookInstalled, for GrpWise.exe.
        /// </summary>
        public static bool GroupWiseInstalled() {
            using Microsoft.Win32.RegistryKey Rkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\Currentversion\App paths\GrpWise.exe");
            if (Rkey != null)
            {
                string Checkpath = (string)Rkey.GetValue("Path") + "GrpWise.exe";
                if (Checkpath != null)
                    return File.Exists(Checkpath);
            }
            return false;
        }
        /// <summary>
        /// Same App Paths check as OutlookInstalled, for notes.exe.
        /// </summary>
        public static bool IBMLotusInstalled() {
            using Microsoft.Win32.RegistryKey Rkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\Currentversion\App paths\notes.exe");
            if (Rkey != null)
            {
                string Checkpath = (string)Rkey.GetValue("Path") + "notes.exe";
                if (Checkpath != null)
                    return File.Exists(Checkpath);
            }
            return false;
        }

        /// <summary>
        /// Version of the entry assembly, the executable the process was started from.
        /// </summary>
        public static Version GetRunningVersion() {
            return Assembly.GetEntryAssembly().GetName().Version;
        }

        public static string GetRunningAppName() {
            return Assembly.GetEntryAssembly().GetName().Name;
        }

        /// <summary>
        /// Calls GetName once for both parts, which the two methods above would each do separately.
        /// </summary>
        public static Tuple<string, Version> GetRunningVersionAndName() {
            var assmName = Assembly.GetEntryAssembly().GetName();
            return new Tuple<string, Version>(assmName.Name, assmName.Version);
        }

        /// <summary>
        /// Returns 0 both for a missing file and for an empty one.
        /// </summary>
        public static long GetFileSize(string aFileName) {
            if (File.Exists(aFileName)) {
                FileInfo fileInf = new FileInfo(aFileName);
                return fileInf.Length;
            }
            return 0;
        }

        /// <summary>
        /// Maps letter and digit keys to their uppercase characters, so Keys.C gives 'A' + 2 = 'C'.
        /// Every other key, including the numpad digits, gives '\0'.
        /// </summary>
        public static char KeyCodeToChar(Keys aKeyCode)
        {
            char chr = '\0';

            if (aKeyCode >= Keys.A && aKeyCode <= Keys.Z) // A to Z
                chr = (char)('A' + (aKeyCode - Keys.A));
            else if (aKeyCode >= Keys.D0 && aKeyCode <= Keys.D9) // 0 to 9
                chr = (char)('0' + (aKeyCode - Keys.D0));
            return chr;
        }

        /// <summary>
        /// Gives an empty string when the host has no IPv4 address, as LocalIPAddress does.
        /// </summary>
        public static string GetLocalIPAddress() => SystemInfo.LocalIPAddress();

        /// <summary>
        /// Returns the Name of the first Win32_Processor instance, or Unknown when the query yields
        /// none.
        /// </summary>
        public static string GetProcessorName() {
            using ManagementObjectSearcher mos = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_Processor");
            using var results = mos.Get();
            foreach (var result in results) {
                return result["Name"].ToString();
            }
            return "Unknown";
        }
        /// <summary>
        /// Binds directly to the Win32_ComputerSystem instance keyed by the machine name. When its
        /// Workgroup is null, it falls back to the DNS domain name, and to an empty string when
        /// that is blank too.
        /// </summary>
        public static string GetWorkGroup() {
            using ManagementObject mo = new ManagementObject(string.Format("Win32_ComputerSystem.Name='{0}'", Environment.MachineName));
            object workGroup = mo["Workgroup"];
            if (workGroup != null) {
                return workGroup.ToString();
            }
            string domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            if (!string.IsNullOrWhiteSpace(domainName)) {
                return domainName;
            }
            return "";
        }

        /// <summary>
        /// A missing key or value gives null, as SystemInfo.getIEVersion does.
        /// </summary>
        public static string GetIEVersion() => SystemInfo.getIEVersion();

        /// <summary>
        /// Sets PreferredView under the Word options key of the given Office version to 0 and
        /// returns the value it replaced. It returns "0" when the value was already 0 or missing,
        /// or when the key or version could not be found. For version 16.0 the key is
        /// Software\Microsoft\Office\16.0\Word\Options.
        /// </summary>
        public static string CheckAndSetMSWord_PreferredView(string aWordVersion = null) {
            string retPreferredView = "0";
            if (string.IsNullOrWhiteSpace(aWordVersion)) {
                aWordVersion = SystemInfo.GetCurrentMSWord_Version();
            }
            if(!string.IsNullOrWhiteSpace(aWordVersion)) {
                var subRegistryKeyWordVersion = string.Format("Software\\Microsoft\\Office\\{0}\\Word\\Options", aWordVersion);
                // The key is opened for writing, so missing write access throws here rather than
                // returning null.
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(subRegistryKeyWordVersion, true)) {
                    if (rk != null && rk.GetValue("PreferredView") != null && rk.GetValue("PreferredView").ToString() != "0") {
                        retPreferredView = rk.GetValue("PreferredView").ToString();
                        // SetValue with a string writes REG_SZ, whatever type the value had
                        // before.
                        rk.SetValue("PreferredView", "0");
                    }
                }
            }
            return retPreferredView;
        }

        /// <summary>
        /// Writes aPreferredViewValue as a string under the same key. When the key is missing,
        /// nothing is created.
        /// </summary>
        public static void SetMSWord_PreferredView(string aPreferredViewValue, string aWordVersion = null) {
            if (string.IsNullOrWhiteSpace(aWordVersion)) {
                aWordVersion = SystemInfo.GetCurrentMSWord_Version();
            }
            if (!string.IsNullOrWhiteSpace(aWordVersion)) {
                var subRegistryKeyWordVersion = string.Format("Software\\Microsoft\\Office\\{0}\\Word\\Options", aWordVersion);
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(subRegistryKeyWordVersion, true)) {
                    if (rk != null) {
                        rk.SetValue("PreferredView", aPreferredViewValue);
                    }
                }
            }
        }

        #endregion

    }

    /// <summary>
    /// Exposes SendMessage, which blocks until the target window has handled the message and
    /// returns that window's result.
    /// </summary>
    public static class Win32API
    {
        const string USER32 = "user32.dll";

        [DllImport(USER32)]
        public static extern IntPtr SendMessage(IntPtr hWnd, System.UInt32 Msg, IntPtr wParam, IntPtr lParam);

    }
}
