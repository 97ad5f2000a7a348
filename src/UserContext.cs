namespace Obrotro.Wem.Native.SysNotify
{
    /// <summary>
    /// Class containing extra user context.
    /// </summary>
    public class UserContext
    {
        /// <summary>
        /// Contains all possible error code when Windows logons/logoffs users.
        /// </summary>
        public enum ErrorCode
        {
            /// <summary>
            /// The default for a new UserContext, since enum fields start at zero.
            /// </summary>
            NoError = 0x00000,
            /// <summary>
            /// Follows NoError, so it has the value 1; UserPolicyTimeout is 2.
            /// </summary>
            UserPolicyError,
            UserPolicyTimeout
        };

        /// <summary>
        /// The Windows session id.
        /// </summary>
        public uint SessionId { get; set; }

        /// <summary>
        /// The user name of the current user.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The SID of the current user.
        /// </summary>
        public string SID { get; set; }

        /// <summary>
        /// The StoreFront User name.
        /// </summary>
        public string IcaSessionUserName { get; set; }

        /// <summary>
        /// The StoreFront User SID.
        /// </summary>
        public string IcaSessionUserSid{ get; set; }

        /// <summary>
        /// The client session Transaction ID.
        /// </summary>
        public string TransactionId{ get; set; }

        /// <summary>
        /// The client session key.
        /// </summary>
        public string SessionKey{ get; set; }

        /// <summary>
        /// This is an ICA session.
        /// </summary>
        public bool IsIcaSession{ get; set; }

        /// <summary>
        /// Use to show error code when Windows logons/logoffs users.
        /// NoError by default (Everything is good).
        /// </summary>
        public ErrorCode Error { get; set; }
    }
}
