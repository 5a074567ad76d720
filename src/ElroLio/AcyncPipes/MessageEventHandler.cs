/*
 * Defines the message kinds used by IMessage and a delegate for events that carry
 * MessageEventArgs.
 */
using System;

namespace ElroLio.AcyncPipes
{
    [Serializable]
    public enum MessageType
    {
        /// <summary>
        /// First member, so a default MessageType value is this one.
        /// </summary>
        UpdateRequired,
        UserWarningType,
        FileUploadType,
        ExceptionType,
        Ping,
        OpenSalesAndSupportMessage,
        Error,
        Debug,
        WARNING,
        CRITICAL_POPUP_WARN,
        CON_SUCCESS_LOG_FILE,
        TRACE
    }

    public delegate void MessageEventHandler(object sender, MessageEventArgs args);
}
