/*
 * Describes one installed pass-thru device library: a name, a library path, version strings, a
 * registry key path and whether the library file exists. Each of the eight fields has a plain
 * property. A second set of lower-case aliases reads and writes the same fields under other names,
 * so both spellings stay in step. Entries sort by name through IComparable.
 */
using System;

#pragma warning disable

internal class DeviceEntry : IComparable
{
    // Fields
    private string name;
    private string libraryPath;
    private string path;
    private string registryKeyPath;
    private string manufacturer;
    private string libraryProductVersion;
    private string libraryFileVersion;
    private bool libraryExists;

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
    internal string LibraryPath
    {
        get
        {
            return libraryPath;
        }
        set
        {
            libraryPath = value;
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
    internal string RegistryKeyPath
    {
        get
        {
            return registryKeyPath;
        }
        set
        {
            registryKeyPath = value;
        }
    }
    internal string Manufacturer
    {
        get
        {
            return manufacturer;
        }
        set
        {
            manufacturer = value;
        }
    }
    internal string LibraryProductVersion
    {
        get
        {
            return libraryProductVersion;
        }
        set
        {
            libraryProductVersion = value;
        }
    }
    internal string LibraryFileVersion
    {
        get
        {
            return libraryFileVersion;
        }
        set
        {
            libraryFileVersion = value;
        }
    }
    internal bool LibraryExists
    {
        get { return libraryExists; }
        set { libraryExists = value; }
    }
    /// <summary>
    /// Each alias below forwards to a main property. Setting driverCode changes Name, and
    /// driverName and displayName then see the new value too. exceptionDescription maps to Path,
    /// not to any error field.
    /// </summary>
    internal string driverRegPath { get { return RegistryKeyPath; } set { RegistryKeyPath = value; } }
    internal string driverCode { get { return Name; } set { Name = value; } }
    internal string vendorName { get { return Manufacturer; } set { Manufacturer = value; } }
    internal string driverPath { get { return LibraryPath; } set { LibraryPath = value; } }
    internal string exceptionDescription { get { return Path; } set { Path = value; } }
    internal string driverVersion { get { return LibraryFileVersion; } set { LibraryFileVersion = value; } }
    internal string productVersion { get { return LibraryProductVersion; } set { LibraryProductVersion = value; } }
    internal bool isLoaded { get { return LibraryExists; } set { LibraryExists = value; } }
    /// <summary>
    /// These two aliases have no setter; Name can only be changed through Name or driverCode.
    /// </summary>
    internal string driverName { get { return Name; } }
    internal string displayName { get { return Name; } }

    // Methods
    public override string ToString()
    {
        // Only an exactly empty Name falls back to object.ToString, which gives the type name.
        if (Name != string.Empty!)
        {
            return Name;
        }
        return base.ToString();
    }
    public override int GetHashCode()
    {
        return base.GetHashCode();
    }
    int IComparable.CompareTo(object obj)
    {
        // The cast throws InvalidCastException when obj is not a DeviceEntry, and a null obj fails
        // when other.Name is read. string.Compare orders a null name before any other.
        DeviceEntry other = (DeviceEntry)obj;
        return string.Compare(name, other.Name);
    }
}
#pragma warning restore
