using System;
using System.Windows.Forms;

namespace MandelbrotMP
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks in the message loop until the Mandelbrot form is closed.
            Application.Run(new Mandelbrot());
        }
    }
}
