/*
 * Runs a per-user single-instance desktop window for a local studio served by a bundled Node
 * runtime, and draws that window's own title bar. Main either registers shortcuts, stops a running
 * copy, or takes a named mutex and runs the window. A later launch finds the mutex held and sets a
 * named auto-reset event instead, and thread-pool waits carry that request to the UI thread.
 * Connect starts the helper script and accepts only a loopback URL ending in a 64-hex token from
 * its first output line. StudioFrame draws the caption in the client area and answers hit tests so
 * Windows treats parts of it as caption, resize edge, system menu or maximize button.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Evtatia;

static class Studio {
    /// <summary>
    /// Base directory of the app, used to locate runtime\node.exe and as the working directory, so
    /// desktop/start.mjs resolves relative to it.
    /// </summary>
    internal static readonly string Install = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// If the LOCALAPPDATA variable is unset, the known-folder path is used instead.
    /// </summary>
    internal static readonly string Profile = Path.Combine(
        Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EVTATIA", "webview");
    /// <summary>
    /// The "Local\" prefix scopes the name to the session and the user SID scopes it to the
    /// account. The ".Show" and ".Stop" event names are built from this string.
    /// </summary>
    static readonly string Instance = "Local\\EVTATIA.Desktop." + WindowsIdentity.GetCurrent().User!.Value;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [STAThread]
    static int Main(string[] args) {
        // Called before any window exists, so the taskbar identity of this process matches
        // ShortcutIdentity.AppId.
        SetCurrentProcessExplicitAppUserModelID(ShortcutIdentity.AppId);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try {
            // Exits with 0 on success and 1 on any exception, without opening a window.
            if (Array.IndexOf(args, "--register-shortcuts") >= 0)
                try { ShortcutIdentity.Register(); return 0; } catch { return 1; }
            // Asks a running instance to close (Signal does nothing if none exists), then runs the
            // helper with --stop. Returns the helper's exit code, or 1 if it hasn't finished
            // within 90 seconds.
            if (Array.IndexOf(args, "--stop") >= 0) {
                Signal("Stop");
                using Process process = Process.Start(Command("--stop", false))!;
                return process.WaitForExit(90000) ? process.ExitCode : 1;
            }
            using Mutex mutex = new(true, Instance, out bool owner);
            // A second launch only wakes the first one's Show event and exits successfully.
            if (!owner) { Signal("Show"); return 0; }
            using EventWaitHandle show = new(false, EventResetMode.AutoReset, Instance + ".Show");
            using EventWaitHandle stop = new(false, EventResetMode.AutoReset, Instance + ".Stop");
            using StudioWindow window = new();
            // Reading Handle forces the window handle into existence, so the BeginInvoke calls in
            // Watch callbacks can post before Application.Run shows the window.
            _ = window.Handle;
            // Restores a minimized window before activating it; Activate alone would leave it
            // minimized.
            RegisteredWaitHandle showRegistration = Watch(show, window, () => {
                if (window.WindowState == FormWindowState.Minimized) window.WindowState = FormWindowState.Normal;
                window.Activate();
            });
            // Close on the UI thread ends Application.Run and so returns from Main with 0.
            RegisteredWaitHandle stopRegistration = Watch(stop, window, window.Close);
            try {
                Application.Run(window);
            } finally {
                // Unregistered once the message loop ends, before the using statements dispose the
                // events and the window.
                stopRegistration.Unregister(null);
                showRegistration.Unregister(null);
            }
            return 0;
        } catch {
            MessageBox.Show("Не удалось открыть EVTATIA. Проверьте установку приложения.", "EVTATIA", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// The wait never times out. Because the registration is not one-shot, every set of the
    /// auto-reset event runs the action again.
    /// </summary>
    static RegisteredWaitHandle Watch(WaitHandle signal, Form window, Action action) =>
        ThreadPool.RegisterWaitForSingleObject(signal, (_, _) => {
            // The callback runs on a pool thread, so work is posted to the UI thread. The disposal
            // check runs again there because the window may close between posting and running.
            // BeginInvoke throwing InvalidOperationException is ignored.
            try { window.BeginInvoke(() => { if (!window.Disposing && !window.IsDisposed) action(); }); }
            catch (InvalidOperationException) { }
        }, null, Timeout.Infinite, false);

    /// <summary>
    /// Opens an event only if it exists, so without a running instance nothing is signalled and no
    /// event is left behind.
    /// </summary>
    static void Signal(string action) {
        if (EventWaitHandle.TryOpenExisting(Instance + "." + action, out EventWaitHandle? signal))
            using (signal) signal.Set();
    }

    /// <summary>
    /// Starts the bundled node.exe on desktop/start.mjs with one argument, with no shell and no
    /// console window. Standard output is redirected only when the caller will read it.
    /// </summary>
    static ProcessStartInfo Command(string arg, bool capture) {
        return new ProcessStartInfo(Path.Combine(Install, "runtime", "node.exe"),
            "desktop/start.mjs " + arg) {
            WorkingDirectory = Install,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = capture
        };
    }

    /// <summary>
    /// The helper must print the studio URL as its first line within 45 seconds. Otherwise the
    /// method throws.
    /// </summary>
    internal static async Task<Uri> Connect() {
        using Process process = Process.Start(Command("--native-window", true))!;
        Task<string?> first = process.StandardOutput.ReadLineAsync();
        // WhenAny returns whichever task finishes first. When the delay wins, the pending read is
        // simply abandoned.
        Task ready = await Task.WhenAny(first, Task.Delay(45000));
        string? line;
        if (ready == first)
            line = await first;
        else
            line = null;
        if (line != null && System.Text.RegularExpressions.Regex.IsMatch(line,
            "^http://127\\.0\\.0\\.1:[0-9]{1,5}/_desktop/open/[a-f0-9]{64}$"))
            return new Uri(line);
        // Reached on timeout, on end of stream (ReadLineAsync gives null) or on a line that
        // doesn't match.
        throw new InvalidOperationException("Не удалось подключиться к локальной студии.");
    }
}

/// <summary>
/// Base form whose caption is painted into the top Padding strip. Derived windows supply the return
/// action and section name through the protected setters.
/// </summary>
class StudioFrame : Form {
    const int WM_NCCALCSIZE = 0x83, WM_NCHITTEST = 0x84, WM_NCMOUSEMOVE = 0x00A0, WM_NCMOUSELEAVE = 0x02A2, WM_DPICHANGED = 0x02E0;
    const int HTCLIENT = 1, HTCAPTION = 2, HTSYSMENU = 3, HTMAXBUTTON = 9, HTTOP = 12;
    [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr hwnd);
    [DllImport("user32.dll")] static extern bool IsZoomed(IntPtr hwnd);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int bytes);

    [StructLayout(LayoutKind.Sequential)]
    struct MouseTrack { public int size, flags; public nint hwnd; public uint hoverTime; }
    [DllImport("user32.dll")] static extern bool TrackMouseEvent(ref MouseTrack track);

    readonly Font wordmark = new("Segoe UI", 10.5f, FontStyle.Bold);
    readonly Font sectionFont = new("Segoe UI", 9.5f);
    /// <summary>
    /// A single-character glyph makes FrameButton pick the Segoe MDL2 Assets font.
    /// </summary>
    readonly FrameButton minimize = new("Свернуть", "\uE921");
    readonly FrameButton maximize = new("Развернуть", "\uE922", true);
    readonly FrameButton close = new("Закрыть", "\uE8BB");
    /// <summary>
    /// Multi-character text gets bold Segoe UI instead. This button stays hidden until a return
    /// action is set.
    /// </summary>
    readonly FrameButton back = new("Вернуться в студию", "←  В студию");
    readonly ToolTip hint = new();
    /// <summary>
    /// When non-null, the back button is shown and Alt+Left also invokes this action.
    /// </summary>
    Action? returnAction;
    string currentSection = "";
    /// <summary>
    /// Stays at 96 until the handle exists and the real DPI can be queried.
    /// </summary>
    int dpi = 96;
    bool active;
    bool wasMaximized;
    /// <summary>
    /// True from a non-client press on the maximize zone until the button is released or capture is
    /// lost.
    /// </summary>
    bool pressingMaximize;
    static readonly Color Ink = Color.FromArgb(13, 16, 23);
    static readonly Color BlueInk = Color.FromArgb(21, 31, 55);

    protected StudioFrame() {
        DoubleBuffered = true;
        back.Visible = false;
        close.FlatAppearance.MouseOverBackColor = Color.FromArgb(135, 51, 64);
        minimize.Click += (_, __) => WindowState = FormWindowState.Minimized;
        maximize.Click += (_, __) => WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        close.Click += (_, __) => Close();
        back.Click += (_, __) => returnAction?.Invoke();
        Controls.AddRange(new Control[] { back, minimize, maximize, close });
        foreach (FrameButton button in new[] { back, minimize, maximize, close })
            hint.SetToolTip(button, button.AccessibleName);
        // First layout at 96 DPI. OnHandleCreated lays out again with the real value.
        LayoutFrame();
    }

    protected void SetReturnToStudio(Action? action) {
        returnAction = action; back.Visible = action != null; InvalidateCaption();
    }

    protected void SetCaptionSection(string name) {
        // Skips the repaint when the name hasn't changed.
        if (currentSection == name) return;
        currentSection = name; AccessibleDescription = name; InvalidateCaption();
    }

    protected override bool ProcessCmdKey(ref Message message, Keys key) {
        // Alt+Left is consumed only while a return action exists; otherwise normal key handling
        // applies.
        if (key == (Keys.Alt | Keys.Left) && returnAction != null) {
            returnAction();
            return true;
        }
        return base.ProcessCmdKey(ref message, key);
    }

    /// <summary>
    /// Scales a 96-DPI length and rounds half up. At 144 DPI, Px(3) = (432 + 48) / 96 = 5, and
    /// Px(42) = 6096 / 96 = 63.
    /// </summary>
    int Px(int pixels) => (pixels * dpi + 48) / 96;

    void ApplySystemColors() {
        // High contrast replaces every custom color with system colors.
        bool high = SystemInformation.HighContrast;
        foreach (FrameButton button in new[] { back, minimize, maximize, close }) {
            button.BackColor = high ? SystemColors.Window : Ink;
            button.ForeColor = high ? SystemColors.WindowText : Color.FromArgb(214, 222, 240);
            button.FlatAppearance.MouseOverBackColor = high ? SystemColors.Highlight
                : button == close ? Color.FromArgb(135, 51, 64) : Color.FromArgb(44, 55, 76);
            button.FlatAppearance.MouseDownBackColor = high ? SystemColors.Highlight : Color.FromArgb(51, 66, 97);
        }
        if (IsHandleCreated) {
            // Window attribute 20 is set to 0 under high contrast and to 1 otherwise, and only
            // once a handle exists.
            int immersive = high ? 0 : 1;
            DwmSetWindowAttribute(Handle, 20, ref immersive, 4);
        }
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        dpi = (int)GetDpiForWindow(Handle);
        // GetDpiForWindow yields 0 on failure, so 96 is assumed.
        if (dpi == 0) dpi = 96;
        ApplySystemColors();
        LayoutFrame();
    }

    protected override void OnSystemColorsChanged(EventArgs e) {
        base.OnSystemColorsChanged(e);
        if (close == null) return;
        ApplySystemColors(); InvalidateCaption();
    }

    protected override void OnActivated(EventArgs e) { base.OnActivated(e); active = true; InvalidateCaption(); }
    protected override void OnDeactivate(EventArgs e) { base.OnDeactivate(e); active = false; InvalidateCaption(); }

    /// <summary>
    /// Repaints only the caption strip, whose height is Padding.Top.
    /// </summary>
    void InvalidateCaption() => Invalidate(new Rectangle(0, 0, ClientSize.Width, Padding.Top));

    void LayoutFrame() {
        if (close == null) return;
        // At 96 DPI: caption 42, buttons 44 wide, top inset 3, button height 42 − 3 − 2 = 37.
        // Math.Max keeps the height at least 1.
        int captionHeight = Px(42), buttonWidth = Px(44), inset = Px(3), height = Math.Max(1, captionHeight - inset - Px(2));
        // The top padding reserves the caption, so docked child controls start below it. It is set
        // only on change to avoid extra layout passes.
        if (Padding.Top != captionHeight) Padding = new Padding(0, captionHeight, 0, 0);
        int width = ClientSize.Width;
        // The three window buttons sit flush right. At width 800 and 96 DPI, close starts at x
        // 756, maximize at 712 and minimize at 668.
        close.SetBounds(width - buttonWidth, inset, buttonWidth, height);
        maximize.SetBounds(width - 2 * buttonWidth, inset, buttonWidth, height);
        minimize.SetBounds(width - 3 * buttonWidth, inset, buttonWidth, height);
        // Under 550 scaled pixels the back button shrinks to the arrow, 35 px wide instead of 100.
        bool compact = width < Px(550);
        back.Text = compact ? "←" : "←  В студию";
        back.SetBounds(Px(125), Px(6), Px(compact ? 35 : 100), captionHeight - Px(12));
        bool maximized = WindowState == FormWindowState.Maximized;
        // Updates the glyph, accessible name and tooltip only when the maximized state flips.
        if (maximized != wasMaximized) {
            wasMaximized = maximized;
            maximize.Text = maximized ? "\uE923" : "\uE922";
            maximize.AccessibleName = maximized ? "Восстановить" : "Развернуть";
            hint.SetToolTip(maximize, maximize.AccessibleName);
        }
        InvalidateCaption();
    }

    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); LayoutFrame(); }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        int width = ClientSize.Width, height = Padding.Top;
        Rectangle top = new(0, 0, width, height);
        // Nothing is drawn for a degenerate caption or when the dirty area misses the caption.
        if (width < 2 || height < 2 || !e.ClipRectangle.IntersectsWith(top)) return;
        bool high = SystemInformation.HighContrast;
        using (var frame = new SolidBrush(high ? SystemColors.Window : Ink)) e.Graphics.FillRectangle(frame, top);
        // The active window gets a left-to-right gradient from BlueInk to Ink over at most the
        // first 330 scaled pixels.
        if (!high && active) {
            Rectangle glow = new(0, 0, Math.Min(width, Px(330)), height);
            using var blue = new System.Drawing.Drawing2D.LinearGradientBrush(glow, BlueInk, Ink, 0f);
            e.Graphics.FillRectangle(blue, glow);
        }
        int iconSize = Px(23);
        if (Icon != null) e.Graphics.DrawIcon(Icon, new Rectangle(Px(15), (height - iconSize) / 2, iconSize, iconSize));
        Color text = high ? SystemColors.WindowText : active ? Color.White : Color.FromArgb(172, 182, 201);
        TextRenderer.DrawText(e.Graphics, "EVTATIA", wordmark, new Rectangle(Px(46), 0, Px(87), height), text,
            TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        // The section label starts 10 px after the back button, or at 124 when it is hidden. It
        // stops 9 px before minimize and is drawn only if more than 20 px remain, with ellipsis.
        int sectionLeft = back.Visible ? back.Right + Px(10) : Px(124);
        int sectionWidth = minimize.Left - sectionLeft - Px(9);
        if (currentSection.Length > 0 && sectionWidth > Px(20)) {
            Color subdued = high ? SystemColors.WindowText : Color.FromArgb(162, 177, 204);
            TextRenderer.DrawText(e.Graphics, "/   " + currentSection, sectionFont,
                new Rectangle(sectionLeft, 0, sectionWidth, height), subdued,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
        using var line = new Pen(high ? SystemColors.WindowText : Color.FromArgb(44, 53, 72));
        // A one-pixel separator on the caption's last row.
        e.Graphics.DrawLine(line, 0, height - 1, width - 1, height - 1);
    }

    protected override void WndProc(ref Message m) {
        // Saves the proposed top edge, lets the default code shrink the rectangle for borders,
        // then puts the top back so the caption area becomes client area. When maximized, the
        // window overhangs the monitor, so the top is moved down by the same amount the left edge
        // moved (for example 8 px) to keep the caption visible.
        if (m.Msg == WM_NCCALCSIZE && m.LParam != IntPtr.Zero) {
            int left = Marshal.ReadInt32(m.LParam), top = Marshal.ReadInt32(m.LParam, 4);
            base.WndProc(ref m);
            int inset = Marshal.ReadInt32(m.LParam) - left;
            Marshal.WriteInt32(m.LParam, 4, top + (IsZoomed(m.HWnd) ? Math.Max(0, inset) : 0));
            m.Result = IntPtr.Zero;
            return;
        }
        // The coordinates are screen pixels packed as signed 16-bit values, so negative positions
        // on other monitors survive. Points below the caption fall through to default handling.
        if (m.Msg == WM_NCHITTEST && maximize != null) {
            int position = (int)m.LParam.ToInt64();
            Point point = PointToClient(new Point((short)position, (short)(position >> 16)));
            if (ClientRectangle.Contains(point) && point.Y < Padding.Top) {
                int hit = HTCAPTION;
                // The order matters: the top 3 px resize unless maximized, then the maximize zone,
                // then the other buttons (client, so they get normal clicks), then the icon area
                // as system menu, and caption (drag) everywhere else.
                if (WindowState != FormWindowState.Maximized && point.Y < Px(3)) hit = HTTOP;
                else if (maximize.Bounds.Contains(point)) hit = HTMAXBUTTON;
                else if (close.Bounds.Contains(point) || minimize.Bounds.Contains(point) || (back.Visible && back.Bounds.Contains(point))) hit = HTCLIENT;
                else if (point.X >= Px(13) && point.X < Px(41)) hit = HTSYSMENU;
                m.Result = (IntPtr)hit;
                return;
            }
        }
        const int nonClientLeftButtonDown = 0xA1, buttonUp = 0x0202, captureChanged = 0x0215, cancelMode = 0x001F;
        // A press on the maximize zone is handled here instead of by the default code, and the
        // mouse is captured so the release arrives as a client button-up.
        if (m.Msg == nonClientLeftButtonDown && m.WParam.ToInt32() == HTMAXBUTTON) {
            pressingMaximize = true; Capture = true; m.Result = IntPtr.Zero; return;
        }
        // With capture, the release coordinates are client coordinates, so the click fires only if
        // the pointer is still over the maximize button.
        if (m.Msg == buttonUp && pressingMaximize) {
            int position = (int)m.LParam.ToInt64();
            bool inside = maximize.Bounds.Contains((short)position, (short)(position >> 16));
            pressingMaximize = false; Capture = false;
            if (inside) maximize.PerformClick();
            m.Result = IntPtr.Zero; return;
        }
        if (m.Msg == captureChanged || m.Msg == cancelMode) pressingMaximize = false;
        // The maximize button lets hit tests pass to this form, so its hover arrives here as
        // non-client mouse moves. Tracking is registered so the WM_NCMOUSELEAVE branch below can
        // clear it.
        if (m.Msg == WM_NCMOUSEMOVE && maximize != null) {
            bool over = m.WParam.ToInt32() == HTMAXBUTTON;
            if (maximize.ExternalHover != over) {
                maximize.ExternalHover = over; maximize.Invalidate();
                if (over) {
                    MouseTrack track = new() { size = Marshal.SizeOf(typeof(MouseTrack)), flags = 0x12, hwnd = m.HWnd };
                    TrackMouseEvent(ref track);
                }
            }
        }
        if (m.Msg == WM_NCMOUSELEAVE && maximize != null && maximize.ExternalHover) {
            maximize.ExternalHover = false; maximize.Invalidate();
        }
        if (m.Msg == WM_DPICHANGED) {
            // The new DPI is in the low word of WParam. Base processing applies the suggested
            // bounds first, then the caption is laid out at the new scale.
            dpi = (int)m.WParam.ToInt64() & 0xffff;
            base.WndProc(ref m);
            LayoutFrame();
            return;
        }
        base.WndProc(ref m);
    }

    protected override void Dispose(bool disposing) {
        if (disposing) { hint.Dispose(); wordmark.Dispose(); sectionFont.Dispose(); }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Flat caption button whose maximize variant is transparent to hit tests, so Windows sees the
    /// parent's maximize zone instead.
    /// </summary>
    sealed class FrameButton : Button {
        readonly bool nativeMax;
        readonly Font captionFont;
        internal bool ExternalHover;
        internal FrameButton(string name, string glyph, bool max = false) {
            nativeMax = max;
            AccessibleName = name;
            AccessibleRole = AccessibleRole.PushButton;
            Text = glyph;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            // Multi-character text uses bold 9-point Segoe UI; a single glyph uses 9.3-point Segoe
            // MDL2 Assets.
            bool caption = glyph.Length > 1;
            captionFont = new Font(caption ? "Segoe UI" : "Segoe MDL2 Assets", caption ? 9f : 9.3f, caption ? FontStyle.Bold : FontStyle.Regular);
            Font = captionFont;
        }
        protected override void OnPaint(PaintEventArgs e) {
            // Without ExternalHover the normal flat painting applies. With it, the hover color and
            // focus cue are drawn by hand, because the button never receives the mouse itself.
            if (!ExternalHover) { base.OnPaint(e); return; }
            using (var hover = new SolidBrush(FlatAppearance.MouseOverBackColor)) e.Graphics.FillRectangle(hover, ClientRectangle);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle,
                SystemInformation.HighContrast ? SystemColors.HighlightText : ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -3, -3));
        }
        protected override void WndProc(ref Message m) {
            const int wmGetObject = 0x003D;
            const int objectCaptionButton = unchecked((int)0xffffffe7);
            // Answers the accessibility request for this object id with a lazily created provider
            // that reports a button and supports Invoke.
            if (m.Msg == wmGetObject && (int)m.LParam.ToInt64() == objectCaptionButton) {
                provider ??= new CaptionProvider(this);
                m.Result = System.Windows.Automation.Provider.AutomationInteropProvider.ReturnRawElementProvider(
                    m.HWnd, m.WParam, m.LParam, provider);
                return;
            }
            // For the maximize button, returns HTTRANSPARENT (-1) so mouse input goes to the
            // parent's hit test.
            if (nativeMax && m.Msg == WM_NCHITTEST) { m.Result = (IntPtr)(-1); return; }
            base.WndProc(ref m);
        }
        CaptionProvider? provider;
        protected override void Dispose(bool disposing) {
            if (disposing) captionFont.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// UI Automation view of a caption button: an enabled, focusable Button named by
        /// AccessibleName whose only pattern is Invoke.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        sealed class CaptionProvider : System.Windows.Automation.Provider.IRawElementProviderSimple,
            System.Windows.Automation.Provider.IInvokeProvider {
            readonly FrameButton button;
            internal CaptionProvider(FrameButton owner) => button = owner;
            public System.Windows.Automation.Provider.ProviderOptions ProviderOptions =>
                System.Windows.Automation.Provider.ProviderOptions.ServerSideProvider;
            public System.Windows.Automation.Provider.IRawElementProviderSimple HostRawElementProvider =>
                System.Windows.Automation.Provider.AutomationInteropProvider.HostProviderFromHandle(button.Handle);
            /// <summary>
            /// Any pattern other than Invoke gets null.
            /// </summary>
            public object GetPatternProvider(int patternId) =>
                patternId == System.Windows.Automation.InvokePatternIdentifiers.Pattern.Id ? this : null!;
            public object GetPropertyValue(int propertyId) {
                if (propertyId == System.Windows.Automation.AutomationElementIdentifiers.ControlTypeProperty.Id)
                    return System.Windows.Automation.ControlType.Button.Id;
                if (propertyId == System.Windows.Automation.AutomationElementIdentifiers.NameProperty.Id)
                    return button.AccessibleName;
                if (propertyId == System.Windows.Automation.AutomationElementIdentifiers.IsKeyboardFocusableProperty.Id)
                    return true;
                if (propertyId == System.Windows.Automation.AutomationElementIdentifiers.IsEnabledProperty.Id)
                    return button.Enabled;
                return null!;
            }
            /// <summary>
            /// May be called off the UI thread, so the click is posted, and the disposed, enabled
            /// and visible state is checked again before PerformClick.
            /// </summary>
            public void Invoke() {
                if (!button.IsDisposed && button.IsHandleCreated)
                    button.BeginInvoke(() => { if (!button.IsDisposed && button.Enabled && button.Visible) button.PerformClick(); });
            }
        }
    }
}
