using System.Windows.Forms;

/// <summary>
/// The start-up configuration of a Windows Forms application: visual styles and the default text
/// rendering, set before the first window is created.
/// </summary>
static class ApplicationBootstrap
{
    internal static void Configure()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
