/*
 * Starts the application on an STA thread with visual styles and GDI text rendering, then runs
 * MainForm until it closes.
 */
using System;
using System.Windows.Forms;

namespace ElteLix.PrintAgent.DirectoryServiceAssistant
{
    /// <summary>
    /// Start of DirectoryServiceAssistant.exe.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
