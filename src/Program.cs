using System;
using System.IO;
using System.Windows.Forms;

namespace BRIVIREX
{
    static class Program
    {
        /// <summary>
        /// The exe's folder; the self-test and the headless API test write their results here.
        /// </summary>
        public static readonly String AppDir = AppDomain.CurrentDomain.BaseDirectory;

        public static readonly String SelfTestPath = Path.Combine(AppDir, "app-selftest.txt");

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm form = new MainForm();
            form.SelfTest = Array.IndexOf(args, "--selftest") >= 0;
            Application.Run(form);
        }
    }
}
