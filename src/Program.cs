/*
 * Enables visual styles and runs Form1 on a single-threaded apartment thread until it closes.
 */
using System;
using System.Windows.Forms;

namespace App
{
    internal static class Program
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
