using System;
using ElroLio.AcyncPipes;

namespace FENLAVIA.DAD.IMc.Objects
{
    /// <summary>
    /// A message for the pipe listeners. MessageSerializers turns it into the bytes
    /// NamedPipeStreamClient sends.
    /// </summary>
    [Serializable]
    public class DTMessage : IMessage
    {
        public DTMessage(MessageType messageType)
        {
            MessageType = messageType;
            MessageDateTime = DateTime.Now;
        }

        public string SystemFile { get; set; }
        public MessageType MessageType { get; set; }
        public DateTime MessageDateTime { get; set; }
        public string WarningTitle { get; set; }
        public string WarningMsg { get; set; }
        public string SerialNumber { get; set; }
        public bool IsConnected { get; set; }
        public object ExtraPayLoad { get; set; }
    }
}
