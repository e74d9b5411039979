using System;
using System.Windows.Forms;

namespace Lzard_TBX_NET40
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Form1());
        }
    }
}
