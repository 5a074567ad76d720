/// <summary>
/// Plain holder of a request id, the length of its data and two flags. The setters store values
/// as given, with no range checks.
/// </summary>
internal class PidInfo
{
    private byte _id;

    private int _dataLength;

    private bool _isEnabled;

    private bool _isActive;

    internal byte Id
    {
        get
        {
            return _id;
        }

        set
        {
            _id = value;
        }
    }

    internal int DataLength
    {
        get
        {
            return _dataLength;
        }

        set
        {
            _dataLength = value;
        }
    }

    internal bool IsEnabled
    {
        get
        {
            return _isEnabled;
        }

        set
        {
            _isEnabled = value;
        }
    }

    internal bool IsActive
    {
        get { return _isActive; }
        set { _isActive = value; }
    }

    public PidInfo()
    {
    }
}
