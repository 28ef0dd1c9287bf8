using System;
using System.Windows.Forms;

namespace TelmeTro
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                // a telmetro: link, as RegisterScheme hands it on: velvavo.exe beside this exe reads it
                string velvavo = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "velvavo.exe");
                System.Diagnostics.Process.Start(velvavo, "\"" + args[0] + "\"");
                return;
            }
            MainForm.RegisterScheme();
            Application.Run(new MainForm());
        }
    }
}
