using System;
using System.Runtime.InteropServices;

namespace Obrotro.Wem.Native.SysNotify
{
    /// <summary>
    /// Defines callback function pointers for process notification for
    /// the SysNotifyStartServer function.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SYSNOTIFY_CALLBACKS
    {
        /// <summary>
        /// Register sets this to 1; the field order and count must match the native layout exactly,
        /// since OnLogon and OnLogoff are found by position.
        /// </summary>
        public UInt32 nVersion;
        /// <summary>
        /// Unused entries stay zero, which tells the server not to call them.
        /// </summary>
        public IntPtr OnCreateSession;  // Not used.
        public IntPtr OnStartScreenSaverAsDefaultUser; // Not used.
        public IntPtr OnStopScreenSaverAsDefaultUser; // Not used.
        /// <summary>
        /// Set by Register to the LogonHandler delegate's function pointer.
        /// </summary>
        public IntPtr OnLogon;  // SN_LOGON_CALL_BACK. This function is called to notify process that a user is logging on.
        public IntPtr OnLock;  // Not used.
        public IntPtr OnUnlock;  // Not used.
        public IntPtr OnStartScreenSaverAsUser;  // Not used.
        public IntPtr OnStopScreenSaverAsUser;  // Not used
        public IntPtr OnDisconnect;  // Not used
        public IntPtr OnReconnect;  // Not used
        /// <summary>
        /// Set by Register to the LogoffHandler delegate's function pointer.
        /// </summary>
        public IntPtr OnLogoff;  // SN_LOGOFF_CALL_BACK. This function is called to notify process that a user is logging off.
        public IntPtr OnTerminateSession;  // Not used
        public IntPtr OnStartShell;  // Not used
        public IntPtr OnEndShell;  // Not used
    }

    /// <summary>
    /// Defines parameters for the SN_LOGON_CALL_BACK callback function.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SN_ONLOGON_PARAMS
    {
        /// <summary>
        /// Pointer-sized, so nSessionID sits at offset 4 in a 32-bit process and at offset 8 in a
        /// 64-bit one.
        /// </summary>
        public UIntPtr nP1;  				// Version.
        /// <summary>
        /// The only field HandleLogon reads; it becomes UserContext.SessionId.
        /// </summary>
        public UInt32 nSessionID;			// Session ID.
        public UInt32 nP3;					// Not used.
        public UIntPtr nP4;					// Not used.
        public UInt32 nP5;					// Not used.
        public UInt32 nSizeLogonInformation; // Not used.
        public IntPtr saLogonInformation;	// Not used.
    }

    /// <summary>
    /// Defines parameters for the SN_LOGOFF_CALL_BACK callback function.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SN_ONLOGOFF_PARAMS
    {
        /// <summary>
        /// Pointer-sized like the logon block, so the session number's offset depends on the
        /// process bitness.
        /// </summary>
        public UIntPtr nP1;  				// Version.
        /// <summary>
        /// The only field HandleLogoff reads.
        /// </summary>
        public UInt32 nSessionID;			// Session ID.
        public UInt32 nP3;					// Not used.
        public UIntPtr nP4;
        public UIntPtr nP5;
        public UInt32 nP6;
    }

    /// <summary>
    /// Pack 4 keeps the 8-byte LUID from being aligned to 8, giving a 12-byte element.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct LUID_AND_ATTRIBUTES
    {
        public LUID Luid;
        public UInt32 Attributes;
    }

    internal struct LUID
    {
        public UInt32 LowPart;
        public Int32 HighPart;
    }

    /// <summary>
    /// Declares room for a single LUID_AND_ATTRIBUTES entry only.
    /// </summary>
    internal struct TOKEN_PRIVILEGES
    {
        public UInt32 PrivilegeCount;
        public LUID_AND_ATTRIBUTES Privileges;
    }
}
