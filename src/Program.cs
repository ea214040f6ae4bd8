using System;
using System.Windows.Forms;

namespace MDisplayDFU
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
