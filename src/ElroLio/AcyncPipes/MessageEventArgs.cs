using System;

namespace ElroLio.AcyncPipes
{
    public class MessageEventArgs : EventArgs
    {
    }
}
