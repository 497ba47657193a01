/*
 * Starts the WinForms application with visual styles and runs Form1 as the main form until its
 * message loop ends.
 */
using System;
using System.Windows.Forms;

namespace FullScreenWebApp
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
