/// <summary>
/// Plain holder of a channel's priority, timeout and two flags. The setters store values as given,
/// with no range checks.
/// </summary>
internal class ChannelState
{
    private byte _priority;

    private int _timeout;

    private bool _isEnabled;

    private bool _isActive;

    internal byte Priority
    {
        get
        {
            return _priority;
        }

        set
        {
            _priority = value;
        }
    }

    internal int Timeout
    {
        get
        {
            return _timeout;
        }

        set
        {
            _timeout = value;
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

    public ChannelState()
    {
    }
}
