using System;

using Obrotro.Wem.Native.SysNotify;

namespace Obrotro.Wem.Native.SysNotify.Example
{
    /// <summary>
    /// Hears of user logons and logoffs as a service would, until Enter is pressed.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Registers for the service named by the first argument, or Example when there is none.
        /// </summary>
        public static void Main(string[] args)
        {
            SysNotifyHelper.Logger = (level, message) => Console.WriteLine("[" + level + "] " + message);
            SysNotifyHelper.OnUserLogon = context => Console.WriteLine(
                "Logon: session " + context.SessionId + ", user " + context.Name + ", SID " + context.SID);
            SysNotifyHelper.OnUserLogoff = context => Console.WriteLine(
                "Logoff: session " + context.SessionId + ", user " + context.Name + ", SID " + context.SID);

            SysNotifyHelper.Register(args.Length > 0 ? args[0] : "Example");
            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            SysNotifyHelper.Unregister();
        }
    }
}
