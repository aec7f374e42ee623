/*
 * Reads pasted content from the Windows clipboard and turns it into bitmaps, file paths or text.
 * The readers try their sources in order: a clipboard image, then a file drop list of real paths,
 * then virtual files described by a FileGroupDescriptor blob whose bytes come from FileContents
 * streams. ReadFilenamesFromStream decodes that blob into names for the bitmap, path and type
 * readers, and _compatibleImageTypes decides what counts as an image. HEIC and HEIF data goes
 * through ConvertHeifToBitmap, which needs a file on disk, so virtual HEIF files are first written
 * to a temp path. Failures inside the try blocks are logged and turned into empty, null or Unknown
 * results rather than thrown.
 */
using ImageMagick;
using Gartetix.GartetixX.Log;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Mime;
using System.Runtime.Remoting.Contexts;
using System.Security.AccessControl;
using System.Text;
using System.Windows.Forms;

namespace Gartetix.GartetixX.Tools
{
    /// <summary>
    /// Result of GetDataType: Image for a clipboard image or when the first named file has an
    /// extension in _compatibleImageTypes, Document for any other named file, Unknown when no
    /// source gives a name.
    /// </summary>
    public enum ClipboardFileType
    {
        Unknown,
        Document,
        Image
    }

    public static class ClipboardManager
    {
        /// <summary>
        /// Lower-case extensions with the leading dot, the form Path.GetExtension returns; every
        /// lookup lower-cases first, so ".JPG" matches. TryGetDocumentPath also uses them as
        /// case-insensitive name suffixes to strip images.
        /// </summary>
        private readonly static string[] _compatibleImageTypes = { ".jpg", ".png", ".gif", ".jpeg", ".bmp", ".heic", ".heif" };

        /// <summary>
        /// returns what File is expected to follow after Paste Operation 
        /// </summary>
        /// <returns>ClipboardFilType</returns>
        public static ClipboardFileType GetDataType()
        {
            // A bitmap on the clipboard wins over any file list, so the answer is Image even when
            // files are also present.
            if (Clipboard.ContainsImage())
                return ClipboardFileType.Image;

            if (Clipboard.ContainsFileDropList())
            {
                StringCollection filePathCollection = Clipboard.GetFileDropList();

                if (filePathCollection != null)
                {
                    // Only the first path is judged: "report.pdf" followed by "photo.jpg" gives
                    // Document, while "photo.JPG" alone gives Image after lower-casing.
                    string fileExtension = Path.GetExtension(filePathCollection[0]);

                    if (_compatibleImageTypes.Contains(fileExtension.ToLower()))
                        return ClipboardFileType.Image;
                    else
                        return ClipboardFileType.Document;
                }
            }

            try
            {
                // When the format is absent the cast yields null, ReadFilenamesFromStream logs its
                // failure and returns null, and the method falls through to Unknown.
                using (Stream stream = (Stream)Clipboard.GetData("FileGroupDescriptorW"))
                {
                    string[] filenames = ReadFilenamesFromStream(stream);

                    if (filenames != null)
                    {
                        // As with the drop list, only the first name decides. A descriptor with a
                        // count of 0 makes this index throw, which the catch logs before returning
                        // Unknown.
                        string fileExtension = Path.GetExtension(filenames[0]);

                        if (_compatibleImageTypes.Contains(fileExtension.ToLower()))
                            return ClipboardFileType.Image;
                        else
                            return ClipboardFileType.Document;
                    }
                }
            }
            catch (Exception exc)
            {
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "ClipboardManager.GetDataType()", "Error reading filepaths from Stream", exc);
            }

            return ClipboardFileType.Unknown;
        }

