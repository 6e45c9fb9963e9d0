using FlowVision.Bll;
using FlowVision.View;
using System;
using System.Windows.Forms;

namespace FlowVision
{
    static class Program
    {
        /// <summary>
        /// Environment.TickCount at start; the running time shown is counted from it.
        /// </summary>
        public static int StartTime;

        [STAThread]
        static void Main()
        {
            StartTime = Environment.TickCount;
            Initialization.Start();
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
            // Closing the window ends the process and its background pollers.
            Environment.Exit(0);
        }
    }
}
