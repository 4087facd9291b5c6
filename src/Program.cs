/*
 * Runs the calculator window on an STA thread with visual styles until it closes.
 */
using System;
using System.Windows.Forms;

internal static class Program {
    [STAThread]
    private static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new CalculatorWindow());
    }
}
