using System;

namespace SqlGuard.Core.Logging
{
    /// <summary>
    /// Astrazione del persistence layer con un contratto preciso: mai bloccare lo
    /// SSMS parent. Le implementazioni che effettuano persistenza fanno swallow delle
    /// eccezioni interne.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Implementations must not throw to the caller.
        /// </summary>
        void LogError(string message, Exception ex);
        void LogInfo(string message);
    }
}
