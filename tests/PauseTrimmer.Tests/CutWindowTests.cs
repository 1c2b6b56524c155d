/*
 * One test for each job of the window, through CutWindow as Program creates it. Controls are reached
 * through the window's fields. Runs download the tool from the stand-in server that
 * stubs/tool-server.sh starts, each test into a folder of its own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share one window system, one environment and the tool folder's setting.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class CutWindowTests : IDisposable {
    /// <summary>
    /// Each test instance gets its own random folder under the temp path. The videos, the trimmed
    /// outputs and the tool's data folder all live inside it, and Dispose deletes the whole folder.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    /// <summary>
    /// The server address is read once, at construction, so that Dispose can restore it after tests
    /// that point PAUSETRIMMER_TOOL_URL somewhere else.
    /// </summary>
    private readonly string server = Environment.GetEnvironmentVariable("PAUSETRIMMER_TOOL_URL");

    public CutWindowTests() {
        Directory.CreateDirectory(folder);
        // LocalApplicationData follows XDG_DATA_HOME under Mono, so every test installs the tool anew.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "data"));
        // With a Windows Forms synchronization context on the test thread, work posted back to
        // this thread runs whenever Wait pumps messages through DoEvents.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    }

    public void Dispose() {
        // The variable is restored before the next test runs, since tests share one environment.
        Environment.SetEnvironmentVariable("PAUSETRIMMER_TOOL_URL", server);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void StartShowsTheGivenVideoOrWhyItWasRefused() {
        // An empty extra gives a picture with no sound. The test only checks that the file name
        // shows on the upload button and that Start is enabled.
        using (var window = Open(Video("talk.mp4", 7, "")))
            Assert.True(Get<Button>(window, "upload").Text == "talk.mp4" && Get<Button>(window, "start").Enabled);
        // Neither refused path is ever created. The expected messages show that notes.txt is
        // turned away for its type and missing.mov for its absence.
        using (var window = Open(Path.Combine(folder, "notes.txt")))
            Assert.Equal("处理遇到问题 请选择 MP4、MOV、MKV 或 WebM 视频。", Status(window));
        using (var window = Open(Path.Combine(folder, "missing.mov")))
            Assert.Equal("处理遇到问题 没有找到这个视频，请重新选择。", Status(window));
    }

    [Fact]
    public void LanguageButtonSwitchesTheCaptionsBothWays() {
        using (var window = Open(null)) {
            // The first click switches to English and the second switches back, so both directions
            // are checked on one window.
            Get<Button>(window, "language").PerformClick();
            Assert.Equal("Maple Cut · Trim pauses", Get<Label>(window, "title").Text);
            Get<Button>(window, "language").PerformClick();
            Assert.Equal("Maple Cut · 一键剪停顿", Get<Label>(window, "title").Text);
        }
    }

    [Fact]
    public void ChoosingTakesOneVideoAndRefusesTheRest() {
        string video = Video("CLIP.MP4", 7, "");
        using (var window = Open(null)) {
            Get<Button>(window, "language").PerformClick();
            Drop(window, video);
            Assert.Equal("CLIP.MP4", Get<Button>(window, "upload").Text);
            // Two paths in one drop are refused as a whole, even though each is valid on its own.
            Drop(window, video, video);
            Assert.Equal("Something went wrong Drop one video file at a time.", Status(window));
            // The NUL character makes the path unreadable, which gives the path error rather than
            // the file-type error.
            Drop(window, "bad\0name.mp4");
            Assert.Equal("Something went wrong This file path could not be read.", Status(window));
        }
    }

    [Fact]
    public void PacingTilesSelectByClickAndWrapWithArrows() {
        using (var window = Open(null)) {
            var presets = Get<Button[]>(window, "presets");
            presets[2].PerformClick();
            Assert.Equal(2, Get<int>(window, "mode"));
            presets[0].Focus();
            // ProcessCmdKey is not public, so it is called by reflection. Pressing Left on the
            // first tile wraps around to the last one, so both the mode and the focus land on
            // index 2.
            typeof(CutWindow).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { new Message(), Keys.Left });
            Assert.True(Get<int>(window, "mode") == 2 && presets[2].Focused);
        }
    }

    [Fact]
    public void ShowInFolderReportsAMissingOutput() {
        using (var window = Open(null)) {
            // Stores an output path that was never written, which is the case that ShowOutput must
            // report.
            Set(window, "output", Path.Combine(folder, "gone.mp4"));
            Get<Button>(window, "language").PerformClick();
            typeof(CutWindow).GetMethod("ShowOutput", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, null);
            Assert.Equal("Something went wrong The output video was moved or deleted.", Status(window));
        }
    }

    [Fact]
    public void TrimShortensTheLongQuietStretch() {
        // A 7-second tone muted between 2 and 5 seconds gives one quiet stretch of about 3
        // seconds.
        string video = Video("talk.mp4", 7, "-f lavfi -i sine=d=7 -af \"volume=0:enable='between(t,2,5)'\"");
        using (var window = Open(video)) {
            Trim(window, 120);
            // Traced through Run with Balanced: the margin is 0.5 / 2 = 0.25. The parts kept are t
            // from 0 to 2.25 and t of 4.75 or more, so 5 − 0.25 − 2 − 0.25 = 2.5 seconds are
            // dropped, well inside the asserted range.
            string output = Get<string>(window, "output");
            Assert.Equal("剪辑完成 " + Path.Combine(folder, "talk (trimmed).mp4"), Status(window));
            // Balanced shortens the 3-second stretch to half a second.
            Assert.InRange(Length(output), Length(video) - 2.8, Length(video) - 2.2);
        }
    }

    [Fact]
    public void SecondRunNeedsNoServer() {
        // A steady tone has no quiet stretch, so the whole video is kept.
        using (var window = Open(Video("talk.mp4", 7, "-f lavfi -i sine=d=7"))) {
            Trim(window, 120);
            // Port 9 makes any new download fail. The second Trim can pass only because GetTool
            // finds the copy already installed in this test's data folder.
            Environment.SetEnvironmentVariable("PAUSETRIMMER_TOOL_URL", new UriBuilder(server) { Port = 9 }.ToString());
            Trim(window, 120);
            // The first run's "talk (trimmed).mp4" already exists, so Run's naming loop moves on
            // to number 2.
            Assert.Equal("剪辑完成 " + Path.Combine(folder, "talk (trimmed 2).mp4"), Status(window));
        }
    }

    [Fact]
    public void CancelStopsTheRunAndLeavesNoOutput() {
        // A 30-second 1280x720 video makes the write long enough to cancel partway through.
        using (var window = Open(Video("long.mp4", 30, "-f lavfi -i sine=d=30 -s 1280x720 -preset ultrafast"))) {
            Get<Button>(window, "start").PerformClick();
            // The writing prefix appears only once the second ffmpeg pass is running, so the
            // cancel reaches the encoder rather than the download.
            Wait(() => Get<Label>(window, "noticeMessage").Text.StartsWith("正在导出视频"), 120);
            Get<Button>(window, "cancel").PerformClick();
            // The encoder is killed rather than left to finish the 30 seconds.
            Wait(() => Get<object>(window, "operation") == null, 5);
            Assert.Equal("已取消 可以调整节奏后重新开始。", Status(window));
            // GetFiles lists only files directly inside the folder, so the data directory does not
            // count. Only long.mp4 remains, because Run deletes the partial output.
            Assert.Single(Directory.GetFiles(folder));
        }
    }

    [Fact]
    public void FailedDownloadLeavesNoTool() {
        // The altered address makes the download fail.
        Environment.SetEnvironmentVariable("PAUSETRIMMER_TOOL_URL", server + ".missing");
        using (var window = Open(Video("talk.mp4", 7, "-f lavfi -i sine=d=7"))) {
            Trim(window, 60);
            Assert.Equal("处理遇到问题 无法下载剪辑工具，请检查网络后重试。", Status(window));
            // GetTool's finally block removes download.zip and the download folder, and
            // Directory.Move never ran, so the PauseTrimmer folder exists but is empty.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(folder, "data", "PauseTrimmer")));
        }
    }

    [Fact]
    public void VideoWithoutSoundIsRefused() {
        // With no audio stream, the measuring pass exits with an error. Run has seen a "Stream
        // #0:" line with no "Audio:" line, so it chooses the no-sound message.
        using (var window = Open(Video("silent.mp4", 7, ""))) {
            Trim(window, 60);
            Assert.Equal("处理遇到问题 这个视频没有声音，无法按声音剪辑。", Status(window));
        }
    }

    /// <summary>
    /// Makes a test picture of the given length, with the sound and options that extra adds.
    /// </summary>
    private string Video(string name, int seconds, string extra) {
        string path = Path.Combine(folder, name);
        // -shortest stops at whichever input ends first, which keeps the picture and any added
        // sound the same length.
        Tool("ffmpeg", String.Format("-v error -f lavfi -i testsrc=d={0} {1} -shortest \"{2}\"", seconds, extra, path));
        return path;
    }

    private static double Length(string path) { return Double.Parse(Tool("ffprobe", "-v error -show_entries format=duration -of csv=p=0 \"" + path + "\""), System.Globalization.CultureInfo.InvariantCulture); }

    private static string Tool(string name, string arguments) {
        // The system's ffmpeg and ffprobe are used directly, not the copy that Engine installs.
        using (var process = Process.Start(new ProcessStartInfo("/usr/bin/" + name, arguments) { UseShellExecute = false, RedirectStandardOutput = true })) {
            string text = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return text.Trim();
        }
    }

    private static CutWindow Open(string path) {
        var window = new CutWindow(path);
        window.Show();
        // DoEvents lets the window's load handling run before Open returns, so the startup path
        // has already been handled.
        Application.DoEvents();
        return window;
    }

    private static void Trim(CutWindow window, int seconds) {
        Get<Button>(window, "start").PerformClick();
        // A null operation field is taken as the sign that the run has finished, whether it
        // succeeded, failed or was cancelled.
        Wait(() => Get<object>(window, "operation") == null, seconds);
    }

    private static void Wait(Func<bool> done, int seconds) {
        var clock = Stopwatch.StartNew();
        while (!done()) {
            // Fails the test with "timed out" rather than letting it hang forever.
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    private static void Drop(CutWindow window, params string[] paths) {
        var data = new DataObject(DataFormats.FileDrop, paths);
        // OnDragDrop is protected, so it is invoked by reflection on the upload button, which
        // delivers a FileDrop without a real drag.
        typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Get<Button>(window, "upload"), new object[] { new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });
    }

    /// <summary>
    /// Joins the title and the message with one space, the form that every expected status string
    /// uses.
    /// </summary>
    private static string Status(CutWindow window) { return Get<Label>(window, "noticeTitle").Text + " " + Get<Label>(window, "noticeMessage").Text; }
    private static T Get<T>(CutWindow window, string name) { return (T)Field(name).GetValue(window); }
    private static void Set(CutWindow window, string name, object value) { Field(name).SetValue(window, value); }
    /// <summary>
    /// A field name that does not exist returns null here, so Get and Set then throw
    /// NullReferenceException.
    /// </summary>
    private static FieldInfo Field(string name) { return typeof(CutWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance); }
}
