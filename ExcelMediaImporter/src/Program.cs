using System;
using System.Windows.Forms;

namespace ExcelMediaImporter
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // The log goes to the console and a file, as App.config sets it.
            log4net.Config.XmlConfigurator.Configure();
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
