/*
 * An exception with an error code, plus a logger that writes messages as "source: Ecode: message"
 * at the chosen severity.
 */
using System;
using log4net;

namespace Dorrevio.Net.Utility
{
    public enum ERROR_CODE
    {
        AGENT_CREDENTIAL_AUTHENTICATION_FAILED,
        AGENT_CREDENTIAL_LOCAL_NOT_FOUND,
        DORREVIO_INVALIDARGS,
        DORREVIO_INTERNALERROR
    }

    public enum ERROR_SEVERITY
    {
        ERROR,
        WARN,
        INFO
    }

    public class DorrevioException : Exception
    {
        /// <summary>
        /// One logger shared by every LogException call.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(DorrevioException));

        public ERROR_CODE ErrorCode { get; }

        public DorrevioException(ERROR_CODE errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public static void LogException(string source, string message, ERROR_CODE errorCode, ERROR_SEVERITY severity, Exception ex)
        {
            // The E is joined to the enum name, so DORREVIO_INTERNALERROR gives
            // "EDORREVIO_INTERNALERROR".
            string text = $"{source}: E{errorCode}: {message}";
            switch (severity)
            {
                case ERROR_SEVERITY.ERROR: log.Error(text, ex); break;
                case ERROR_SEVERITY.WARN: log.Warn(text, ex); break;
                // INFO and any undefined severity log at Info.
                default: log.Info(text, ex); break;
            }
        }
    }
}
