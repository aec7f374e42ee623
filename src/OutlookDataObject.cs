using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;

namespace Gartetix.GartetixX.Tools
{
    /// <summary>
    /// Reads the FileContents of several virtual files, such as mail attachments, which Windows
    /// hands out one stream per index and which Clipboard.GetData("FileContents") cannot reach.
    /// </summary>
    public class OutlookDataObject
    {
        private readonly System.Windows.Forms.IDataObject _dataObject;

        public OutlookDataObject(System.Windows.Forms.IDataObject aDataObject)
        {
            _dataObject = aDataObject;
        }

        /// <summary>
        /// Returns one MemoryStream per virtual file, in descriptor order; an index that yields no
        /// stream gives a null entry.
        /// </summary>
        public MemoryStream[] GetData(int aFileCount)
        {
            var comDataObject = (System.Runtime.InteropServices.ComTypes.IDataObject)_dataObject;
            MemoryStream[] fileContents = new MemoryStream[aFileCount];

            for (int i = 0; i < aFileCount; i++)
            {
                FORMATETC format = new FORMATETC
                {
                    cfFormat = (short)DataFormats.GetFormat("FileContents").Id,
                    dwAspect = DVASPECT.DVASPECT_CONTENT,
                    lindex = i,
                    ptd = IntPtr.Zero,
                    tymed = TYMED.TYMED_ISTREAM
                };

                STGMEDIUM medium;
                try
                {
                    comDataObject.GetData(ref format, out medium);
                }
                catch (COMException)
                {
                    continue;
                }

                if (medium.tymed != TYMED.TYMED_ISTREAM || medium.unionmember == IntPtr.Zero)
                    continue;

                IStream stream = (IStream)Marshal.GetObjectForIUnknown(medium.unionmember);
                Marshal.Release(medium.unionmember);

                // STATFLAG_NONAME (1): only the size is needed.
                stream.Stat(out System.Runtime.InteropServices.ComTypes.STATSTG statstg, 1);
                byte[] contents = new byte[statstg.cbSize];
                stream.Read(contents, contents.Length, IntPtr.Zero);

                fileContents[i] = new MemoryStream(contents);
            }

            return fileContents;
        }
    }
}
