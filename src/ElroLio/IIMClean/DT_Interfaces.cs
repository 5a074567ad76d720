namespace ElroLio.IIMClean
{
    public interface DT_IDAD
    {
    }

    public interface DT_IGenericResponse<T>
    {
        DT_Com_Result CommResult { get; }
        T Data { get; }
    }

    public interface DT_ISelfTestResponse<T>
    {
        T Data { get; }
    }

    public interface DT_IECUData
    {
        byte[] Address { get; }
        byte[] Data { get; }
    }

    public interface DT_IMpr
    {
        DT_Com_Result CommResult { get; }
        DT_IECUData[] Data { get; }
    }

    public interface IJ2534Result
    {
        DT_Com_Result ComResult { get; }
    }

    public interface IBluetoothDevices
    {
    }
}
