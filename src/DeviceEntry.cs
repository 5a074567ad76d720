using System;

#pragma warning disable

/// <summary>
/// Entries sort by Name through string.Compare, which is culture-sensitive and places null before
/// any string.
/// </summary>
internal class DeviceEntry : IComparable
{
    // Fields
    private string name;
    private string vendor;
    private string path;
    private string version;
    private string author;
    private string comment;
    private string key;
    private bool isSelected;

    // Properties
    internal string Name
    {
        get
        {
            return name;
        }
        set
        {
            name = value;
        }
    }
    internal string Vendor
    {
        get
        {
            return vendor;
        }
        set
        {
            vendor = value;
        }
    }
    internal string Path
    {
        get
        {
            return path;
        }
        set
        {
            path = value;
        }
    }
    internal string Version
    {
        get
        {
            return version;
        }
        set
        {
            version = value;
        }
    }
    internal string Author
    {
        get
        {
            return author;
        }
        set
        {
            author = value;
        }
    }
    internal string Comment
    {
        get
        {
            return comment;
        }
        set
        {
            comment = value;
        }
    }
    internal string Key
    {
        get
        {
            return key;
        }
        set
        {
            key = value;
        }
    }
    internal bool IsSelected
    {
        get { return isSelected; }
        set { isSelected = value; }
    }
    internal string driverRegPath { get { return Version; } set { Version = value; } }
    internal string driverCode { get { return Name; } set { Name = value; } }
    internal string vendorName { get { return Author; } set { Author = value; } }
    internal string driverPath { get { return Vendor; } set { Vendor = value; } }
    internal string exceptionDescription { get { return Path; } set { Path = value; } }
    internal string driverVersion { get { return Key; } set { Key = value; } }
    internal string productVersion { get { return Comment; } set { Comment = value; } }
    internal bool isLoaded { get { return IsSelected; } set { IsSelected = value; } }
    internal string cec { get { return Name; } }
    internal string cei { get { return Name; } }

    // Methods
    public override string ToString()
    {
        // A null Name is not equal to "", so null is returned as is. Only an empty Name falls back
        // to the type name.
        if (Name != string.Empty!)
        {
            return Name;
        }
        return base.ToString();
    }
    /// <summary>
    /// The hash is reference-based, which stays consistent with Equals since Equals is not
    /// overridden.
    /// </summary>
    public override int GetHashCode()
    {
        return base.GetHashCode();
    }
    int IComparable.CompareTo(object obj)
    {
        // Any other type throws InvalidCastException, and a null obj throws NullReferenceException
        // when other.Name is read.
        DeviceEntry other = (DeviceEntry)obj;
        return string.Compare(name, other.Name);
    }
}
#pragma warning restore
