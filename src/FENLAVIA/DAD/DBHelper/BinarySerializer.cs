using System.Collections.Generic;
using FENLAVIA.DAD.DTObjects;

namespace FENLAVIA.DAD.DBHelper
{
    internal static class BinarySerializer
    {
        internal static byte[] SerializeToBytes(List<AutoMapping> mappings) => ObjectSerializer.Serialize(mappings);
    }
}
