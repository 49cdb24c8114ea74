using System;
using System.Windows.Forms;

namespace Touch_InCall_Screen_Tweak
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [MTAThread]
        static void Main()
        {
            Application.Run(new ConfigForm());
        }
    }
}
