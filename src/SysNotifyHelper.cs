using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

using Obrotro.Wem.Native.SysNotify.Logging;

namespace Obrotro.Wem.Native.SysNotify
{
    /// <summary>
    /// This class provides a way to receive events from the Windows operating system
    /// about the user logon and logoff. This class directly imports functions from Sysntfy.dll
    /// and call them using Platform Invoke.
    /// </summary>
    public static class SysNotifyHelper
    {
        /// <summary>
        /// Indicate whether the process notification server has been started.
        /// </summary>
        public static bool Started { get; private set; } = false;

        /// <summary>
        /// Indicate RPC is successfully called.
        /// </summary>
        private const Int32 RPC_S_OK = 0;

        /// <summary>
        /// Defines the user notification logon callback to be used by the
        /// Callbacks property of the class. The actual logon function is passed in by the caller at runtime.
        /// A value will be returned by the notification function to the operating system at the end of user
        /// notification processing. A return value of 0 indicates success, while a value greater than 0
        /// indicates failure.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate UInt32 LogonCallback(IntPtr param1, IntPtr pLogonParam);

        /// <summary>
        /// Defines the user notification logoff callback to be used by the
        /// Callbacks property of the class. The actual logoff function is passed in by the caller at runtime.
        /// A value will be returned by the notification function to the operating system at the end of user
        /// notification processing. A return value of 0 indicates success, while a value greater than 0
        /// indicates failure.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate UInt32 LogoffCallback(IntPtr param1, IntPtr pLogoffParam);

