/*
 * Builds the single window of the pause-trimming tool and runs one trim at a time. The constructor
 * places fixed-position controls on a scrollable canvas. RefreshText then rewrites every caption
 * in the chosen language from the fields input, mode, state, output and detail, and RefreshStatus
 * redraws the status panel from the same fields. A file arrives by drop, by dialog or as the
 * startup path, and passes through SelectFile. StartProcessing hands copies of the path, preset
 * and language to Engine.Run on a worker thread, and the CancellationTokenSource in operation is
 * non-null only during that run, so every input handler checks it before changing anything.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class CutWindow : Form {
    /// <summary>
    /// RefreshStatus switches on this. Ready is the default and also the state after a valid file
    /// is picked, Working lasts until StartProcessing's await ends, and Failed is also set by file
    /// and drop checks through Fail.
    /// </summary>
    private enum State { Ready, Working, Complete, Failed, Cancelled }

    private static readonly Color Paper = Color.FromArgb(245, 244, 237);
    private static readonly Color Ink = Color.FromArgb(25, 35, 34);
    private static readonly Color Accent = Color.FromArgb(232, 81, 43);
    private static readonly Color SoftInk = Color.FromArgb(74, 86, 82);
    private static readonly Color Surface = Color.FromArgb(255, 254, 250);
    private static readonly Color LineColor = Color.FromArgb(203, 210, 200);
    private static readonly Color StatusBackground = Color.FromArgb(232, 238, 230);
    /// <summary>
    /// Resolved once, on first use of the class, so every font built in this window shares the same
    /// family.
    /// </summary>
    private static readonly string UiFont = GetUiFont();

    private readonly Panel viewport;
    private readonly Panel canvas;
    private readonly Panel statusPanel;
    private readonly Label title;
    private readonly Label intro;
    private readonly Label fileHeading;
    private readonly Label presetHeading;
    private readonly Label noticeTitle;
    private readonly Label noticeMessage;
    private readonly Label privacy;
    private readonly Tile upload;
    private readonly Button language;
    private readonly Button start;
    private readonly Button cancel;
    private readonly Button showFile;
    private readonly ProgressBar progress;
    /// <summary>
    /// The index of the selected tile is kept in mode and passed to Engine.Run as the preset.
    /// </summary>
    private readonly Tile[] presets = new Tile[3];
    private readonly ToolTip tips;
    private readonly string initialPath;

    private bool english;
    /// <summary>
    /// Set when the user closes the window during a run, so StartProcessing can close it once the
    /// worker has returned.
    /// </summary>
    private bool closeAfterRun;
    /// <summary>
    /// Index into presets, 0 to 2; it starts at 1, the middle tile.
    /// </summary>
    private int mode = 1;
    private State state;
    private string input;
    private string output;
    /// <summary>
    /// Status text: progress lines while working, the error message after a failure, null
    /// otherwise.
    /// </summary>
    private string detail;
    /// <summary>
    /// Doubles as the busy flag for drops, keys, closing and RefreshText.
    /// </summary>
    private CancellationTokenSource operation;

    public CutWindow(string path) {
        initialPath = path;
        // Layout is suspended so the many fixed Bounds below are applied in one pass at
        // ResumeLayout.
        SuspendLayout();
        // Every coordinate below is in 96-DPI units, and Dpi scaling resizes them to the screen's
        // DPI.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(700, 651);
        BackColor = Paper;
        ForeColor = Ink;
        Font = new Font(UiFont, 10f);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        ShowIcon = false;

        // The viewport scrolls, and the canvas docked inside it carries every control, so a window
        // that OnLoad shrinks to fit a small screen can still reach everything by scrolling.
        viewport = new Panel { Size = ClientSize, AutoScroll = true, Dock = DockStyle.Fill, BackColor = Paper };
        canvas = new Panel { Size = ClientSize, Dock = DockStyle.Top, BackColor = Paper };
        Controls.Add(viewport);
        viewport.Controls.Add(canvas);

        var mark = new Mark { Bounds = new Rectangle(32, 31, 48, 48), TabStop = false };
        canvas.Controls.Add(mark);
        title = AddLabel(canvas, 93, 28, 424, 32, 18, true, Ink);
        intro = AddLabel(canvas, 94, 63, 452, 26, 9.5f, false, SoftInk);
        language = AddButton(canvas, 570, 37, 98, 32, Surface, Ink);
        language.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Flipping the flag and calling RefreshText retranslates every label at once; RefreshText
        // disables this button during a run.
        language.Click += (sender, args) => { english = !english; RefreshText(); };

        fileHeading = AddLabel(canvas, 32, 111, 400, 25, 11.5f, true, Ink);
        upload = new Tile(false) { Bounds = new Rectangle(32, 143, 636, 93), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, TabIndex = 1 };
        canvas.Controls.Add(upload);
        upload.Click += (sender, args) => PickFile();

        presetHeading = AddLabel(canvas, 32, 258, 400, 25, 11.5f, true, Ink);
        var group = new TableLayoutPanel {
            Bounds = new Rectangle(32, 289, 636, 74), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            ColumnCount = 3, RowCount = 1, Margin = Padding.Empty, TabIndex = 2
        };
        for (int i = 0; i < presets.Length; i++) {
            // A per-iteration copy, because a for-loop variable is shared, so without it every
            // handler would see the final counter value.
            int selected = i;
            group.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / presets.Length));
            // Every tile except the last gets a 10-pixel right gap, so the three equal columns are
            // spaced without a trailing gap.
            var preset = new Tile(true) { Dock = DockStyle.Fill, Margin = new Padding(0, 0, i == presets.Length - 1 ? 0 : 10, 0), TabIndex = i };
            preset.Click += (sender, args) => { mode = selected; RefreshText(); };
            presets[i] = preset;
            group.Controls.Add(preset, i, 0);
        }
        canvas.Controls.Add(group);

        start = AddButton(canvas, 32, 385, 636, 47, Ink, Color.White);
        start.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        start.Font = new Font(UiFont, 11.5f, FontStyle.Bold);
        start.TabIndex = 3;
        start.Click += StartProcessing;
        // Enter triggers the start button's click, and StartProcessing's own guard ignores it
        // during a run.
        AcceptButton = start;

        statusPanel = new Panel { Bounds = new Rectangle(32, 450, 636, 122), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, BackColor = StatusBackground };
        canvas.Controls.Add(statusPanel);
        noticeTitle = AddLabel(statusPanel, 16, 12, 390, 25, 10.5f, true, Ink);
        noticeMessage = AddLabel(statusPanel, 16, 43, 604, 62, 9.5f, false, SoftInk);
        noticeMessage.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        cancel = AddButton(statusPanel, 488, 10, 132, 29, Surface, Ink);
        cancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        cancel.Click += (sender, args) => CancelCurrent();
        // Placed over nearly the same spot as cancel; RefreshStatus shows cancel only while
        // working and showFile only after a completed run, so they never appear together.
        showFile = AddButton(statusPanel, 463, 10, 157, 29, Surface, Ink);
        showFile.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        showFile.Click += (sender, args) => ShowOutput();
        // Marquee style, because the run reports text rather than a percentage; the bottom anchor
        // keeps the bar under the message.
        progress = new ProgressBar { Bounds = new Rectangle(16, 96, 604, 8), Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 35 };
        statusPanel.Controls.Add(progress);

        privacy = AddLabel(canvas, 32, 592, 636, 47, 9f, false, SoftInk);
        privacy.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        tips = new ToolTip { AutoPopDelay = 10000, InitialDelay = 400 };
        // Runs after all controls exist, because EnableDrop walks the control tree only once.
        EnableDrop(this);
        RefreshText();
        ResumeLayout(true);
    }

    protected override void OnLoad(EventArgs e) {
        base.OnLoad(e);
        var area = Screen.FromControl(this).WorkingArea;
        // Clamps the window to the screen's working area; for example, a form 690 high on a
        // 650-high area becomes 650 high, and the viewport scrolls.
        Size = new Size(Math.Min(Width, area.Width), Math.Min(Height, area.Height));
        Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
        // At 144 DPI the scale is 1.5 and 615 becomes 922, since Math.Round rounds 922.5 to even,
        // so a narrow viewport scrolls sideways instead of squeezing the anchored controls.
        int width = (int)Math.Round(615 * CurrentScale());
        canvas.MinimumSize = new Size(width, 0);
        viewport.AutoScrollMinSize = new Size(width, canvas.Height);
        // The startup path is applied only once the form is shown, so a rejected path reports
        // through the status panel.
        if (!String.IsNullOrWhiteSpace(initialPath)) SelectFile(initialPath);
    }

    protected override bool ProcessCmdKey(ref Message message, Keys keyData) {
        // Escape is taken over only during a run; otherwise it gets the default handling.
        if (keyData == Keys.Escape && operation != null) { CancelCurrent(); return true; }
        if (keyData == Keys.Right || keyData == Keys.Left) {
            // Arrow keys act only while a preset tile has focus, making the three tiles behave as
            // a radio group.
            int focused = Array.FindIndex(presets, preset => preset.Focused);
            if (focused >= 0) {
                int movement = keyData == Keys.Left ? -1 : 1;
                // Adding presets.Length keeps the sum non-negative before the modulo: from tile 0,
                // Left gives (0 - 1 + 3) % 3 = 2 and wraps to the last tile.
                mode = (focused + movement + presets.Length) % presets.Length;
                presets[mode].Focus();
                RefreshText();
                return true;
            }
        }
        return base.ProcessCmdKey(ref message, keyData);
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
        // A user close during a run is refused and turned into a cancel, and StartProcessing
        // closes the window after the worker returns. Other close reasons are not blocked.
        if (operation != null && e.CloseReason == CloseReason.UserClosing) {
            e.Cancel = true;
            closeAfterRun = true;
            CancelCurrent();
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing) {
        // The tooltip component belongs to no container, so it is disposed here.
        if (disposing && tips != null) tips.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Ratio of the current horizontal DPI to 96, for example 1.25 at 120 DPI; each call creates
    /// and releases a Graphics.
    /// </summary>
    private float CurrentScale() { using (var graphics = CreateGraphics()) return graphics.DpiX / 96f; }
    /// <summary>
    /// A flat button that paints a bold heading from Text over a smaller Caption, plus a radio ring
    /// on presets or a plus sign on the upload tile.
    /// </summary>
    private sealed class Tile : Button {
        private readonly bool isPreset;
        private readonly Font headingFont;
        private readonly Font captionFont;
        /// <summary>
        /// Set and cleared by the mouse enter and leave handlers to tint the background.
        /// </summary>
        private bool highlighted;
        public string Caption { get; set; }
        /// <summary>
        /// RefreshText sets this and invalidates the tile so the change is painted.
        /// </summary>
        public bool Selected { get; set; }

        public Tile(bool preset) {
            isPreset = preset;
            headingFont = new Font(UiFont, 11f, FontStyle.Bold);
            captionFont = new Font(UiFont, 9f);
            // Presets describe themselves as radio buttons to assistive tools, matching their
            // arrow-key behaviour.
            if (preset) AccessibleRole = AccessibleRole.RadioButton;
            FlatStyle = FlatStyle.Flat; Cursor = Cursors.Hand; UseVisualStyleBackColor = false;
            // ResizeRedraw repaints on every size change, because all positions are derived from
            // Width and Height.
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); highlighted = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); highlighted = false; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e) {
            float scale = e.Graphics.DpiX / 96f;
            // Margins in 96-DPI units; the right one leaves room for the ring or plus sign, and
            // the upload tile's sign needs more room.
            int left = (int)Math.Round((isPreset ? 12 : 16) * scale), right = (int)Math.Round((isPreset ? 24 : 52) * scale);
            // Selection takes priority over hover, and hover tinting is skipped while the tile is
            // disabled.
            var background = Selected ? StatusBackground : highlighted && Enabled ? Color.FromArgb(251, 247, 236) : Surface;
            // Focus colour takes priority over selection, so keyboard focus stays visible on the
            // selected tile.
            var border = Focused ? Accent : Selected ? Ink : LineColor;
            using (var brush = new SolidBrush(background)) e.Graphics.FillRectangle(brush, ClientRectangle);
            using (var pen = new Pen(border, Math.Max(1f, (Selected || Focused ? 1.6f : 1f) * scale)))
                e.Graphics.DrawRectangle(pen, pen.Width / 2f, pen.Width / 2f, Width - pen.Width, Height - pen.Width);
            var flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
            // The heading row sits just above the vertical middle and the caption just below it; a
            // 93-pixel tile at 96 DPI has its middle at 46, a heading from 22 to 46 and a caption
            // from 46 to 70.
            int middle = Height / 2, rowHeight = (int)Math.Round(24 * scale), textWidth = Math.Max(0, Width - left - right);
            TextRenderer.DrawText(e.Graphics, Text, headingFont, new Rectangle(left, middle - rowHeight, textWidth, rowHeight), Enabled ? Ink : SoftInk, flags);
            TextRenderer.DrawText(e.Graphics, Caption, captionFont, new Rectangle(left, middle, textWidth, rowHeight), SoftInk, flags);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The preset ring is pinned 21 units below the top near the right edge, while the
            // upload plus sign is centred vertically.
            float checkX = Width - (isPreset ? 19 : 25) * scale, checkY = isPreset ? 21 * scale : Height / 2f;
            if (isPreset) {
                using (var ring = new Pen(Selected ? Ink : LineColor, 1.4f * scale))
                    e.Graphics.DrawEllipse(ring, checkX - 5.5f * scale, checkY - 5.5f * scale, 11 * scale, 11 * scale);
                if (Selected) using (var dot = new SolidBrush(Accent))
                    e.Graphics.FillEllipse(dot, checkX - 3 * scale, checkY - 3 * scale, 6 * scale, 6 * scale);
            } else using (var pen = new Pen(Accent, 2f * scale) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
                e.Graphics.DrawLine(pen, checkX - 6 * scale, checkY, checkX + 6 * scale, checkY);
                e.Graphics.DrawLine(pen, checkX, checkY - 6 * scale, checkX, checkY + 6 * scale);
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing) { headingFont.Dispose(); captionFont.Dispose(); }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Paints an emblem drawn on a 40 by 40 grid, stretched to the control's size by
    /// ScaleTransform.
    /// </summary>
    private sealed class Mark : Control {
        protected override void OnPaint(PaintEventArgs e) {
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.ScaleTransform(Width / 40f, Height / 40f);
            using (var path = new GraphicsPath()) {
                // Four 22-unit arcs at the corners of the 40-unit square trace a rounded square
                // with a corner radius of 11.
                path.AddArc(0, 0, 22, 22, 180f, 90f);
                path.AddArc(18, 0, 22, 22, 270f, 90f);
                path.AddArc(18, 18, 22, 22, 0f, 90f);
                path.AddArc(0, 18, 22, 22, 90f, 90f);
                path.CloseFigure();
                using (var brush = new SolidBrush(Ink)) graphics.FillPath(brush, path);
            }
            using (var pen = new Pen(Surface, 4.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) {
                graphics.DrawLines(pen, new[] { new Point(9, 29), new Point(9, 12), new Point(20, 24), new Point(31, 12), new Point(31, 29) });
                // The same pen is reused for the second stroke with only its colour changed.
                pen.Color = Color.FromArgb(255, 104, 62);
                graphics.DrawLines(pen, new[] { new Point(16, 10), new Point(20, 14), new Point(24, 10) });
            }
        }
    }

    private static string GetUiFont() {
        // When the requested family is missing, GDI+ substitutes another one, so a name mismatch
        // means the preferred font is absent and the fallback family is used.
        using (var font = new Font("Microsoft YaHei UI", 10f))
            return font.Name == "Microsoft YaHei UI" ? "Microsoft YaHei UI" : "Segoe UI";
    }

    /// <summary>
    /// Returns the Chinese or English string according to the current language flag; every caller
    /// passes both.
    /// </summary>
    private string T(string zh, string en) { return english ? en : zh; }

    private static Label AddLabel(Control parent, int x, int y, int width, int height, float size, bool bold, Color color) {
        // UseMnemonic false keeps ampersands in shown text, such as file paths, from turning into
        // access-key markers.
        var label = new Label { Bounds = new Rectangle(x, y, width, height), Font = new Font(UiFont, size, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = color, BackColor = Color.Transparent, UseMnemonic = false };
        parent.Controls.Add(label);
        return label;
    }

    private static Button AddButton(Control parent, int x, int y, int width, int height, Color background, Color foreground) {
        var button = new Button { Bounds = new Rectangle(x, y, width, height), FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, BackColor = background, ForeColor = foreground, Cursor = Cursors.Hand };
        // Dark buttons get a matching border and darker hover and pressed shades; light ones get
        // the pale line border.
        button.FlatAppearance.BorderColor = background == Ink ? Ink : LineColor;
        if (background == Ink) { button.FlatAppearance.MouseOverBackColor = Color.FromArgb(53, 68, 64); button.FlatAppearance.MouseDownBackColor = Color.FromArgb(42, 56, 53); }
        parent.Controls.Add(button);
        return button;
    }

    /// <summary>
    /// Recurses so that a drop over any child control is handled, not only a drop over the form's
    /// bare surface.
    /// </summary>
    private void EnableDrop(Control control) {
        control.AllowDrop = true;
        control.DragEnter += OnFileDrag; control.DragOver += OnFileDrag; control.DragDrop += OnFileDrop;
        foreach (Control child in control.Controls) EnableDrop(child);
    }

    /// <summary>
    /// Copy is offered only for file drops and only while no run is active; the drop handler
    /// repeats the busy check.
    /// </summary>
    private void OnFileDrag(object sender, DragEventArgs e) { e.Effect = operation == null && e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; }
    private void OnFileDrop(object sender, DragEventArgs e) {
        if (operation != null || e.Data == null) return;
        string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
        // More than one file, or data without a path list, is reported as a failure rather than
        // picking one of them.
        if (paths != null && paths.Length == 1) SelectFile(paths[0]);
        else Fail(T("请一次拖入一个视频文件。", "Drop one video file at a time."));
    }

    private void PickFile() {
        using (var dialog = new OpenFileDialog {
            Title = T("选择要剪停顿的视频", "Choose a video to trim"),
            Filter = T("视频文件", "Video files") + " (*.mp4;*.mov;*.mkv;*.webm)|*.mp4;*.mov;*.mkv;*.webm",
            CheckFileExists = true, Multiselect = false
        }) {
            // Reopens the dialog in the folder of the current video.
            if (input != null) dialog.InitialDirectory = Path.GetDirectoryName(input);
            if (dialog.ShowDialog(this) == DialogResult.OK) SelectFile(dialog.FileName);
        }
    }

    private void SelectFile(string path) {
        try {
            // GetFullPath turns relative startup paths into absolute ones and throws on malformed
            // ones, which the handlers below catch.
            path = Path.GetFullPath(path);
            // The extension check ignores case, so .MP4 passes.
            switch (Path.GetExtension(path).ToLowerInvariant()) {
                case ".mp4": case ".mov": case ".mkv": case ".webm": break;
                default: Fail(T("请选择 MP4、MOV、MKV 或 WebM 视频。", "Choose an MP4, MOV, MKV, or WebM video.")); return;
            }
            if (!File.Exists(path)) { Fail(T("没有找到这个视频，请重新选择。", "This video could not be found. Choose it again.")); return; }
            // A valid pick clears the previous result and detail and returns to Ready.
            input = path; output = null; detail = null; state = State.Ready; RefreshText();
        } catch (ArgumentException) { Fail(T("无法读取这个文件路径。", "This file path could not be read."));
        } catch (NotSupportedException) { Fail(T("无法读取这个文件路径。", "This file path could not be read."));
        } catch (IOException) { Fail(T("无法读取这个文件路径。", "This file path could not be read.")); }
    }

    private async void StartProcessing(object sender, EventArgs e) {
        // Guards against re-entry, such as Enter pressed during a run, and against having no file.
        if (operation != null || input == null) return;
        output = null; detail = null; state = State.Working;
        // The local current lets the callbacks and the finally block refer to this run even after
        // operation has been cleared.
        var current = new CancellationTokenSource(); operation = current; RefreshText();
        // Copies are taken on the UI thread so the worker never reads fields the UI may change.
        string source = input; int preset = mode; bool useEnglish = english;
        // Progress created here posts messages back to the UI thread; a message is dropped if it
        // comes from an older run, arrives after cancelling, or is blank.
        IProgress<string> reporting = new Progress<string>(message => {
            if (operation == current && !current.IsCancellationRequested && !String.IsNullOrWhiteSpace(message)) { detail = message; RefreshStatus(); }
        });
        // Cancellation surfaces as OperationCanceledException and becomes Cancelled; any other
        // exception becomes Failed with its message shown.
        try {
            // The run's returned string becomes the output path shown on completion.
            output = await Task.Run(() => Engine.Run(source, preset, useEnglish, reporting.Report, current.Token));
            state = State.Complete; detail = null;
        } catch (OperationCanceledException) { state = State.Cancelled; detail = null;
        } catch (Exception error) { state = State.Failed; detail = error.Message;
        } finally { operation = null; current.Dispose(); }
        // Completes a close deferred by OnFormClosing; operation is already null, so that handler
        // now lets the close through.
        if (closeAfterRun) Close(); else RefreshText();
    }

    private void CancelCurrent() {
        // Repeated cancels are ignored; RefreshStatus then shows the cancelling text and disables
        // the cancel button until the worker returns.
        if (operation == null || operation.IsCancellationRequested) return;
        operation.Cancel(); RefreshStatus();
    }

    private void ShowOutput() {
        // File.Exists returns false for a null or stale output path, and either case is reported
        // through Fail.
        if (!File.Exists(output)) { Fail(T("输出文件已移动或删除。", "The output video was moved or deleted.")); return; }
        try {
            string windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Passing /select to explorer.exe opens the folder with the file highlighted; the
            // quotes keep paths with spaces intact.
            Process.Start(Path.Combine(windowsFolder, "explorer.exe"), "/select,\"" + output + "\"");
        } catch (System.ComponentModel.Win32Exception) {
            // If Explorer cannot start, the full path is shown in a tooltip under the button for
            // five seconds.
            tips.SetToolTip(showFile, T("无法打开资源管理器。文件位于 ", "File Explorer could not open the folder. The file is at ") + output);
            tips.Show(tips.GetToolTip(showFile), showFile, 0, showFile.Height, 5000);
        }
    }

    /// <summary>
    /// Used for bad input as well as failed runs: switches to Failed, stores the message and
    /// refreshes everything.
    /// </summary>
    private void Fail(string message) { state = State.Failed; detail = message; RefreshText(); }
    private void RefreshText() {
        // Busy is judged from operation rather than state, so controls stay locked for the whole
        // life of the run.
        bool busy = operation != null;
        Text = T("Maple Cut · 一键剪停顿", "Maple Cut · Trim pauses");
        title.Text = Text;
        intro.Text = T("把视频里太长的安静片段剪短。", "Shorten long quiet stretches in your video.");
        language.Text = T("English", "简体中文"); language.Enabled = !busy;
        fileHeading.Text = T("视频文件", "Video file");
        upload.Text = input == null ? T("拖入视频，或点此选择", "Drop a video here or browse") : Path.GetFileName(input);
        upload.Caption = input == null ? "MP4  /  MOV  /  MKV  /  WebM" : T("单击或拖入新视频可更换", "Click or drop another video to replace it");
        upload.AccessibleName = input == null ? upload.Text : T("更换视频 ", "Replace video ") + upload.Text; upload.Enabled = !busy;
        tips.SetToolTip(upload, input ?? String.Empty);
        presetHeading.Text = T("剪辑节奏", "Pacing");
        presets[0].Text = T("舒缓", "Gentle"); presets[0].Caption = T("保留更多停顿", "Keep longer pauses");
        presets[1].Text = T("标准", "Balanced"); presets[1].Caption = T("适合大多数视频", "For most videos");
        presets[2].Text = T("紧凑", "Tight"); presets[2].Caption = T("缩短更多停顿", "Trim more pauses");
        // Rebuilds each tile's selection, accessible text and enabled flag, and Invalidate makes
        // the custom painting pick up Selected.
        for (int i = 0; i < presets.Length; i++) { var preset = presets[i]; preset.Selected = i == mode; preset.AccessibleName = preset.Text; preset.AccessibleDescription = preset.Caption + (preset.Selected ? T("，已选中", ", selected") : ""); preset.Enabled = !busy; preset.Invalidate(); }
        start.Text = busy ? T("正在剪辑…", "Trimming…") : T("开始剪停顿", "Trim pauses"); start.Enabled = !busy && input != null;
        // The disabled start button takes the muted status colours so it reads as inactive.
        start.BackColor = start.Enabled ? Ink : StatusBackground; start.ForeColor = start.Enabled ? Color.White : SoftInk;
        start.FlatAppearance.BorderColor = start.Enabled ? Ink : LineColor;
        cancel.Text = T("取消", "Cancel"); showFile.Text = T("在文件夹中显示", "Show in folder");
        privacy.Text = T("剪辑依据声音强弱，不理解语义。导出后请先预览。视频只在本机处理，不会上传。", "Cuts are based on audio levels. Preview the finished video before sharing. Your video stays on this device.");
        RefreshStatus();
    }

    private void RefreshStatus() {
        // Stopping means a cancel was requested but the worker has not returned yet; this reads
        // operation, which StartProcessing sets for as long as state is Working.
        bool busy = state == State.Working, stopping = busy && operation.IsCancellationRequested;
        noticeTitle.ForeColor = state == State.Failed ? Color.FromArgb(153, 49, 28) : Ink;
        // The message is shorter while working to leave room for the progress bar; 46 and 62 are
        // heights in 96-DPI units.
        noticeMessage.Height = (int)Math.Round((busy ? 46 : 62) * CurrentScale());
        cancel.Visible = busy; cancel.Enabled = busy && !stopping; progress.Visible = busy;
        showFile.Visible = state == State.Complete && output != null;
        switch (state) {
            case State.Working: noticeTitle.Text = stopping ? T("正在取消", "Cancelling") : T("正在处理", "Working"); noticeMessage.Text = stopping ? T("正在结束处理，请稍候。", "Waiting for processing to stop.") : (detail ?? T("正在准备剪辑工具…", "Preparing the editing tool…")); break;
            case State.Complete: noticeTitle.Text = T("剪辑完成", "Video ready"); noticeMessage.Text = output; break;
            case State.Failed: noticeTitle.Text = T("处理遇到问题", "Something went wrong"); noticeMessage.Text = detail; break;
            case State.Cancelled: noticeTitle.Text = T("已取消", "Cancelled"); noticeMessage.Text = T("可以调整节奏后重新开始。", "You can change the pacing and try again."); break;
            default: noticeTitle.Text = input == null ? T("等待选择视频", "Choose a video to begin") : T("准备就绪", "Ready to trim"); noticeMessage.Text = T("首次处理会从 GitHub 下载约 44 MB 的剪辑工具，之后可以离线使用。成品保存在原视频所在文件夹。", "The first run downloads an editing tool from GitHub (about 44 MB). Later runs work offline. Your output goes next to the source video."); break;
        }
        // Tooltips repeat the message and the output path, since long paths may be cut off in the
        // label.
        tips.SetToolTip(noticeMessage, noticeMessage.Text); tips.SetToolTip(showFile, output ?? String.Empty);
    }
}
