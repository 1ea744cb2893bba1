/*
 * Starts the connector by running MainForm on a single-threaded apartment thread, which Windows
 * Forms needs, until that form closes.
 */
using System;
using System.Windows.Forms;

namespace CloudConnector
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
