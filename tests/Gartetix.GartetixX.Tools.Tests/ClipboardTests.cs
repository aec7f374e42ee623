/*
 * Checks ClipboardManager and OutlookDataObject against the Windows clipboard. Each test puts a
 * file drop list, a virtual file (a FileGroupDescriptorW naming it plus its FileContents) or text
 * on the clipboard, then checks what ClipboardManager returns. Tests in one xUnit collection never
 * run in parallel, so sharing the "Windows Forms" collection keeps them from overwriting each
 * other's clipboard. MailDataObject and ByteStream hand out one IStream per index, as a mail
 * client's data object does, so OutlookDataObject can be checked without a mail client.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows.Forms;
using Xunit;
using static Gartetix.GartetixX.Tools.Tests.TestSupport;

namespace Gartetix.GartetixX.Tools.Tests
{
    [Collection("Windows Forms")]
    public class ClipboardTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test writes into a fresh folder of
        /// its own.
        /// </summary>
        private readonly string _folder = NewFolder();

        static ClipboardTests()
        {
            // A static constructor runs once, before the first test of this class creates an
            // instance.
            LoadMagickNativeBesideGdiPlus();
        }

        /// <summary>
        /// The default size of 8 gives the 8×8 bitmap that the TryGetBitmap tests expect.
        /// </summary>
        private string PngFile(string aName, int aSize = 8)
        {
            string path = Path.Combine(_folder, aName);
            File.WriteAllBytes(path, PngBytes(aSize, aSize));
            return path;
        }

        private static void SetFileDropList(params string[] aPaths)
        {
            var paths = new StringCollection();
            paths.AddRange(aPaths);
            Clipboard.SetFileDropList(paths);
        }

        /// <summary>
        /// Only the clipboard holds this file; nothing is written to disk, so ClipboardManager has
        /// to take the name from the descriptor and the bytes from FileContents.
        /// </summary>
        private static void SetVirtualFile(string aFileName, byte[] aContents)
        {
            var data = new DataObject();
            data.SetData("FileGroupDescriptorW", FileGroupDescriptor(aFileName));
            data.SetData("FileContents", new MemoryStream(aContents));
            Clipboard.SetDataObject(data);
        }

        [Fact]
        public void GetDataType_ClassesByFirstFileOrVirtualFile()
        {
            // notes.txt is never created, yet swapping the order gives Document, so the class
            // follows the first entry and is judged from its name; "photo.PNG" shows that an
            // upper-case extension still counts as an image.
            SetFileDropList(PngFile("photo.PNG"), Path.Combine(_folder, "notes.txt"));
            Assert.Equal(ClipboardFileType.Image, ClipboardManager.GetDataType());

            SetFileDropList(Path.Combine(_folder, "notes.txt"), PngFile("photo.png"));
            Assert.Equal(ClipboardFileType.Document, ClipboardManager.GetDataType());

            // For a virtual file, the descriptor's name decides: .pdf gives Document and .heic
            // gives Image.
            SetVirtualFile("report.pdf", new byte[] { 1, 2, 3 });
            Assert.Equal(ClipboardFileType.Document, ClipboardManager.GetDataType());

            SetVirtualFile("photo.heic", new byte[] { 1, 2, 3 });
            Assert.Equal(ClipboardFileType.Image, ClipboardManager.GetDataType());

            Clipboard.Clear();
            Assert.Equal(ClipboardFileType.Unknown, ClipboardManager.GetDataType());
        }

        [Fact]
        public void TryGetBitmap_ReadsDroppedImagesOfAnyExtensionCase()
        {
            string heic = Path.Combine(_folder, "IMG_0001.HEIC");
            File.Copy(Path.Combine(TestDataFolder, "sample.heic"), heic);
            string broken = Path.Combine(_folder, "broken.heic");
            File.WriteAllText(broken, "no picture");
            // Four entries go on the clipboard: an 8×8 PNG, a real 64×64 HEIC with an upper-case
            // extension, a .heic holding text, and a .txt that does not exist. Only the first two
            // may come back, in drop order, and the two bad entries must not make the call fail.
            SetFileDropList(PngFile("photo.png"), heic, broken, Path.Combine(_folder, "notes.txt"));

            var bitmaps = ClipboardManager.TryGetBitmap();

            Assert.Equal(new[] { new Size(8, 8), new Size(64, 64) }, bitmaps.Select(b => b.Size));
        }

        [Fact]
        public void TryGetBitmap_RejectsImageOver10MegabytesAndReadsVirtualImage()
        {
            string big = Path.Combine(_folder, "big.png");
            using (var stream = File.Create(big))
                stream.SetLength(10485761);
            SetFileDropList(PngFile("small.png"), big);
            // One file that is too big makes the whole call give null, even though small.png alone
            // would be read.
            Assert.Null(ClipboardManager.TryGetBitmap());

            SetVirtualFile("attachment.png", PngBytes(5, 7));
            Assert.Equal(new Size(5, 7), ClipboardManager.TryGetBitmap().Single().Size);

            SetVirtualFile("IMG_0003.heic", File.ReadAllBytes(Path.Combine(TestDataFolder, "sample.heic")));
            Assert.Equal(new Size(64, 64), ClipboardManager.TryGetBitmap().Single().Size);

            Clipboard.Clear();
            // An empty clipboard gives an empty result, not the null that the oversized file gave.
            Assert.Empty(ClipboardManager.TryGetBitmap());
        }

        [Fact]
        public void ConvertHeifToBitmap_ConvertsHeicAndGivesNullOtherwise()
        {
            Assert.Equal(new Size(64, 64), ClipboardManager.ConvertHeifToBitmap(Path.Combine(TestDataFolder, "sample.heic")).Size);
            // A missing file gives null. A file that exists but is no HEIF also gives null and
            // writes the logged message that LogDuring captures.
            Assert.Null(ClipboardManager.ConvertHeifToBitmap(Path.Combine(_folder, "missing.heic")));

            string notHeic = Path.Combine(_folder, "broken.heic");
            File.WriteAllText(notHeic, "no picture");
            string log = LogDuring(() => Assert.Null(ClipboardManager.ConvertHeifToBitmap(notHeic)));
            Assert.Contains("Error during .heif conversion", log);
        }

        [Fact]
        public void TryGetText_ReturnsTextOrEmpty()
        {
            // Non-ASCII characters must survive the round trip through UnicodeText.
            Clipboard.SetText("Grüße aus Wien");
            Assert.Equal("Grüße aus Wien", ClipboardManager.TryGetText(TextDataFormat.UnicodeText));

            Clipboard.Clear();
            // An empty clipboard gives string.Empty rather than null.
            Assert.Equal(string.Empty, ClipboardManager.TryGetText(TextDataFormat.UnicodeText));
        }

        [Fact]
        public void TryGetDocumentPath_FiltersDropList()
        {
            string png = Path.Combine(_folder, "a.png"), txt = Path.Combine(_folder, "b.txt"), pdf = Path.Combine(_folder, "c.PDF");
            // None of these three files is created, so only their names and extensions can matter.
            SetFileDropList(png, txt, pdf);

            // These calls show how the results depend on the arguments. The default call keeps
            // only the PNG. (false, true) keeps the text and the PDF. (true, true) keeps only the
            // text. The ".pdf" filter matches "c.PDF" regardless of case.
            Assert.Equal(new[] { png }, ClipboardManager.TryGetDocumentPath());
            Assert.Equal(new[] { txt, pdf }, ClipboardManager.TryGetDocumentPath(false, true));
            Assert.Equal(new[] { txt }, ClipboardManager.TryGetDocumentPath(true, true));
            Assert.Equal(new[] { pdf }, ClipboardManager.TryGetDocumentPath(false, false, ".pdf"));

            SetFileDropList(png);
            // When nothing is left after filtering, the result is null, not an empty array.
            Assert.Null(ClipboardManager.TryGetDocumentPath(false, true));
        }

        [Fact]
        public void TryGetDocumentPath_WritesVirtualFileToTempFolder()
        {
            SetVirtualFile("Angebot 2021.txt", Encoding.UTF8.GetBytes("Angebot"));

            string path = ClipboardManager.TryGetDocumentPath().Single();

            Assert.Equal("Angebot 2021.txt", Path.GetFileName(path));
            // The virtual file keeps its descriptor name, spaces included, and lands under the
            // temp folder's gartetixX\Images.
            Assert.StartsWith(Path.Combine(Path.GetTempPath(), "gartetixX", "Images"), path);
            Assert.Equal("Angebot", File.ReadAllText(path));

            SetVirtualFile("photo.png", PngBytes(2, 2));
            // A virtual PNG is dropped by (true, true) even when ".png" is asked for. A .txt file
            // does not pass the ".pdf" filter, but a .pdf file does.
            Assert.Null(ClipboardManager.TryGetDocumentPath(true, true));
            Assert.Null(ClipboardManager.TryGetDocumentPath(true, true, ".png"));

            SetVirtualFile("notes.txt", Encoding.UTF8.GetBytes("Notiz"));
            Assert.Null(ClipboardManager.TryGetDocumentPath(true, true, ".pdf"));

            SetVirtualFile("report.pdf", new byte[] { 1, 2, 3 });
            Assert.Equal("report.pdf", Path.GetFileName(ClipboardManager.TryGetDocumentPath(true, true, ".pdf").Single()));
        }

        [Fact]
        public void OutlookDataObject_ReadsEachVirtualFileByIndex()
        {
            byte[] png = PngBytes(3, 3), text = Encoding.UTF8.GetBytes("Anhang");
            var mail = new MailDataObject(png, text);

            // Asking for three files when the mail holds two tests the missing index:
            // MailDataObject throws a COMException for index 2, GetData catches it, and that entry
            // stays null.
            MemoryStream[] contents = new OutlookDataObject(mail).GetData(3);

            Assert.Equal(png, contents[0].ToArray());
            Assert.Equal(text, contents[1].ToArray());
            Assert.Null(contents[2]);
        }

        /// <summary>
        /// Stands in for a mail client's data object: hands out one IStream per lindex of
        /// FileContents, as Windows does.
        /// </summary>
        private sealed class MailDataObject : DataObject, System.Runtime.InteropServices.ComTypes.IDataObject
        {
            /// <summary>
            /// One byte array per lindex of FileContents, in the order the constructor was given.
            /// </summary>
            private readonly byte[][] _files;

            public MailDataObject(params byte[][] aFiles)
            {
                _files = aFiles;
            }

            void System.Runtime.InteropServices.ComTypes.IDataObject.GetData(ref FORMATETC aFormat, out STGMEDIUM aMedium)
            {
                // Any other format, medium or index gets DV_E_FORMATETC (0x80040064), the error
                // GetData catches to skip that index.
                if (aFormat.cfFormat != (short)DataFormats.GetFormat("FileContents").Id || aFormat.tymed != TYMED.TYMED_ISTREAM || aFormat.lindex >= _files.Length)
                    throw new COMException("DV_E_FORMATETC", unchecked((int)0x80040064));
                // GetComInterfaceForObject returns an IStream pointer that carries a reference;
                // OutlookDataObject drops that reference with Marshal.Release once it holds the
                // stream object.
                aMedium = new STGMEDIUM { tymed = TYMED.TYMED_ISTREAM, unionmember = Marshal.GetComInterfaceForObject(new ByteStream(_files[aFormat.lindex]), typeof(IStream)) };
            }

            /// <summary>
            /// OutlookDataObject only calls GetData on this interface, so the other members just
            /// throw.
            /// </summary>
            void System.Runtime.InteropServices.ComTypes.IDataObject.GetDataHere(ref FORMATETC aFormat, ref STGMEDIUM aMedium) => throw new NotImplementedException();
            int System.Runtime.InteropServices.ComTypes.IDataObject.QueryGetData(ref FORMATETC aFormat) => throw new NotImplementedException();
            int System.Runtime.InteropServices.ComTypes.IDataObject.GetCanonicalFormatEtc(ref FORMATETC aFormatIn, out FORMATETC aFormatOut) => throw new NotImplementedException();
            void System.Runtime.InteropServices.ComTypes.IDataObject.SetData(ref FORMATETC aFormatIn, ref STGMEDIUM aMedium, bool aRelease) => throw new NotImplementedException();
            IEnumFORMATETC System.Runtime.InteropServices.ComTypes.IDataObject.EnumFormatEtc(DATADIR aDirection) => throw new NotImplementedException();
            int System.Runtime.InteropServices.ComTypes.IDataObject.DAdvise(ref FORMATETC aFormat, ADVF aAdvf, IAdviseSink aAdviseSink, out int aConnection) => throw new NotImplementedException();
            void System.Runtime.InteropServices.ComTypes.IDataObject.DUnadvise(int aConnection) => throw new NotImplementedException();
            int System.Runtime.InteropServices.ComTypes.IDataObject.EnumDAdvise(out IEnumSTATDATA aEnumAdvise) => throw new NotImplementedException();
        }

        /// <summary>
        /// Only Read and Stat work, the two calls OutlookDataObject makes; each stream starts at
        /// position 0 and only moves forward.
        /// </summary>
        private sealed class ByteStream : IStream
        {
            private readonly byte[] _bytes;
            private int _position;

            public ByteStream(byte[] aBytes)
            {
                _bytes = aBytes;
            }

            public void Read(byte[] aBuffer, int aCount, IntPtr aBytesRead)
            {
                // The count is capped at the bytes that remain, so reading past the end copies
                // nothing. The count is written back only when a pointer is given, and
                // OutlookDataObject passes IntPtr.Zero.
                int count = Math.Min(aCount, _bytes.Length - _position);
                Array.Copy(_bytes, _position, aBuffer, 0, count);
                _position += count;
                if (aBytesRead != IntPtr.Zero)
                    Marshal.WriteInt32(aBytesRead, count);
            }

            public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG aStat, int aFlags)
            {
                // Type 2 is STGTY_STREAM. cbSize is the whole length, which OutlookDataObject uses
                // to size its buffer, and aFlags is ignored.
                aStat = new System.Runtime.InteropServices.ComTypes.STATSTG { type = 2, cbSize = _bytes.Length };
            }

            public void Write(byte[] aBuffer, int aCount, IntPtr aWritten) => throw new NotImplementedException();
            public void Seek(long aOffset, int aOrigin, IntPtr aNewPosition) => throw new NotImplementedException();
            public void SetSize(long aSize) => throw new NotImplementedException();
            public void CopyTo(IStream aTarget, long aCount, IntPtr aRead, IntPtr aWritten) => throw new NotImplementedException();
            public void Commit(int aFlags) => throw new NotImplementedException();
            public void Revert() => throw new NotImplementedException();
            public void LockRegion(long aOffset, long aCount, int aLockType) => throw new NotImplementedException();
            public void UnlockRegion(long aOffset, long aCount, int aLockType) => throw new NotImplementedException();
            public void Clone(out IStream aClone) => throw new NotImplementedException();
        }
    }
}
