/*
 * Tests FileTools, IniTools, XmlTools and SystemTools against real folders and files. Most tests
 * work in a fresh folder from NewFolder, so they do not collide with one another. TempFolderTests
 * instead works on the shared gartetixX folder under the system temp path and empties it. The
 * cache test writes under the application data path and deletes its own user folders at the end.
 * One ini test sets the static IniTools.OverrideIniPath, which then stays set for later code in
 * the same process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;
using static Gartetix.GartetixX.Tools.Tests.TestSupport;

namespace Gartetix.GartetixX.Tools.Tests
{
    /// <summary>
    /// Belonging to the "Windows Forms" collection keeps xUnit from running these tests in parallel
    /// with FormsTests or with each other.
    /// </summary>
    [Collection("Windows Forms")]
    public class TempFolderTests
    {
        /// <summary>
        /// Root of every folder that CreateGartetixXTempFolder makes and that ClearOutTempFolder
        /// empties.
        /// </summary>
        private static readonly string _gartetixXTemp = Path.Combine(Path.GetTempPath(), "gartetixX");

        [Fact]
        public void CreateGartetixXTempFolder_MakesFreshFolderAndNamesFile()
        {
            // Gives a file path inside a new subfolder of gartetixX/Images. With false, the file
            // keeps the given name but takes the new extension: "Bericht 2021.doc" with "txt"
            // gives "Bericht 2021.txt". With true, the name is random. The folder is created but
            // the file is not.
            string named = FileTools.CreateGartetixXTempFolder("Images", false, "txt", "Bericht 2021.doc");
            string random = FileTools.CreateGartetixXTempFolder("Images", true, "png", "ignored.doc");
            // Called without arguments, it makes a fresh folder directly under gartetixX and
            // returns that folder.
            string folder = FileTools.CreateGartetixXTempFolder();

            Assert.Equal("Bericht 2021.txt", Path.GetFileName(named));
            Assert.Equal(Path.Combine(_gartetixXTemp, "Images"), Path.GetDirectoryName(Path.GetDirectoryName(named)));
            Assert.True(Directory.Exists(Path.GetDirectoryName(named)));
            Assert.False(File.Exists(named));
            Assert.Equal(".png", Path.GetExtension(random));
            Assert.NotEqual("ignored", Path.GetFileNameWithoutExtension(random));
            Assert.NotEqual(Path.GetDirectoryName(named), Path.GetDirectoryName(random));
            Assert.Equal(_gartetixXTemp, Path.GetDirectoryName(folder));
            Assert.True(Directory.Exists(folder));
        }

        [Fact]
        public void ClearOutTempFolders_DeleteGartetixXTempContent()
        {
            string image = FileTools.CreateGartetixXTempFolder("Images", true, "png");
            File.WriteAllText(image, "x");
            // ClearOutTempImageFolder removes the whole Images folder, not just its files.
            FileTools.ClearOutTempImageFolder();
            Assert.False(Directory.Exists(Path.Combine(_gartetixXTemp, "Images")));

            string folder = FileTools.CreateGartetixXTempFolder("Documents");
            File.WriteAllText(Path.Combine(_gartetixXTemp, "loose.txt"), "x");
            // ClearOutTempFolder removes both subfolders and loose files under gartetixX. It
            // returns a level, source and message tuple instead of writing the log itself.
            var result = FileTools.ClearOutTempFolder();

            Assert.Equal(new Tuple<string, string, string>("Info", "FileTools.ClearOutTempFolder()", "Temp Folder cleared."), result);
            Assert.Empty(Directory.EnumerateFileSystemEntries(_gartetixXTemp));
        }
    }

    public class FileTests
    {
        private readonly string _folder = NewFolder();

        [Fact]
        public void CacheFolders_AreCreatedAndFound()
        {
            // A random user number keeps this test off cache folders that may already exist.
            int user = new Random().Next(100000, 999999);

            Assert.False(FileTools.CheckIfCacheFolderExists(3, user, "Docs", out string path, "Sub"));
            Assert.True(FileTools.CreateGartetixXCacheFolder(3, user, "Docs", "Sub"));
            Assert.True(FileTools.CheckIfCacheFolderExists(3, user, "Docs", out path, "Sub"));
            // Cache paths take the form gartetixXcache/mandate_<m>/user_<u>/<folder>/<subfolder>
            // under GetAppDataPath.
            Assert.Equal(Path.Combine(FileTools.GetAppDataPath(), "gartetixXcache", "mandate_3", "user_" + user, "Docs", "Sub"), path);
            // A null mandate is stored under mandate_0.
            Assert.True(FileTools.CreateGartetixXCacheFolder(null, user, "Docs"));
            Assert.True(FileTools.CheckIfCacheFolderExists(null, user, "Docs", out path));
            Assert.EndsWith(Path.Combine("mandate_0", "user_" + user, "Docs"), path);

            Directory.Delete(Path.Combine(FileTools.GetAppDataPath(), "gartetixXcache", "mandate_3", "user_" + user), true);
            Directory.Delete(Path.Combine(FileTools.GetAppDataPath(), "gartetixXcache", "mandate_0", "user_" + user), true);
        }

        [Fact]
        public void FileAndPathChecks()
        {
            // Returns true for a single image path. The check here accepts the extension in upper
            // case and hands back only the file name.
            Assert.True(FileTools.CheckFilePathForImage(new[] { Path.Combine(_folder, "IMG_1.HEIC") }, out string fileName));
            Assert.Equal("IMG_1.HEIC", fileName);
            Assert.False(FileTools.CheckFilePathForImage(new[] { "brief.docx" }, out fileName));
            // More than one path gives null rather than false, and the out name is empty.
            Assert.Null(FileTools.CheckFilePathForImage(new[] { "a.png", "b.png" }, out fileName));
            Assert.Equal(string.Empty, fileName);

            Assert.True(FileTools.IsUNCPath(@"\\server\share\file.txt"));
            Assert.False(FileTools.IsUNCPath(Path.Combine(_folder, "file.txt")));

            string old = Path.Combine(_folder, "old.log"), fresh = Path.Combine(_folder, "fresh.log");
            File.WriteAllText(old, "");
            File.WriteAllText(fresh, "");
            // Only the file dated eight days back is older than the seven-day limit, so just that
            // one is listed.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-8));
            Assert.Equal(new[] { old }, FileTools.EnumerateAllFilesOlderThan(TimeSpan.FromDays(7), _folder, "*.log"));

            string project = Directory.CreateDirectory(Path.Combine(_folder, "src", "Project")).FullName;
            File.WriteAllText(Path.Combine(_folder, "Tools.sln"), "");
            // Searches upward from src/Project until a folder holding a .sln file is found. From
            // the root, nothing is found and null comes back.
            Assert.Equal(_folder, FileTools.TryGetSolutionDirectoryInfo(project).FullName);
            Assert.Null(FileTools.TryGetSolutionDirectoryInfo("/"));

            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FileTools.GetLocalAppDataPath());
        }

        [Fact]
        public void Ini_WritesReadsAndRemovesInCodePage1252()
        {
            string ini = Path.Combine(_folder, "settings.ini");

            Assert.True(IniTools.INIWrite("Adresse", "Land", "Österreich", ini));
            // Writing the same key again replaces its value. Section and key are then found
            // whatever their case.
            Assert.True(IniTools.INIWrite("Adresse", "Land", "Schweiz", ini));
            Assert.True(IniTools.INIWrite("Pfad", "PoolPfad", "/srv/pool", ini));
            Assert.Equal("Schweiz", IniTools.INIRead("ADRESSE", "land", "-", ini));
            Assert.True(IniTools.INIWrite("Adresse", "Land", "Österreich", ini));
            // Checks that the value was written as a single code page 1252 byte for Ö rather than
            // as UTF-8.
            Assert.Contains((byte)0xD6, File.ReadAllBytes(ini));
            Assert.Equal("Österreich", IniTools.INIRead("Adresse", "Land", "-", ini));
            Assert.Equal("-", IniTools.INIRead("Adresse", "Ort", "-", ini));
            Assert.Equal("-", IniTools.INIRead("Fehlt", "Land", "-", ini));

            // Removing a section leaves the other sections of the file untouched.
            Assert.True(IniTools.INIRemoveSection("Adresse", ini));
            Assert.Equal("-", IniTools.INIRead("Adresse", "Land", "-", ini));
            Assert.Equal("/srv/pool", IniTools.INIRead("Pfad", "PoolPfad", "-", ini));
            // An empty file path makes INIWrite return false.
            Assert.False(IniTools.INIWrite("Adresse", "Land", "x", ""));
        }

        [Fact]
        public void IniRead_WithoutFileReadsGartetix60IniOfSettingsFolder()
        {
            File.WriteAllText(Path.Combine(_folder, "gartetix60.ini"), "[Pfad]\r\nPoolPfad=/srv/pool\r\n");
            // With OverrideIniPath set, reads without a file name go to gartetix60.ini in that
            // folder. DbIniPath then gives the PoolPfad value from it.
            IniTools.OverrideIniPath = _folder;

            Assert.Equal("/srv/pool", IniTools.INIRead("Pfad", "PoolPfad", "-"));
            Assert.Equal("/srv/pool", IniTools.DbIniPath);
            Assert.Equal(_folder, IniTools.IniPath);
        }

        [Fact]
        public void ErrorLogger_LogsFailedIniRemoveSectionWithException()
        {
            string missing = Path.Combine(_folder, "missing.ini");

            string log = LogDuring(() => Assert.False(IniTools.INIRemoveSection("Adresse", missing)));

            // The log may hold other lines, so the one naming the missing file is picked out.
            string line = log.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Single(l => l.Contains(missing));
            // The line must hold a timestamp with milliseconds, then the level, the source, the
            // message and the exception, separated by tabs. The level may be written in either
            // casing.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}\tE(RROR|rror)\tIniTools.INIRemoveSection\tError while trying to remove Ini-Section: Adresse\tSystem.Exception: IniFile not found at " + System.Text.RegularExpressions.Regex.Escape(missing), line);
        }

        [Fact]
        public void CreateXmlFile_WritesTemplateTree()
        {
            string path = Path.Combine(_folder, "export.xml");
            // Arguments are the name, the text, a comment, and the attributes as name and value
            // pairs. SubNodes become child elements.
            var node = new XmlNodeTemplate("Mandant Name", "Anna", "Hauptmandant", new List<Tuple<string, string>> { Tuple.Create("id", "7") })
            {
                SubNodes = new List<XmlNodeTemplate> { new XmlNodeTemplate("Ort", "Wien") }
            };

            XmlTools.CreateXmlFile("Gartetix Export", new List<XmlNodeTemplate> { node }, path);

            XDocument document = XDocument.Load(path);
            Assert.Equal("yes", document.Declaration.Standalone);
            // Spaces are dropped from element names: "Gartetix Export" becomes GartetixExport and
            // "Mandant Name" becomes MandantName.
            Assert.Equal("GartetixExport", document.Root.Name.LocalName);
            XElement mandant = document.Root.Element("MandantName");
            Assert.Equal("7", mandant.Attribute("id").Value);
            Assert.Equal("Hauptmandant", mandant.Nodes().OfType<XComment>().Single().Value);
            Assert.Equal("Wien", mandant.Element("Ort").Value);
            // The node's own text is the first text node, placed ahead of its comment and child
            // element.
            Assert.Equal("Anna", mandant.Nodes().OfType<XText>().First().Value);
        }

        [Fact]
        public void FileCopy_CopiesAndOverwritesOnlyWhenAsked()
        {
            string source = Path.Combine(_folder, "source.bin"), destination = Path.Combine(_folder, "destination.bin");
            // 200000 bytes counting 0 to 255 over and over, so both content and order are checked.
            byte[] contents = Enumerable.Range(0, 200000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(source, contents);

            SystemTools.FileCopy(source, destination, false);
            Assert.Equal(contents, File.ReadAllBytes(destination));
            Assert.Equal(200000, SystemTools.GetFileSize(destination));

            File.WriteAllText(destination, "behalten");
            // Without overwrite, an existing destination throws IOException and keeps its content.
            Assert.Throws<IOException>(() => SystemTools.FileCopy(source, destination, false));
            Assert.Equal("behalten", File.ReadAllText(destination));

            SystemTools.FileCopy(source, destination, true);
            Assert.Equal(contents, File.ReadAllBytes(destination));
            // GetFileSize returns 0 for a missing file.
            Assert.Equal(0, SystemTools.GetFileSize(Path.Combine(_folder, "missing.bin")));
        }
    }
}
