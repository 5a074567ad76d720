/*
 * Starts the app: runs ApplicationBootstrap.Configure, then Form1's message loop until that form
 * closes.
 */
using System;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationBootstrap.Configure();
        Application.Run(new TechnicianHelperNet8.Form1());
    }
}
