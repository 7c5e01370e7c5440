/*
 * Runs the Windows Forms message loop with gsForm as the main form; the application ends when that
 * form closes.
 */
using System;
using System.Windows.Forms;

namespace callaNix
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [MTAThread]
        static void Main()
        {
            Application.Run(new dalreNor.Interface.gsForm());
        }
    }
}
