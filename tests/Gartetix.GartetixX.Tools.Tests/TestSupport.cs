using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace Gartetix.GartetixX.Tools.Tests
{
    /// <summary>
    /// Tests that use the clipboard, forms or the shared gartetixX temp folder run one at a time.
    /// </summary>
    [CollectionDefinition("Windows Forms", DisableParallelization = true)]
    public class WindowsFormsCollection
    {
    }

    internal static class TestSupport
    {
        public static readonly string OutputFolder = Path.GetDirectoryName(typeof(TestSupport).Assembly.Location);

        public static readonly string TestDataFolder = Path.Combine(OutputFolder, "TestData");

        private static readonly string _staticLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "gartetixX", "GartetixX.log");

        /// <summary>
        /// What ErrorLogger.StaticLogger wrote while aAction ran.
        /// </summary>
        public static string LogDuring(Action aAction)
        {
            long start = File.Exists(_staticLogPath) ? new FileInfo(_staticLogPath).Length : 0;
            aAction();
            using (var stream = new FileStream(_staticLogPath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = start;
                return new StreamReader(stream).ReadToEnd();
            }
        }

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string aFileName, int aFlags);

        /// <summary>
        /// Magick.NET's native library carries its own copy of GLib, which aborts the process when
        /// it is first loaded after libgdiplus has loaded the system's. Loading libgdiplus first and
        /// then Magick.NET's library with RTLD_NOW | RTLD_DEEPBIND keeps the two apart; Mono's own
        /// load later finds it loaded.
        /// </summary>
        public static void LoadMagickNativeBesideGdiPlus()
        {
            new Bitmap(1, 1).Dispose();
            string architecture = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
            dlopen(Path.Combine(OutputFolder, "libMagick.Native-Q8-" + architecture + ".dll.so"), 0x2 | 0x8);
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "gartetix-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static byte[] PngBytes(int aWidth, int aHeight)
        {
            using (var bitmap = new Bitmap(aWidth, aHeight))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A FILEGROUPDESCRIPTORW: the count, then per file 72 bytes of fields and a WCHAR[260] name.
        /// </summary>
        public static MemoryStream FileGroupDescriptor(params string[] aFileNames)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write((uint)aFileNames.Length);
            foreach (string fileName in aFileNames)
            {
                writer.Write(new byte[72]);
                byte[] name = new byte[520];
                Encoding.Unicode.GetBytes(fileName, 0, fileName.Length, name, 0);
                writer.Write(name);
            }
            stream.Position = 0;
            return stream;
        }
    }
}
