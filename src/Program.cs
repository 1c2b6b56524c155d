/*
 * The start: opens the one window, with the video path given on the command line, if any, as its
 * startup path.
 */
using System;
using System.Windows.Forms;

internal static class Program {
    [STAThread]
    private static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // A missing argument gives null, which CutWindow.OnLoad skips.
        Application.Run(new CutWindow(args.Length > 0 ? args[0] : null));
    }
}
