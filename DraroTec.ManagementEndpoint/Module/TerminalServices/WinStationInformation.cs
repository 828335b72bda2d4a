/*
 * Mirrors a native session information record for marshaling, exposing the session id and the
 * connect, disconnect, last input, logon and current times as FILETIME values.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
namespace DraroTec.ManagementEndpoint.Module.TerminalServices {
    internal struct WinStationInformation {
        /// <summary>
        /// Unread padding keeps each public field at its native offset; changing any SizeConst
        /// shifts all later fields.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 70)]
        private byte[] reserved1;

        public int SessionId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        private byte[] reserved2;

        public FILETIME ConnectTime;

        public FILETIME DisconnectTime;

        public FILETIME LastInputTime;

        public FILETIME LogonTime;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1096)]
        private byte[] reserved3;

        public FILETIME CurrentTime;
    }
}
