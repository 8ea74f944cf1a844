/*
 * Turns on visual styles and GDI text rendering, then runs MainForm's message loop on an STA
 * thread until it closes.
 */
using System;
using System.Windows.Forms;

namespace DFU_Example
{
    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
