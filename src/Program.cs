/*
 * Runs MainForm on an STA thread with visual styles until the window closes.
 */
using System;
using System.Windows.Forms;

namespace QuickCast
{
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
