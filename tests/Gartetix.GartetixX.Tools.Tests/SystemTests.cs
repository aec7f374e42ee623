/*
 * Tests SystemTools, SystemInfo, InternetTools and WindowsUserTools against live processes, a
 * local HTTP listener and the registry. RunExample starts ToolsExample.exe and returns its exit
 * code and output, which the command line test checks line by line. The registry test creates keys
 * under the machine, classes and user roots, and its finally block deletes them whether or not an
 * assert failed. Under Mono, processes and user calls behave as the inline comments describe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static Gartetix.GartetixX.Tools.Tests.TestSupport;

namespace Gartetix.GartetixX.Tools.Tests
{
    public class SystemTests
    {
        private readonly string _folder = NewFolder();

        /// <summary>
        /// Returns the exit code together with all of standard output. The output is read to the
        /// end before WaitForExit, so a full pipe cannot block the child process.
        /// </summary>
        private static Tuple<int, string> RunExample(string aArguments)
        {
            var start = new ProcessStartInfo(Path.Combine(OutputFolder, "ToolsExample.exe"), aArguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process example = Process.Start(start))
            {
                string output = example.StandardOutput.ReadToEnd();
                example.WaitForExit();
                return Tuple.Create(example.ExitCode, output);
            }
        }

        [Fact]
        public void Example_ParsesGartetixXCommandLine()
        {
            string settings = Directory.CreateDirectory(Path.Combine(_folder, "my settings")).FullName;
            File.WriteAllText(Path.Combine(settings, "gartetix60.ini"), "[Pfad]\r\nPoolPfad=/srv/pool\r\n");

            // Takes the settings folder as ini=<folder> or as -e <folder>, the licence path after
            // -l, and jobs separated by ';', which are printed joined by ", ". The folder name
            // holds a space, so the path must survive with it.
            var run = RunExample("ini=" + settings + " -l /tmp/lic.txt -j a;b");

            Assert.Equal(0, run.Item1);
            Assert.Equal(string.Join(Environment.NewLine, "Program: ToolsExample 1.0.0.0", "IniFilePath: " + Path.Combine(settings, "gartetix60.ini"), "LicencePath: /tmp/lic.txt", "Jobs: a, b", "PoolPfad: /srv/pool", ""), run.Item2);

            run = RunExample("-e " + settings + " -j a;b -n");
            Assert.Contains("IniFilePath: " + Path.Combine(settings, "gartetix60.ini") + Environment.NewLine + "LicencePath: " + Environment.NewLine + "Jobs: a, b" + Environment.NewLine, run.Item2);

            // A settings folder without gartetix60.ini still exits with 0. The licence path and
            // PoolPfad are then printed empty.
            run = RunExample("-j a -e " + _folder);
            Assert.Equal(0, run.Item1);
            Assert.Contains("LicencePath: " + Environment.NewLine + "Jobs: a" + Environment.NewLine + "PoolPfad: " + Environment.NewLine, run.Item2);

            // Without a settings folder, the program exits with 1.
            Assert.Equal(1, RunExample("-l /tmp/lic.txt -j a;b").Item1);
        }

        [Fact]
        public async Task CheckForInternetConnection_TrueOnlyWhenUrlAnswers()
        {
            // Gets a free loopback port, as in SqlServerStandIn, so the listener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();

            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                // Answers exactly one request with a two-byte body, so the check is true only
                // while the listener serves.
                Task answer = Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    context.Response.OutputStream.Write(new byte[] { 0x4F, 0x4B }, 0, 2);
                    context.Response.Close();
                });
                Assert.True(InternetTools.CheckForInternetConnection(url));
                await answer;
            }

            // After the listener is disposed the same URL gets no answer. A string that is not a
            // URL also gives false rather than an exception.
            Assert.False(InternetTools.CheckForInternetConnection(url));
            Assert.False(InternetTools.CheckForInternetConnection("keine Adresse"));
        }

        [Fact]
        public void Processes_AreStartedFoundAndKilled()
        {
            // A random name with sleep copied under it gives a process that no other test or
            // program shares.
            string name = "gtxsleep" + new Random().Next(1000, 9999);
            File.Copy("/bin/sleep", Path.Combine(_folder, name + ".exe"));
            Assert.False(SystemTools.IsProcessOpen(name));

            // Mono has no user32 window calls, so the bringing to front after the start is logged and
            // the result is null; the process runs all the same.
            SystemTools.OpenProcessIfNotRunning(name, _folder, false, true, "30");
            Assert.True(SystemTools.IsProcessOpen(name));
            // Once the process runs, it is not started again and null comes back, whether the name
            // is given with ".exe" or without, so only one process exists.
            Assert.Null(SystemTools.OpenProcessIfNotRunning(name, _folder, false, false, "30"));
            Assert.Null(SystemTools.OpenProcessIfNotRunning(name + ".exe", _folder, false, false, "30"));
            Assert.Single(Process.GetProcessesByName(name));

            Assert.True(SystemTools.KillProcessByName(name));
            // The second kill finds no process and returns false.
            Assert.False(SystemTools.KillProcessByName(name));

            using (Process process = Process.Start(Path.Combine(_folder, name + ".exe"), "30"))
            {
                Assert.True(SystemTools.KillProcessById(process.Id));
                Assert.True(process.WaitForExit(5000));
            }
        }

        [Fact]
        public void Registry_FindsInstalledProgramsAndWordSettings()
        {
            const string outlookKey = @"Software\Microsoft\Windows\Currentversion\App paths\OUTLOOK.EXE", ieKey = @"Software\Microsoft\Internet Explorer", cpuKey = @"Hardware\Description\System\CentralProcessor\0", optionsKey = @"Software\Microsoft\Office\16.0\Word\Options";
            try
            {
                Assert.False(SystemTools.OutlookInstalled());
                Registry.LocalMachine.CreateSubKey(outlookKey).SetValue("Path", _folder + "/");
                // The Path value alone is not enough; the folder must also hold Outlook.exe.
                Assert.False(SystemTools.OutlookInstalled());
                File.WriteAllText(Path.Combine(_folder, "Outlook.exe"), "");
                Assert.True(SystemTools.OutlookInstalled());

                Registry.LocalMachine.CreateSubKey(ieKey).SetValue("Version", "11.0.19041");
                Assert.Equal("11.0.19041", SystemTools.GetIEVersion());
                Assert.Equal("11.0.19041", SystemInfo.getIEVersion());

                Assert.Null(SystemInfo.getProcessorInfo());
                Registry.LocalMachine.CreateSubKey(cpuKey).SetValue("ProcessorNameString", "Gartetix CPU");
                Assert.Equal("Gartetix CPU", SystemInfo.getProcessorInfo());

                Assert.False(SystemInfo.CheckForMSWord());
                // While no Word version is registered, the call reports "0".
                Assert.Equal("0", SystemTools.CheckAndSetMSWord_PreferredView());
                Registry.ClassesRoot.CreateSubKey(@"Word.Application\CurVer").SetValue("", "Word.Application.16");
                Registry.CurrentUser.CreateSubKey(optionsKey).SetValue("PreferredView", "2");
                Assert.True(SystemInfo.CheckForMSWord());
                // The CurVer value Word.Application.16 gives the version "16.0".
                Assert.Equal("16.0", SystemInfo.GetCurrentMSWord_Version());
                // Returns the PreferredView that was stored before and then sets it to "0". A
                // second call, here given the version directly, therefore reports "0".
                Assert.Equal("2", SystemTools.CheckAndSetMSWord_PreferredView());
                Assert.Equal("0", Registry.CurrentUser.OpenSubKey(optionsKey).GetValue("PreferredView"));
                Assert.Equal("0", SystemTools.CheckAndSetMSWord_PreferredView("16.0"));
                SystemTools.SetMSWord_PreferredView("2");
                Assert.Equal("2", Registry.CurrentUser.OpenSubKey(optionsKey).GetValue("PreferredView"));
            }
            finally
            {
                // false lets a delete skip a key that was never created.
                Registry.LocalMachine.DeleteSubKeyTree(outlookKey, false);
                Registry.LocalMachine.DeleteSubKeyTree(ieKey, false);
                Registry.LocalMachine.DeleteSubKeyTree(cpuKey, false);
                Registry.ClassesRoot.DeleteSubKeyTree("Word.Application", false);
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Office\16.0", false);
            }
        }

        [Fact]
        public void RunningProgramAndMachineFacts()
        {
            int operatingSystem = SystemTools.GetOperatingSystem();
            // The code stays in 0 to 8 and is the same on repeated calls.
            Assert.InRange(operatingSystem, 0, 8);
            Assert.Equal(operatingSystem, SystemTools.GetOperatingSystem());

            Assert.Equal('G', SystemTools.KeyCodeToChar(Keys.G));
            Assert.Equal('7', SystemTools.KeyCodeToChar(Keys.D7));
            // Letters and the digit row map to their characters, while a numpad key gives '\0'.
            Assert.Equal('\0', SystemTools.KeyCodeToChar(Keys.NumPad7));

            string address = SystemInfo.LocalIPAddress();
            // The reported local address is IPv4, and both helpers give the same one.
            Assert.Equal(AddressFamily.InterNetwork, IPAddress.Parse(address).AddressFamily);
            Assert.Equal(address, SystemTools.GetLocalIPAddress());

            Assert.True(SystemTools.IsFolderWriteable(_folder));
            Assert.False(SystemTools.IsFolderWriteable("/proc"));
            Assert.Equal(Environment.UserName, SystemInfo.getCurrentLoggedInUser());
            // Here both paths come back unchanged, including a ProgramData path.
            Assert.Equal(_folder, SystemTools.CheckVirtualStorePath(_folder, "gartetix60.ini"));
            Assert.Equal(@"C:\ProgramData\gartetix32\Data\", SystemTools.CheckVirtualStorePath(@"C:\ProgramData\gartetix32\Data\", "gartetix60.ini"));
        }

        [Fact]
        public void CheckOnWebRemoteDesktopPath_FindsNoTransferFolderAndNamesMissingDownloads()
        {
            // With no remote desktop folder present the result is false, and Item3 names the last
            // Downloads path that was checked.
            var result = SystemInfo.CheckOnWebRemoteDesktopPath();
            Assert.False(result.Item1);
            Assert.Equal(@"\\tsclient\Unité virtuelle du Bureau à distance\Chargements", result.Item3);

            // Here a backslash is a plain character of a name, so this folder stands where the
            // check looks for the German Uploads folder.
            string uploads = @"\\tsclient\Virtuelles Remotedesktop-Laufwerk\Uploads";
            Directory.CreateDirectory(uploads);
            try
            {
                string log = LogDuring(() => Assert.False(SystemInfo.CheckOnWebRemoteDesktopPath().Item1));
                // When the Uploads folder is found without its Downloads partner, the result is
                // still false and the log names both paths.
                Assert.Contains("Uploads-Path " + uploads + " was found successfull but Downloads-Path " + @"\\tsclient\Virtuelles Remotedesktop-Laufwerk\Downloads not available!", log);
            }
            finally
            {
                Directory.Delete(uploads);
            }
        }

        [Fact]
        public void CheckUserIsInGroup_AsksTheCurrentUsersToken()
        {
            // Mono binds a direct call by reading the signature of every overload of that name,
            // and one of them takes a PrincipalContext, whose assembly Mono lacks; reflection finds
            // this overload alone.
            Func<string, bool> checkUserIsInGroup = (Func<string, bool>)Delegate.CreateDelegate(typeof(Func<string, bool>), typeof(WindowsUserTools).GetMethod("CheckUserIsInGroup", new[] { typeof(string) }));

            // The current user's own name counts as a group of its token, while an unknown name
            // does not. A blank name returns false and logs "GroupName Empty".
            Assert.True(checkUserIsInGroup(Environment.UserName));
            Assert.False(checkUserIsInGroup("gartetix-keine-gruppe"));
            string log = LogDuring(() => Assert.False(checkUserIsInGroup(" ")));
            Assert.Contains("GroupName Empty", log);
        }
    }
}
