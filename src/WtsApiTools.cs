///-------------------------------------------------------------------------------------------------
// file:	globalized\LorneVia.presentation\src\WtsApiTools.cs
//
// summary:	Wts API tools class
///-------------------------------------------------------------------------------------------------

using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Gartetix.GartetixX.Log;

namespace Gartetix.GartetixX.Tools
{
    /// <summary>
    /// Wrapper for primitive WTS APIs
    /// </summary>
    public static class WtsApiTools
    {
        /// <summary>
        /// Microsoft used odd names and other places can cause issues with other typs so keep them internal
        /// Status code returned to Event logs
        /// Define VALUES for WTS API
        /// </summary>
        enum WTS_CONNECTSTATE_CLASS
        {
            /// <summary>
            /// As the first member it has the value zero.
            /// </summary>
            WTSActive
        }

        /// <summary>
        /// A zero handle selects the local server in the WTS API.
        /// </summary>
        static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        /// <summary>
        /// -1 selects the session of the calling process.
        /// </summary>
        const int WTS_CURRENT_SESSION = -1;

        /// <summary>
        /// The values follow the native WTS_INFO_CLASS numbering and must keep it; only WTSUserName
        /// is passed here.
        /// </summary>
        enum WTS_INFO_CLASS
        {
            WTSInitialProgram = 0,
            WTSUserName = 5,
            WTSClientName = 6
        }
        struct WTS_SESSION_INFO
        {
            public int SessionId;

            public string pWinStationName;

            public WTS_CONNECTSTATE_CLASS State;
        }

        /// <summary>
        /// With no CharSet given, ANSI marshalling applies and the ANSI export is bound, so the
        /// returned buffer holds ANSI text read at PtrToStringAnsi.
        /// </summary>
        [DllImport("Wtsapi32.dll", EntryPoint = "WTSQuerySessionInformation")]
        static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);
        /// <summary>
        /// Memory returned by the query is released only through this call.
        /// </summary>
        [DllImport("Wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
        static extern void WTSFreeMemory(IntPtr pointer);

        const int WTS_UserName = 5;

        public static string QueryWtsUserName()
        {
            string lResultName = string.Empty;

            IntPtr lBuffer = IntPtr.Zero;

            try
            {
                // On success lBuffer points to a null-terminated string owned by the WTS API until
                // freed.
                bool bSuccess = WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE, WTS_CURRENT_SESSION, WTS_INFO_CLASS.WTSUserName, out lBuffer, out uint lByteCount);

                // On failure lResultName stays empty, and that empty string is what the method
                // returns.
                if (bSuccess)
                {
                    lResultName = Marshal.PtrToStringAnsi(lBuffer);
                }

                // Logged on both success and failure; after a failure the name shown is empty.
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Debug, "WEBREMOTEUSER!", "This UserName is: " + lResultName);
            }
            catch (Exception l_Ex)
            {
                ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "LorneVia.WtsApiTools.QueryWtsUserName()", "Query UserName failed.", l_Ex);
            }
            finally
            {
                try
                {
                    // Only a buffer the call actually set is freed, and it is freed even when an
                    // earlier step threw.
                    if (lBuffer != IntPtr.Zero)
                    {
                        WTSFreeMemory(lBuffer);
                    }
                }
                catch (Exception l_Ex2)
                {
                    ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "LorneVia.WtsApiTools.QueryWtsUserName()", "Freeing up WTS memory allocation failed.", l_Ex2);
                }
            }

            // Exceptions are logged, not thrown, so callers always receive a string, possibly
            // empty.
            return lResultName;
        }

    }

}
