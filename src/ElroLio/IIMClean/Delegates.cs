using System;

namespace ElroLio.IIMClean
{
    /// <summary>
    /// Reads a value on the window thread.
    /// </summary>
    public delegate object UiCallback();

    public delegate void StatusEventHandler(object sender, EventArgs e);

    public delegate void DevicesLoadedHandler(object sender, EventArgs e);

    public delegate void LibraryUnloadedHandler(object sender, EventArgs e);
}