        /// <summary>
        /// Collects bitmaps from the first clipboard source that yields any: the clipboard image,
        /// then image files on the drop list, then virtual image files from the descriptor.
        /// wasSuccessful gates each later tier, so sources are never mixed. The list is empty when
        /// nothing readable was found and null only when a dropped image file is over the size
        /// limit. The caller owns the returned bitmaps and their disposal.
        /// </summary>
        public static List<Bitmap> TryGetBitmap()
        {
            bool wasSuccessful = false;

            List<Bitmap> bitmaps = new List<Bitmap>();


            if (Clipboard.ContainsImage())
            {
                try
                {
                    Image image = Clipboard.GetImage();

                    if (image != null)
                    {
                        Bitmap clipboardBitmap = null;

                        // A non-Bitmap Image, such as a metafile, is copied into a new Bitmap so
                        // the list holds one type, and the original is disposed.
                        if (image is Bitmap)
                        {
                            clipboardBitmap = (Bitmap)image;
                        }
                        else
                        {
                            clipboardBitmap = new Bitmap(image);

                            image.Dispose();

                            image = null;
                        }

                        GC.Collect();

                        bitmaps.Add(clipboardBitmap);

                        wasSuccessful = true;
                    }
                }
                catch (Exception exc)
                {
                    ErrorLogger.StaticLogger.Log(
                        ErrorLogLevel.Error,
                        "ClipboardManager.TryGetBinaryImage",
                        "Error during image paste from Clipboard (file is marked as image tho)",
                        exc
                    );
                }
            }

            // Runs only when the image tier added nothing, including when it threw. Each dropped
            // file with an image extension is loaded; files with other extensions are skipped
            // without logging.
            if (!wasSuccessful && Clipboard.ContainsFileDropList())
            {
                try
                {
                    StringCollection filePathCollection = Clipboard.GetFileDropList();

                    if (filePathCollection != null && filePathCollection.Count > 0)
                    {
                        foreach (string filePath in filePathCollection)
                        {
                            if (_compatibleImageTypes.Contains(Path.GetExtension(filePath).ToLower()))
                            {
                                if (filePath != null)
                                {
                                    // 10485760 bytes is 10 * 1024 * 1024, so 10 MB. One oversized
                                    // file rejects the whole paste with null, and the bitmaps of
                                    // earlier files are disposed.
                                    if (new FileInfo(filePath).Length > 10485760)
                                    {
                                        bitmaps.ForEach(b => b.Dispose());
                                        return null;
                                    }

                                    if (!string.IsNullOrWhiteSpace(filePath))
                                    {
                                        try
                                        {
                                            // HEIC and HEIF go through the ImageMagick conversion;
                                            // every other image extension is loaded by the Bitmap
                                            // file constructor.
                                            if (Path.GetExtension(filePath).ToLower() == ".heic" || Path.GetExtension(filePath).ToLower() == ".heif")
                                            {
                                                // A failed conversion gives null, which is not
                                                // added, so the later tiers may still run.
                                                Bitmap heifBitmap = ConvertHeifToBitmap(filePath);
                                                if (heifBitmap != null)
                                                {
                                                    bitmaps.Add(heifBitmap);
                                                    wasSuccessful = true;
                                                }
                                            }
                                            else
                                            {
                                                // A file that fails to load is logged by the inner
                                                // catch and skipped, so the remaining files on the
                                                // list are still tried.
                                                Bitmap b = new Bitmap(filePath);
                                                bitmaps.Add(b);
                                                wasSuccessful = true;
                                            }
                                        }
                                        catch (Exception exc)
                                        {
                                            ErrorLogger.StaticLogger.Log(
                                                                    ErrorLogLevel.Warning,
                                                                    "ClipboardManager.TryGetData()",
                                                                    "Can't read or access file: ",
                                                                    exc
                                                                    );
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    ErrorLogger.StaticLogger.Log(
                                            ErrorLogLevel.Warning,
                                            "ClipboardManager.TryGetData()",
                                            "Error during Paste from Clipboard - File (Clipboard contained Path to File)",
                                            exc
                                           );
                }
            }

            // Last tier, for virtual files. A single name reads the one FileContents stream;
            // several names ask OutlookDataObject for one stream per name.
            if (!wasSuccessful)
            {
                try
                {
                    using (Stream stream = (Stream)Clipboard.GetData("FileGroupDescriptorW"))
                    {
                        if (stream != null)
                        {
                            string[] filenames = ReadFilenamesFromStream(stream);

                            // Exactly one name picks the single-stream form, more than one the
                            // per-file form; zero names or a parse failure reach neither branch
                            // and leave the list empty.
                            if (filenames != null && filenames.Count() == 1)
                            {
                                using (MemoryStream innerFileStream = (MemoryStream)Clipboard.GetData("FileContents"))
                                {
                                    if (innerFileStream != null)
                                    {
                                        var extension = Path.GetExtension(filenames.FirstOrDefault());

                                        if (_compatibleImageTypes.Contains(extension.ToLower()))
                                        {
                                            try
                                            {
                                                // Image.FromStream reads from the current position,
                                                // so the stream is rewound to cover the whole file.
                                                innerFileStream.Position = 0;

                                                if (extension.ToLower() == ".heic" || extension.ToLower() == ".heif")
                                                {
                                                    // ConvertHeifToBitmap takes only a path and converts
                                                    // only one that ends in .heic or .heif, so the bytes
                                                    // are written to a temp file first. Split('.')[1]
                                                    // turns ".heic" into "heic" for the extension
                                                    // argument.
                                                    string filenameNoPath = Path.GetFileName(filenames.FirstOrDefault());
                                                    var contents = innerFileStream.ToArray();
                                                    string storedFile = FileTools.CreateGartetixXTempFolder("Images", string.IsNullOrWhiteSpace(filenameNoPath), extension.ToLower().Split('.')[1], Path.GetFileName(filenameNoPath));

                                                    File.WriteAllBytes(storedFile, contents);

                                                    Bitmap heifBitmap = ConvertHeifToBitmap(storedFile);

                                                    if (heifBitmap != null)
                                                    {
                                                        bitmaps.Add(heifBitmap);

                                                        wasSuccessful = true;
                                                    }
                                                }
                                                else
                                                {
                                                    Image image = Image.FromStream(innerFileStream);

                                                    if (image != null)
                                                    {
                                                        // The copy detaches the pixels from innerFileStream,
                                                        // which the using block disposes; an Image made by
                                                        // FromStream needs its stream for as long as it
                                                        // lives.
                                                        Bitmap bitmap = new Bitmap(image);

                                                        image.Dispose();

                                                        bitmaps.Add(bitmap);

                                                        wasSuccessful = true;
                                                    }
                                                }
                                            }
                                            catch (Exception exc)
                                            {
                                                ErrorLogger.StaticLogger.Log(
                                                    ErrorLogLevel.Warning,
                                                    "ClipboardManager.TryGetData()",
                                                    "Can't read or access file: ",
                                                    exc
                                                );
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (filenames != null && filenames.Count() > 1)
                                {
                                    OutlookDataObject dataObject = new OutlookDataObject(Clipboard.GetDataObject());

                                    // fileContents is indexed in step with filenames, so entry i
                                    // holds the bytes of filenames[i]; a null entry skips that
                                    // file.
                                    MemoryStream[] fileContents = dataObject.GetData(filenames.Count());

                                    for (int i = 0; i < filenames.Length; i++)
                                    {
                                        string filenameOnClipboard = filenames[i];
                                        MemoryStream innerFileStream = fileContents[i];

                                        if (innerFileStream != null)
                                        {
                                            var extension = Path.GetExtension(filenameOnClipboard);

                                            if (_compatibleImageTypes.Contains(extension.ToLower()))
                                            {
                                                try
                                                {
                                                    innerFileStream.Position = 0;

                                                    // HEIF entries are converted through a temp file,
                                                    // as for one virtual file.
                                                    if (extension.ToLower() == ".heic" || extension.ToLower() == ".heif")
                                                    {
                                                        string storedFile = FileTools.CreateGartetixXTempFolder("Images", false, "", Path.GetFileName(filenameOnClipboard));
                                                        File.WriteAllBytes(storedFile, innerFileStream.ToArray());
                                                        Bitmap heifBitmap = ConvertHeifToBitmap(storedFile);
                                                        if (heifBitmap != null)
                                                            bitmaps.Add(heifBitmap);
                                                        // continue skips the GDI+ load below; a failed
                                                        // conversion adds nothing and the loop moves on to
                                                        // the next name.
                                                        continue;
                                                    }

                                                    Image image = Image.FromStream(innerFileStream);

                                                    if (image != null)
                                                    {
                                                        Bitmap bitmap = new Bitmap(image);

                                                        image.Dispose();

                                                        bitmaps.Add(bitmap);
                                                    }
                                                }
                                                catch (Exception exc)
                                                {
                                                    ErrorLogger.StaticLogger.Log(
                                                        ErrorLogLevel.Warning,
                                                        "ClipboardManager.TryGetData()",
                                                        "Can't read or access file: ",
                                                        exc
                                                    );
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    ErrorLogger.StaticLogger.Log(
                        ErrorLogLevel.Warning,
                        "ClipboardManager.TryGetData()",
                        "Error during Paste from Clipboard - File from FileGroupDescriptorW ",
                        exc
                    );
                }
            }

            // Empty when no tier produced a bitmap; null is returned only by the size check.
            return bitmaps;
        }

        /// <summary>
        /// Decodes a HEIC or HEIF file with ImageMagick, writes it as a JPEG to a temp path and
        /// loads that JPEG into a Bitmap. Returns null without logging when the file is missing or
        /// has another extension, and null after logging when decoding, writing or loading fails.
        /// The temp JPEG is not deleted here and is the file the Bitmap was read from.
        /// </summary>
        public static Bitmap ConvertHeifToBitmap(string aFilePath)
        {
            Bitmap bitmap = null;

            try
            {
                if (File.Exists(aFilePath))
                {
                    FileInfo fileInfo = new FileInfo(aFilePath);

                    string extension = fileInfo.Extension.ToLower();

                    if (extension == ".heic" || extension == ".heif")
                    {
                        using (MagickImage image = new MagickImage(aFilePath))
                        {
                            string tempJpgFile = FileTools.CreateGartetixXTempFolder("Images", string.IsNullOrWhiteSpace(aFilePath), "jpg", Path.GetFileName(aFilePath));

                            // Save the image inside the temp folder
                            image.Write(tempJpgFile);

                            bitmap = new Bitmap(tempJpgFile);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                ErrorLogger.StaticLogger.Log(
                    ErrorLogLevel.Warning,
                    "ClipboardManager.ConvertHeifToBitmap()",
                    "Error during .heif conversion ",
                    exc);
            }

            return bitmap;
        }

        /// <summary>
        /// Checks only that some text exists, then asks for aDataFormat; returns string.Empty when
        /// the clipboard holds no text at all.
        /// </summary>
        public static string TryGetText(TextDataFormat aDataFormat)
        {
            if (Clipboard.ContainsText())
                return Clipboard.GetText(aDataFormat);

            return string.Empty;
        }

        /// <summary>
        /// Returns paths of pasted files after filtering. Real files from a drop list are returned
        /// where they are; virtual files are copied to temp files first and those paths are
        /// returned. aNoImagesAllowed drops names with an image extension, aSpecificFileExtension
        /// keeps only names ending in it, ignoring case, and aOnlyOneFileAllowed keeps just the
        /// first surviving file. Returns null when nothing is left or on error.
        /// </summary>
        public static string[] TryGetDocumentPath(bool aOnlyOneFileAllowed = true, bool aNoImagesAllowed = false, string aSpecificFileExtension = null)
        {
            bool fileExtensionHasBeenGiven = !string.IsNullOrEmpty(aSpecificFileExtension);
            string[] paths = null;

            // A drop list is final: its result, even null after filtering, is returned without
            // looking at virtual files. Only an exception here falls through to the descriptor
            // path.
            if (Clipboard.ContainsFileDropList())
            {
                try
                {
                    StringCollection filePathCollection = Clipboard.GetFileDropList();

                    if (filePathCollection != null)
                    {
                        List<string> fileList = filePathCollection.Cast<string>().ToList();

                        string imagePath = null;

                        if (aNoImagesAllowed || fileExtensionHasBeenGiven)
                        {
                            // Walks backwards so RemoveAt never shifts an entry not yet visited.
                            // If the image check removed the last entry, index equals Count and
                            // the guard skips the extension test; otherwise fileList[index] is the
                            // next entry, already kept, and it passes again. Example with no
                            // images and ".pdf": a.docx, b.jpg, c.pdf keeps c.pdf, removes b.jpg
                            // as an image and a.docx for its extension, leaving c.pdf.
                            for (int index = fileList.Count - 1; index >= 0; index--)
                            {
                                if (aNoImagesAllowed)
                                {
                                    foreach (string imageType in _compatibleImageTypes)
                                    {
                                        if (fileList[index].EndsWith(imageType, StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            if (imagePath == null)
                                                imagePath = fileList[index];

                                            fileList.RemoveAt(index);

                                            break;
                                        }
                                    }
                                }

                                if (fileExtensionHasBeenGiven && index < fileList.Count && !fileList[index].EndsWith(aSpecificFileExtension, StringComparison.InvariantCultureIgnoreCase))
                                    fileList.RemoveAt(index);
                            }
                        }

                        if (fileList.Any())
                        {
                            // Removals never reorder the list, so the single path is the first
                            // survivor in clipboard order.
                            if (aOnlyOneFileAllowed)
                                paths = new string[1] { fileList[0] };
                            else
                                paths = fileList.ToArray();
                        }

                        return paths;
                    }
                }
                catch (Exception exc)
                {
                    ErrorLogger.StaticLogger.Log(ErrorLogLevel.Warning, "ClipboardManager.TryGetDocumentPath()", "Error during Paste from Clipboard.GetFileDropList()", exc);
                }
            }

            Stream fileGroupDescriptor = null;
            MemoryStream fileMemoryStream = null;

            try
            {
                // Clipboard format names are matched without regard to case, so this is the same
                // Unicode descriptor as "FileGroupDescriptorW". The ANSI variant,
                // "FileGroupDescriptor", is tried as a fallback and parsed with its own layout.
                fileGroupDescriptor = (Stream)Clipboard.GetData("FILEGROUPDESCRIPTORW");

                // True only when the Unicode form is absent, so the fallback blob is parsed with
                // 260-byte single-byte names.
                bool ansiDescriptor = fileGroupDescriptor == null;

                if (fileGroupDescriptor == null)
                    fileGroupDescriptor = (Stream)Clipboard.GetData("FileGroupDescriptor");

                if (fileGroupDescriptor != null)
                {
                    List<string> tempFilePaths = new List<string>();

                    string[] filenames = ReadFilenamesFromStream(fileGroupDescriptor, ansiDescriptor);

                    if (filenames != null && filenames.Count() == 1)
                    {
                        // One virtual file: its bytes come from the FileContents format, with
                        // CFSTR_FILECONTENTS tried when that is absent.
                        fileMemoryStream = (MemoryStream)Clipboard.GetData("FileContents");

                        if (fileMemoryStream == null)
                            fileMemoryStream = (MemoryStream)Clipboard.GetData("CFSTR_FILECONTENTS");

                        if (fileMemoryStream != null)
                        {
                            string filenameNoPath = Path.GetFileName(filenames.FirstOrDefault());

                            string extension = Path.GetExtension(filenameNoPath);

                            filenames = null;

                            if (fileMemoryStream != null)
                            {
                                // A file is kept when it passes both filters, as in the drop
                                // list branch: no image when images are excluded, and the wanted
                                // extension when one was given.
                                if ((!aNoImagesAllowed || !_compatibleImageTypes.Contains(extension.ToLower()))
                                    && (!fileExtensionHasBeenGiven || filenameNoPath.EndsWith(aSpecificFileExtension, StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    // The bytes are copied to a temp file named after the virtual
                                    // file, and the returned path points there rather than at any
                                    // source location.
                                    string newPathFile = FileTools.CreateGartetixXTempFolder("Images", false, "", filenameNoPath);

                                    using (FileStream fileStream = new FileStream(newPathFile, FileMode.Create))
                                    {
                                        fileMemoryStream.WriteTo(fileStream);
                                    }

                                    tempFilePaths.Add(newPathFile);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (filenames != null && filenames.Count() > 1)
                        {
                            OutlookDataObject dataObject = new OutlookDataObject(Clipboard.GetDataObject());

                            // Several virtual files: one stream per name, paired by index as in
                            // TryGetBitmap.
                            MemoryStream[] fileContents = dataObject.GetData(filenames.Count());

                            if (fileContents == null)
                                fileMemoryStream = (MemoryStream)Clipboard.GetData("CFSTR_FILECONTENTS");

                            for (int i = 0; i < filenames.Length; i++)
                            {
                                var filenameOnClipboard = filenames[i];
                                fileMemoryStream = fileContents[i];

                                var extension = Path.GetExtension(filenameOnClipboard);

                                if (fileMemoryStream != null)
                                {
                                    if ((!aNoImagesAllowed || !_compatibleImageTypes.Contains(extension.ToLower()))
                                        && (!fileExtensionHasBeenGiven || filenameOnClipboard.EndsWith(aSpecificFileExtension, StringComparison.InvariantCultureIgnoreCase)))
                                    {
                                        string newPathFile = FileTools.CreateGartetixXTempFolder("Images", false, "", Path.GetFileName(filenameOnClipboard));

                                        using (FileStream fileStream = new FileStream(newPathFile, FileMode.Create))
                                        {
                                            fileMemoryStream.WriteTo(fileStream);
                                        }

                                        tempFilePaths.Add(newPathFile);

                                        // With aOnlyOneFileAllowed the loop stops at the first
                                        // file that passes the filters, so only one temp file is
                                        // written.
                                        if (aOnlyOneFileAllowed)
                                            break;
                                    }
                                }
                            }
                        }
                    }

                    // With no temp files, for example when every virtual file was filtered out,
                    // control reaches the null return below.
                    if (tempFilePaths.Any())
                    {
                        return tempFilePaths.ToArray();
                        
                    }
                        
                }
            }
            catch (Exception exc)
            {
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "ClipboardManager.TryGetData()", "Error during Paste from Clipboard - File from FileGroupDescriptorW ", exc);
            }
            finally
            {
                if (fileMemoryStream != null)
                    fileMemoryStream.Dispose();

                // The BinaryReader in ReadFilenamesFromStream has already closed this stream;
                // Stream.Dispose may be called more than once.
                if (fileGroupDescriptor != null)
                    fileGroupDescriptor.Dispose();
            }

            return null;
        }

        /// <summary>
        /// Parses a FILEGROUPDESCRIPTORW blob: a UInt32 count, then for each entry a
        /// FILEDESCRIPTORW of 72 bytes of fields followed by a 520-byte WCHAR[260] name. With
        /// aAnsi it parses a FILEGROUPDESCRIPTORA, whose names are 260-byte CHAR[260] in the ANSI
        /// code page. Returns null after logging if the data is short or malformed.
        /// </summary>
        private static string[] ReadFilenamesFromStream(Stream stream, bool aAnsi = false)
        {
            try
            {
                // Disposing the reader also closes the stream passed in, so a caller cannot read
                // that stream afterwards.
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    uint count = reader.ReadUInt32();
                    string[] filenames = new string[count];
                    for (; count > 0; count--)
                    {
                        // Each fixed field is read in order so the reader lands on the name: 4 +
                        // 16 + 8 + 8 + 4 + 24 + 8 makes the 72 bytes.
                        uint flags = reader.ReadUInt32();
                        Guid clsid = new Guid(reader.ReadBytes(16));
                        Size sizel = new Size(reader.ReadInt32(), reader.ReadInt32());
                        Point pointl = new Point(reader.ReadInt32(), reader.ReadInt32());
                        uint dwFileAttributes = reader.ReadUInt32();
                        // FILETIME counts 100-nanosecond intervals from 1601, the same unit as
                        // DateTime ticks, so adding them to that start gives the time.
                        DateTime ftCreationTime = new DateTime(1601, 1, 1).AddTicks(reader.ReadInt64());
                        DateTime ftLastAccessTime = new DateTime(1601, 1, 1).AddTicks(reader.ReadInt64());
                        DateTime ftLastWriteTime = new DateTime(1601, 1, 1).AddTicks(reader.ReadInt64());
                        ulong nFileSize = (ulong)reader.ReadInt64();
                        byte[] fileName = reader.ReadBytes(aAnsi ? 260 : 520);
                        int last = 0;
                        // Steps two bytes at a time (one for ANSI) to find the null terminator, so
                        // last is the byte length of the name. A full 520-byte Unicode name with no
                        // terminator reads fileName[520] and throws, which ends in the null return.
                        for (; last < fileName.Length; last += aAnsi ? 1 : 2)
                            if (fileName[last] == 0 && (aAnsi || fileName[last + 1] == 0))
                                break;
                        string filename = (aAnsi ? Encoding.Default : Encoding.Unicode).GetString(fileName, 0, last);
                        // filenames.Length - count turns the countdown into a forward index: with
                        // 3 entries, count 3, 2 and 1 fills slots 0, 1 and 2.
                        filenames[filenames.Length - count] = filename;
                    }
                    return filenames;
                }
            }
            catch (Exception exc)
            {
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "ClipboardManager.ReadFilenamesFromStream()", "Error reading filepaths from Stream", exc);
                return null;
            }
        }
    }
}
