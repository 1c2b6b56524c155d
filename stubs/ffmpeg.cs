/*
 * Stand-in for the Windows ffmpeg.exe in the release archive that Engine downloads, which can't
 * run here. Mono starts this managed .exe by itself; it hands its arguments over to Debian's
 * /usr/bin/ffmpeg with execv, which keeps the process id, so Engine's Kill on cancel reaches ffmpeg.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

internal static class StandIn {
    [DllImport("libc", SetLastError = true)]
    private static extern int execv(string path, string[] argv);

    private static int Main(string[] args) {
        // argv repeats the program's name first and ends with null, as execv expects.
        var argv = new[] { "/usr/bin/ffmpeg" }.Concat(args).Concat(new string[] { null }).ToArray();
        execv(argv[0], argv);
        Console.Error.WriteLine("/usr/bin/ffmpeg could not be started: error " + Marshal.GetLastWin32Error());
        return 1;
    }
}