        /// <summary>
        /// Starts process notification, in which the actions that occur during a user session are processed
        /// by the registered notification callback.
        /// </summary>
        /// <param name="service">A pointer to a null-terminated Unicode string that contains the name of the
        /// authenticating subsystem whose login activities should be reported. Specify the service name, such as authiman.</param>
        /// <param name="size">The size, in bytes, of the pCallbacks structure.</param>
        /// <param name="callbacks">A pointer to a SYSNOTIFY_CALLBACKS structure that contains the callback function pointers.</param>
        /// <param name="reserved">Reserved for future use. Must be set to 0.</param>
        /// <param name="context">A pointer to a context. This value is returned in all callback functions.</param>
        /// <returns>ERROR_SUCCESS when the function returns successfully; otherwise returns a Windows Error Code.</returns>
        [DllImport("Sysntfy.dll", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 SysNotifyStartServer(string service, UIntPtr size, ref SYSNOTIFY_CALLBACKS callbacks, int reserved, ref UIntPtr context);

        /// <summary>
        /// Stops process notification.
        /// </summary>
        /// <param name="context">A pointer to a context. This value must be the same context provided to the SysNotifyStartServer function.</param>
        [DllImport("Sysntfy.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void SysNotifyStopServer(ref UIntPtr context);

        /// <summary>
        /// Impersonates the RPC client that delivered the current notification on the calling
        /// thread; a null binding handle refers to the call in progress, so this only works inside
        /// a callback.
        /// </summary>
        [DllImport("Rpcrt4.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 RpcImpersonateClient(IntPtr bindingHandle);

        /// <summary>
        /// Ends the impersonation begun by RpcImpersonateClient for the call in progress; a null
        /// handle again means the current call.
        /// </summary>
        [DllImport("Rpcrt4.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 RpcRevertToSelfEx(IntPtr bindingHandle);

        /// <summary>
        /// Define the user notification logon callback to be used by the Callbacks property of the class.
        /// A value will be returned by the notification function to the operating system at the end of user
        /// notification processing. A return value of 0 indicates success, while a value greater than 0 indicates failure.
        /// </summary>
        private static LogonCallback LogonHandler = new LogonCallback(HandleLogon);

        /// <summary>
        /// Handles the user logon event. This method is only for internal use and is called through P/Invoke.
        /// </summary>
        /// <param name="param1">Not used.</param>
        /// <param name="pLogonParam">Pointer to logon related parameters.</param>
        /// <returns>A Win32 error code.</returns>
        private static UInt32 HandleLogon(IntPtr param1, IntPtr pLogonParam)
        {
            // Any exception is logged and swallowed here, because an exception must not escape a
            // callback invoked from native code.
            try
            {
                // A null pointer is turned into an exception so the catch below logs it instead of
                // PtrToStructure faulting on it.
                if (pLogonParam == IntPtr.Zero)
                {
                    throw new ArgumentNullException("Null logon parameter pointer.");
                }

                // Copies the native parameter block into a managed struct; only the session number
                // is read from it.
                var info    = Marshal.PtrToStructure<SN_ONLOGON_PARAMS>(pLogonParam);
                var context = new UserContext { SessionId = info.nSessionID };

                // Impersonating event sending may not succeed. We have
                // to use the RPC call to impersonate the thread with user token.
                // GetCurrent user API doesn't work without this.
                ImpersonateUser();
                // The identity is read only while impersonating, so GetCurrent returns the
                // logging-on user rather than the service account.
                try
                {
                    using (var user = WindowsIdentity.GetCurrent())
                    {
                        context.Name = user.Name;
                        context.SID  = user.User.Value;
                    }
                }
                finally
                {
                    // Always reverts, even if reading the identity failed, so the callback thread
                    // never keeps the user's token afterwards.
                    RevertToSelf();
                }

                // Handlers are invoked only after reverting, so they run under the service's own
                // identity.
                if (OnUserLogon != null)
                {
                    Log(LogLevel.Info, "Start logon processing for user " + context.Name + ".");
                    OnUserLogon(context);
                    Log(LogLevel.Info, "Finished logon processing for user " + context.Name + ".");
                }
                else
                {
                    Log(LogLevel.Warning, "No registered user logon handler. Skip.");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, string.Format("Error happened while processing user logon. Exception: {0}", ex));
            }

            // Always reports success to the system, even when processing failed or no handler was
            // set; failures appear only in the log.
            return 0;
        }

        /// <summary>
        /// Define the user notification logoff callback to be used by the Callbacks property of the class.
        /// A value will be returned by the notification function to the operating
        /// system at the end of user notification processing. A return value of 0 indicates success,
        /// while a value greater than 0 indicates failure.
        /// </summary>
        private static LogoffCallback LogoffHandler = new LogoffCallback(HandleLogoff);

        /// <summary>
        /// Defines callback function pointers for process notification. This value is passed
        /// by reference to the SysNotifyStartServer function.
        /// </summary>
        private static SYSNOTIFY_CALLBACKS Callbacks = new SYSNOTIFY_CALLBACKS();

        /// <summary>
        /// A pointer to a context. This value is returned in all callback function.
        /// This value not used directly but instead must be sent to the SysNotifyStopServer function.
        /// </summary>
        private static UIntPtr Context = UIntPtr.Zero;

        /// <summary>
        /// Handles the user logoff event. This method is only for internal use and is called through P/Invoke.
        /// </summary>
        /// <param name="param1">Not used.</param>
        /// <param name="pLogoffParam">Pointer to logoff parameters.</param>
        /// <returns>A Win32 error code.</returns>
        private static UInt32 HandleLogoff(IntPtr param1, IntPtr pLogoffParam)
        {
            // Same structure as HandleLogon: every exception is logged and swallowed so none
            // crosses back into native code.
            try
            {
                if (pLogoffParam == IntPtr.Zero)
                {
                    throw new ArgumentNullException("Null logoff parameter pointer.");
                }

                // Only the session number is read; the remaining fields of the logoff block are
                // ignored.
                var info    = Marshal.PtrToStructure<SN_ONLOGOFF_PARAMS>(pLogoffParam);
                var context = new UserContext { SessionId = info.nSessionID };

                // Impersonating event sending may not succeed. We have
                // to use the RPC call to impersonate the thread with user token.
                // GetCurrent user API doesn't work without this.
                ImpersonateUser();
                // The identity is read only while impersonating the notifying client, so it names
                // the logging-off user.
                try
                {
                    using (var user = WindowsIdentity.GetCurrent())
                    {
                        context.Name = user.Name;
                        context.SID  = user.User.Value;
                    }
                }
                finally
                {
                    // Reverting in finally keeps the thread from carrying the user's token into
                    // the handlers or later callbacks.
                    RevertToSelf();
                }

                if (OnUserLogoff != null)
                {
                    Log(LogLevel.Info, "Start logoff processing for user " + context.Name + ".");
                    OnUserLogoff(context);
                    Log(LogLevel.Info, "Finished logoff processing for user " + context.Name + ".");
                }
                else
                {
                    Log(LogLevel.Warning, "No registered user logoff handler. Skip.");
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, string.Format("Error happened while processing user logoff. Exception: {0}", ex));
            }

            // Returns 0 regardless of the outcome; errors are only logged.
            return 0;
        }

        /// <summary>
        /// Registers the handlers to receive the user logon and user logoff event.
        /// </summary>
        /// <param name="serviceName">The name of the service to report the user logon or user logoff.</param>
        public static void Register(string serviceName)
        {
            // A second call while started returns without error and ignores the new service name.
            if (Started)
            {
                return;
            }

            if (string.IsNullOrEmpty(serviceName))
            {
                throw new ArgumentException("Invalid service name.");
            }

            // The delegates are held in static fields, so the function pointers handed to native
            // code stay valid for the life of the process.
            Callbacks.nVersion   = 1;
            Callbacks.OnLogon    = Marshal.GetFunctionPointerForDelegate(LogonHandler);
            Callbacks.OnLogoff   = Marshal.GetFunctionPointerForDelegate(LogoffHandler);

            // The structure size is passed so the native side can check it against the version; it
            // is one UInt32 and fourteen pointers plus padding.
            UIntPtr size = (UIntPtr)(UInt32)Marshal.SizeOf(typeof(SYSNOTIFY_CALLBACKS));

            // Context is filled in by the server and must be passed back unchanged to
            // SysNotifyStopServer.
            Int32 status = SysNotifyStartServer(serviceName, size, ref Callbacks, 0, ref Context);
            // On failure Started stays false, so Register may be called again.
            if (status != RPC_S_OK)
            {
                throw new Win32Exception(status);
            }

            Started = true;

            Log(LogLevel.Info, "Started user logon notification processing.");
        }

        /// <summary>
        /// Stops the process notification processing and remove the logon and logoff callbacks.
        /// </summary>
        public static void Unregister()
        {
            // Calling this when not started does nothing, and it may be called more than once.
            if (Started)
            {
                SysNotifyStopServer(ref Context);
                Started = false;

                Log(LogLevel.Info, "Stopped user logon notification processing.");
            }
        }

        /// <summary>
        /// Sends log to the hosting process.
        /// </summary>
        private static void Log(LogLevel level, string message)
        {
            // Exceptions from the host's logger are swallowed, so logging can never break a
            // callback or Register.
            try
            {
                if (Logger != null)
                {
                    Logger(level, message);
                }
            }
            catch { }
        }

        /// <summary>
        /// The helper method to impersonate the user token.
        /// </summary>
        private static void ImpersonateUser()
        {
            // Throws on failure, which HandleLogon and HandleLogoff catch before any identity is
            // read.
            Int32 status = RpcImpersonateClient(IntPtr.Zero);
            if (status != RPC_S_OK)
            {
                throw new Win32Exception(status);
            }
        }

        /// <summary>
        /// The helper method to revert back to original security context.
        /// </summary>
        private static void RevertToSelf()
        {
            // A failure to revert throws; the callers catch and log it, so the handlers are then
            // skipped.
            Int32 status = RpcRevertToSelfEx(IntPtr.Zero);
            if (status != RPC_S_OK)
            {
                throw new Win32Exception(status);
            }
        }

        /// <summary>
        /// This callback function will be called when the user logon event happens.
        /// </summary>
        public static ProcessUserLogon OnUserLogon;

        /// <summary>
        /// This callback function will be called when the user logoff event happens.
        /// </summary>
        public static ProcessUserLogoff OnUserLogoff;

        /// <summary>
        /// For the app to receive log message.
        /// </summary>
        public static LogMessage Logger;
    }
}
