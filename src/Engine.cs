/*
 * Trims one video for CutWindow. Run first makes sure the editing tool, ffmpeg, is installed in a
 * per-user folder, downloading and unpacking it on the first run only. It then lets ffmpeg measure
 * the audio with silencedetect, shortens every quiet stretch that the preset allows, and has ffmpeg
 * write the kept parts, picture and sound alike, to a new file next to the source. Every message
 * that reaches the user, through report or an exception, is in the window's language.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

internal static class Engine {
    /// <summary>
    /// The release archive of a Windows ffmpeg build; the PAUSETRIMMER_TOOL_URL environment variable
    /// replaces it.
    /// </summary>
    private const string ToolAddress = "https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-n7.1-latest-win64-gpl-7.1.zip";
    /// <summary>
    /// Indexed by the preset tile: the shortest quiet stretch, in seconds, that is shortened, and the
    /// length it is shortened to. Gentle keeps the longest pauses and Tight the shortest.
    /// </summary>
    private static readonly double[][] Presets = { new[] { 2.0, 1.0 }, new[] { 1.0, 0.5 }, new[] { 0.6, 0.25 } };
    /// <summary>
    /// Matches the input's length in ffmpeg's header and the position in its progress lines.
    /// </summary>
    private static readonly Regex Clock = new Regex(@"(Duration: |time=)(\d+):(\d+):(\d+(?:\.\d+)?)");
    private static readonly Regex Silence = new Regex(@"silence_(start|end): (-?\d+(?:\.\d+)?)");

    public static string Run(string source, int preset, bool english, Action<string> report, CancellationToken cancel) {
        string tool = GetTool(english, report, cancel);
        double duration = 0, start = -1;
        bool opened = false, sound = false;
        var quiet = new List<double[]>();
        string measuring = T(english, "正在分析声音… ", "Measuring audio levels… ");
        // Only the sound is decoded, since silencedetect needs nothing else.
        string arguments = String.Format(CultureInfo.InvariantCulture, "-hide_banner -nostdin -i \"{0}\" -vn -af silencedetect=noise=-30dB:d={1} -f null -", source, Presets[preset][0]);
        int code = RunTool(tool, arguments, cancel, line => {
            opened |= line.Contains("Stream #0:"); sound |= line.Contains("Audio:");
            // A video whose header gives no length, as recorded streams often do, is measured by
            // how far ffmpeg has read.
            duration = Math.Max(duration, Watch(line, duration, measuring, report));
            var match = Silence.Match(line);
            if (!match.Success) return;
            // Silence from the very start is reported a little before zero.
            double at = Math.Max(0, Number(match.Groups[2].Value));
            if (match.Groups[1].Value == "start") start = at;
            else if (start >= 0) { quiet.Add(new[] { start, at }); start = -1; }
        });
        if (code != 0) throw new InvalidOperationException(opened && !sound ? T(english, "这个视频没有声音，无法按声音剪辑。", "This video has no sound track, so there are no pauses to find.") : Failure(english));
        // A quiet stretch still open at the end runs to the end of the video.
        if (start >= 0) quiet.Add(new[] { start, duration });

        // Each long quiet stretch keeps half the preset's length at either side, so speech never
        // starts or ends abruptly.
        var kept = new List<string>();
        double position = 0, length = duration, margin = Presets[preset][1] / 2;
        foreach (var stretch in quiet) {
            kept.Add(String.Format(CultureInfo.InvariantCulture, "between(t,{0:0.###},{1:0.###})", position, stretch[0] + margin));
            position = stretch[1] - margin;
            length -= position - stretch[0] - margin;
        }
        kept.Add(String.Format(CultureInfo.InvariantCulture, "gte(t,{0:0.###})", position));

        string output = null, name = Path.GetFileNameWithoutExtension(source), extension = Path.GetExtension(source);
        // A new name is taken each time, so neither the source nor an earlier result is overwritten.
        for (int number = 1; output == null || File.Exists(output); number++)
            output = Path.Combine(Path.GetDirectoryName(source), name + (number == 1 ? " (trimmed)" : " (trimmed " + number + ")") + extension);
        // The filter goes through a file, since a long video's list of parts can outgrow a command
        // line. Both streams are renumbered from their kept frames, which keeps them in step.
        string script = Path.GetTempFileName(), selection = String.Join("+", kept);
        File.WriteAllText(script, "[0:v]select='" + selection + "',setpts=N/FRAME_RATE/TB[v];[0:a]aselect='" + selection + "',asetpts=N/SR/TB[a]");
        string writing = T(english, "正在导出视频… ", "Writing the trimmed video… ");
        try {
            arguments = String.Format("-hide_banner -nostdin -i \"{0}\" -filter_complex_script \"{1}\" -map [v] -map [a] \"{2}\"", source, script, output);
            if (RunTool(tool, arguments, cancel, line => Watch(line, length, writing, report)) != 0) throw new InvalidOperationException(Failure(english));
            return output;
        } catch {
            // A cancelled or failed write leaves no partial video behind.
            File.Delete(output);
            throw;
        } finally { File.Delete(script); }
    }

    /// <summary>
    /// Returns the path of the installed ffmpeg.exe. The archive is downloaded and unpacked beside
    /// the install folder, and only a complete copy is moved into it, so a failed or cancelled
    /// download leaves nothing that a later run would take for the tool.
    /// </summary>
    private static string GetTool(bool english, Action<string> report, CancellationToken cancel) {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PauseTrimmer");
        string installed = Path.Combine(folder, "ffmpeg"), archive = Path.Combine(folder, "download.zip"), unpacked = Path.Combine(folder, "download");
        if (Directory.Exists(installed)) return FindTool(installed);
        try {
            Directory.CreateDirectory(folder);
            using (var client = new WebClient())
            using (cancel.Register(client.CancelAsync)) {
                int shown = -1;
                // The percentage changes far less often than the event fires, so repeats are skipped.
                client.DownloadProgressChanged += (sender, args) => {
                    if (args.ProgressPercentage != shown) report(T(english, "正在下载剪辑工具… ", "Downloading the editing tool… ") + (shown = args.ProgressPercentage) + "%");
                };
                client.DownloadFileTaskAsync(new Uri(Environment.GetEnvironmentVariable("PAUSETRIMMER_TOOL_URL") ?? ToolAddress), archive).GetAwaiter().GetResult();
            }
            ZipFile.ExtractToDirectory(archive, unpacked);
            if (FindTool(unpacked) == null) throw new InvalidDataException();
            Directory.Move(unpacked, installed);
            return FindTool(installed);
        } catch (Exception error) when (!(error is OperationCanceledException)) {
            // A cancelled download ends in a WebException, which is reported as the cancel it is.
            cancel.ThrowIfCancellationRequested();
            throw new InvalidOperationException(T(english, "无法下载剪辑工具，请检查网络后重试。", "The editing tool could not be downloaded; check the connection and try again."), error);
        } finally {
            File.Delete(archive);
            if (Directory.Exists(unpacked)) Directory.Delete(unpacked, true);
        }
    }

    private static string FindTool(string folder) { return Directory.GetFiles(folder, "ffmpeg.exe", SearchOption.AllDirectories).FirstOrDefault(); }

    /// <summary>
    /// Runs ffmpeg and hands each line it prints to read, returning its exit code. A cancel kills
    /// the process, which ends its output at once, and then surfaces as OperationCanceledException.
    /// </summary>
    private static int RunTool(string tool, string arguments, CancellationToken cancel, Action<string> read) {
        var info = new ProcessStartInfo(tool, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
        using (var process = Process.Start(info))
        using (cancel.Register(() => {
            // The process may end by itself just before the kill reaches it.
            try { process.Kill(); } catch (InvalidOperationException) { } catch (Win32Exception) { }
        })) {
            for (string line; (line = process.StandardError.ReadLine()) != null; ) read(line);
            process.WaitForExit();
            cancel.ThrowIfCancellationRequested();
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Returns the seconds that a line names, the input's length in the header or the position in a
    /// progress line, and 0 for any other line. A progress line is also reported as the share of
    /// total done.
    /// </summary>
    private static double Watch(string line, double total, string prefix, Action<string> report) {
        var match = Clock.Match(line);
        if (!match.Success) return 0;
        double seconds = Number(match.Groups[2].Value) * 3600 + Number(match.Groups[3].Value) * 60 + Number(match.Groups[4].Value);
        if (match.Groups[1].Value == "time=" && total > 0) report(prefix + (int)Math.Min(100, seconds * 100 / total) + "%");
        return seconds;
    }

    private static double Number(string text) { return Double.Parse(text, CultureInfo.InvariantCulture); }
    private static string Failure(bool english) { return T(english, "剪辑工具未能处理这个视频。", "The editing tool could not process this video."); }
    private static string T(bool english, string zh, string en) { return english ? en : zh; }
}
