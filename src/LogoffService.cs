/*
 * Records Windows session activity as comma-separated lines in log files. On start it asks
 * Terminal Services for the session attached to the physical console. If that session has a
 * non-empty user name, the service seeds the shared session map with it and writes a start record.
 * Later logon notifications look up the new session's user name through the same enumeration,
 * store it in the map and write a logon record. Logoff notifications write the name stored for
 * that session, so a logoff is recorded only for sessions seen at start or at logon.
 */
using System;
using System.ServiceProcess;
using System.Runtime.InteropServices;

using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace LogoffService
{
    /// <summary>
    /// Windows service that writes one record line per start, logon and logoff event, keyed by
    /// Terminal Services session id, into a file per second.
    /// </summary>
    public class LogoffService : ServiceBase
    {
        [DllImport("wtsapi32.dll")]
        public static extern bool WTSEnumerateSessions(
        IntPtr hServer,
        [MarshalAs(UnmanagedType.U4)] UInt32 reserved,
        [MarshalAs(UnmanagedType.U4)] UInt32 version,
        out IntPtr ppSessionInfo,
        [MarshalAs(UnmanagedType.U4)] out UInt32 pCount);

        /// <summary>
        /// Called with a null server handle for the local server, reserved 0 and version 1; returns
        /// an array of WTS_SESSION_INFO entries that the caller must release with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        public static extern bool WTSEnumerateSessionsW(
        IntPtr hServer,
        [MarshalAs(UnmanagedType.U4)] UInt32 reserved,
        [MarshalAs(UnmanagedType.U4)] UInt32 version,
        out IntPtr ppSessionInfo,
        [MarshalAs(UnmanagedType.U4)] out UInt32 pCount);

        /// <summary>
        /// With WTSUserName the returned buffer holds the session's user name; on success the
        /// caller must free it with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        public static extern bool WTSQuerySessionInformation(
        System.IntPtr hServer,
        uint sessionId,
        WTS_INFO_CLASS wtsInfoClass,
        out System.IntPtr ppBuffer,
        out uint iBytesReturned);

        /// <summary>
        /// Releases buffers from both session calls above; each successful call needs exactly one
        /// release.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(
        System.IntPtr pMemory);

        /// <summary>
        /// Gives the id of the session attached to the physical console; compared against
        /// enumerated ids to pick the active console session.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern UInt32 WTSGetActiveConsoleSessionId();

        /// <summary>
        /// Maps session id to the user name seen for it; replaced wholesale in OnStart, updated on
        /// each logon and read on logoff, and entries are never removed.
        /// </summary>
        private Dictionary<int, string> loginid = new Dictionary<int, string>();
        /// <summary>
        /// Member order must match the native enumeration because values are marshalled as their
        /// position, so WTSActive is 0.
        /// </summary>
        public enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }

        /// <summary>
        /// Order gives each member its native numeric value; WTSUserName, at position 5, is the
        /// only class queried here.
        /// </summary>
        public enum WTS_INFO_CLASS
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType,
            WTSIdleTime,
            WTSLogonTime,
            WTSIncomingBytes,
            WTSOutgoingBytes,
            WTSIncomingFrames,
            WTSOutgoingFrames,
            WTSClientInfo,
            WTSSessionInfo,
            WTSConfigInfo,
            WTSValidationInfo,
            WTSSessionAddressV4,
            WTSIsRemoteSession
        }

        /// <summary>
        /// Layout of one element of the enumeration array; its marshalled size is the stride used
        /// to walk that array, for example 4 + 4 padding + 8 + 4 + 4 padding = 24 bytes in a 64-bit
        /// process and 12 in a 32-bit one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct WTS_SESSION_INFO
        {
            public UInt32 SessionID;

            [MarshalAs(UnmanagedType.LPStr)]
            public String WinStationName;
            public WTS_CONNECTSTATE_CLASS State;
        }

        private System.ComponentModel.IContainer components = null;

        public LogoffService()
        {
            // Enables session change notifications; without that flag OnSessionChange is never
            // called.
            InitializeComponent();
        }

        /// <summary>
        /// Seeds the map only when the console session has a user name; otherwise the map stays
        /// empty and no start record is written.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            base.OnStart(args);
            // Null when enumeration fails or no enumerated session matches the console id.
            Dictionary<int,string> current = this.GetLoginIdActiveSession();


            if (current != null)
            {
                Dictionary<int, string>.KeyCollection kc1 = current.Keys;
                if(kc1.Count == 0)
                {
                    return;
                }
                // A console session with no signed-in user yields an empty name; it is not stored,
                // so a logoff of that session is ignored unless a logon arrives first.
                if(current[kc1.First()]=="")
                {
                    return;
                }

                this.loginid = current;

                Dictionary<int, string>.KeyCollection kc = this.loginid.Keys;
                if (kc.Count != 0)
                {
                    // Record format is kind, user name, session id, local time; for user u in
                    // session 1 this gives start,u,1, followed by the time.
                    string line = "start," + this.loginid[kc.First()] + "," + kc.First().ToString() + "," + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                    writelog(line);
                }
            }
        }

        /// <summary>
        /// Stopping writes no record.
        /// </summary>
        protected override void OnStop()
        {
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            base.OnSessionChange(changeDescription);

            // Logon always overwrites the stored name, even with an empty one, so a name from an
            // earlier logon with the same session id is not reused at logoff.
            if (changeDescription.Reason == SessionChangeReason.SessionLogon)
            {
                // Empty when enumeration fails or the session is not found.
                string userid = GetLoginId(changeDescription.SessionId);
                if (this.loginid.ContainsKey(changeDescription.SessionId))
                {
                    this.loginid[changeDescription.SessionId] = userid;
                }
                else
                {
                    this.loginid.Add(changeDescription.SessionId, userid);
                }
                if (userid != "")
                {
                    string line = "logon," + this.loginid[changeDescription.SessionId] + "," + changeDescription.SessionId.ToString() + "," + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                    writelog(line);
                }
                return;
            }
            if (changeDescription.Reason == SessionChangeReason.SessionLogoff)
            {
                string userid;
                // Sessions seen neither at start nor at logon have no stored name and produce no
                // record.
                if (!this.loginid.TryGetValue(changeDescription.SessionId, out userid))
                {
                    return;
                }

                if (userid != "")
                {
                    // Uses the name stored at start or logon, not a fresh query.
                    string line = "logoff," + this.loginid[changeDescription.SessionId] + "," + changeDescription.SessionId.ToString() + "," + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                    writelog(line);
                }
                return;
            }
        }

        /// <summary>
        /// Creates the folder on demand, then appends the line to the current second's file.
        /// </summary>
        private void writelog(string line)
        {
            // Checked on every write, so the folder is recreated if it is removed while the
            // service runs.
            if (!System.IO.Directory.Exists(@"C:\LogoffLog"))
            {
                System.IO.Directory.CreateDirectory(@"C:\LogoffLog");
            }

            // The file name has one-second resolution, so events in the same second share a file.
            string fileName = DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt";
            string Fullpath = System.IO.Path.Combine(@"C:\LogoffLog", fileName);
            // Append mode adds a second line from the same second after the first instead of
            // replacing the file; the writer is closed after each line.
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(Fullpath, true))
            {
                sw.WriteLine(line);
            }
        }

        /// <summary>
        /// Enumerates all sessions and queries each one's user name until the id matches; an empty
        /// string covers enumeration failure, no match and a failed query for the matching session.
        /// </summary>
        public string GetLoginId(int pSessionId)
        {
            IntPtr serverHandle = IntPtr.Zero;

            IntPtr ppSessionInfo = IntPtr.Zero;

            UInt32 count = 0;

            if (!WTSEnumerateSessionsW(serverHandle, 0, 1, out ppSessionInfo, out count))
            {
                return "";
            }

            Int32 dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));

            IntPtr currentSession = ppSessionInfo;

            for (int index = 0; index < count; index++)
            {
                var si = (WTS_SESSION_INFO)Marshal.PtrToStructure(currentSession, typeof(WTS_SESSION_INFO));
                // Advances by the marshalled struct size, for example 24 bytes per element in a
                // 64-bit process, to reach the next array entry.
                currentSession += dataSize;

                uint sessId = si.SessionID;

                IntPtr pBuffer;
                uint size;

                bool bUser = WTSQuerySessionInformation(serverHandle, sessId, WTS_INFO_CLASS.WTSUserName, out pBuffer, out size);

                // When the name query fails there is no buffer to free, and a failed query on the
                // matching session leads to the empty result after the loop.
                if (bUser)
                {
                    if (sessId == pSessionId)
                    {
                        string loginid = Marshal.PtrToStringAnsi(pBuffer);

                        WTSFreeMemory(pBuffer);
                        // The enumeration array is freed on this early return as well as after the
                        // loop, so it is released once on every path past a successful
                        // enumeration.
                        WTSFreeMemory(ppSessionInfo);

                        return loginid;
                    }
                    else
                    {
                        WTSFreeMemory(pBuffer);
                    }

                }
            }

            WTSFreeMemory(ppSessionInfo);
            return "";
        }
        /// <summary>
        /// Same walk as GetLoginId, but the target is the console session id and the result is a
        /// one-entry map from that id to its user name, or null.
        /// </summary>
        public Dictionary<int,string> GetLoginIdActiveSession()
        {
            IntPtr serverHandle = IntPtr.Zero;

            IntPtr ppSessionInfo = IntPtr.Zero;

            UInt32 count = 0;

            if (!WTSEnumerateSessionsW(serverHandle, 0, 1, out ppSessionInfo, out count))
            {
                return null;
            }

            Int32 dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));

            IntPtr currentSession = ppSessionInfo;

            for (int index = 0; index < count; index++)
            {
                var si = (WTS_SESSION_INFO)Marshal.PtrToStructure(currentSession, typeof(WTS_SESSION_INFO));
                currentSession += dataSize;

                uint sessId = si.SessionID;

                IntPtr pBuffer;
                uint size;

                bool bUser = WTSQuerySessionInformation(serverHandle, sessId, WTS_INFO_CLASS.WTSUserName, out pBuffer, out size);

                if (bUser)
                {
                    // Read inside the loop, so it is queried again for every session whose name
                    // query succeeds.
                    var consoleSessionId = WTSGetActiveConsoleSessionId();
                    if (sessId == consoleSessionId)
                    {
                        Dictionary<int, string> ret = new Dictionary<int, string>();

                        string loginid = Marshal.PtrToStringAnsi(pBuffer);

                        ret.Add((int)sessId, loginid);

                        WTSFreeMemory(pBuffer);
                        WTSFreeMemory(ppSessionInfo);

                        return ret;
                    }
                    else
                    {
                        WTSFreeMemory(pBuffer);
                    }

                }
            }

            WTSFreeMemory(ppSessionInfo);
            return null;
        }

        /// <summary> 
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
        protected override void Dispose(bool disposing)
        {
            // components is never assigned in this class, so only the base disposal runs.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を 
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.CanHandleSessionChangeEvent = true;
            this.CanPauseAndContinue = true;
            this.ServiceName = "LogoffService";
        }
    }
}
