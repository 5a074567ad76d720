using FENLAVIA.DAD.IMc.Objects;

namespace DT.IMcDriver
{
    internal static class MessageSerializers
    {
        internal static byte[] SerializeMessage(DTMessage message) => ObjectSerializer.Serialize(message);
    }
}
