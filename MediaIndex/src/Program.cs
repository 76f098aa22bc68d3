/*
 * Entry point of the main program: it turns on visual styles and runs MainForm on an STA thread
 * until that form closes.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace MediaIndex
{
    static class Program
    {
        public static readonly string Name = "MediaIndex";
        public static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
