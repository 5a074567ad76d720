/*
 * Declares a read-write message record: type, timestamp, warning text, serial number, connection
 * flag and an untyped extra payload.
 */
using System;

namespace ElroLio.AcyncPipes
{
    public interface IMessage
    {
        string SystemFile { get; set; }
        MessageType MessageType { get; set; }
        DateTime MessageDateTime { get; set; }
        string WarningTitle { get; set; }
        string WarningMsg { get; set; }
        string SerialNumber { get; set; }
        bool IsConnected { get; set; }
        object ExtraPayLoad { get; set; }
    }
}
