namespace Obrotro.Wem.Native.SysNotify
{
    /// <summary>
    /// This is a callback function which will be passed to SysNotifyHelper.
    /// </summary>
    /// <param name="context">The context for the logon action.</param>
    public delegate void ProcessUserLogon(UserContext context);

    /// <summary>
    /// This is a callback function which will be passed to SysNotifyHelper.
    /// </summary>
    /// <param name="context">The context for the logoff action.</param>
    public delegate void ProcessUserLogoff(UserContext context);
}
