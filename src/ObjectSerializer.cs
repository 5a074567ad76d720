using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;

internal static class ObjectSerializer {
	public static byte[] Serialize<T>(T value)
	{
		byte[] result = null;
		BinaryFormatter binaryFormatter = new BinaryFormatter();
		using (MemoryStream memoryStream = new MemoryStream())
		{
			binaryFormatter.Serialize(memoryStream, value);
			memoryStream.Seek(ConstantProvider.Next(1), SeekOrigin.Begin);
			result = memoryStream.ToArray();
		}
		return result;
	}
}
