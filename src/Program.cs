/*
 * Runs a single-instance tray program that captures a screen region, the monitor under the cursor
 * or the foreground window, copies the result to the clipboard and saves it as WebP, PNG or JPG.
 * Main sets DPI awareness, holds a named mutex and runs TrayApplicationContext, which loads
 * AppSettings through SettingsStore and registers three global hot keys on a hidden HotKeyWindow.
 * Hot keys and tray menu items lead to the capture methods. Their Bitmap, from CaptureEngine or
 * RegionCaptureForm, goes through ProcessCapture to the clipboard and then to ImageSaver, either
 * directly or via PreviewForm when auto-save is off.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace SylaVo
{
    /// <summary>
    /// Entry point. It makes the process DPI aware so screen pixels and capture coordinates match,
    /// allows one instance per session, and runs the tray context until that context exits its
    /// thread.
    /// </summary>
    internal static class Program
    {
        internal const string ProductName = "VelnoZo-캡쳐";

        [STAThread]
        private static void Main()
        {
            try {
                // 100%, 125%, 150% 등 모니터별 DPI 환경에서 캡처 좌표 제어를 정확히 한다.
                NativeMethods.SetProcessDpiAwarenessContext(new IntPtr(-4));
            } catch (EntryPointNotFoundException) {
                // Reached when the newer call is not exported by the system. The older call marks
                // the process as DPI aware, but without per-monitor handling.
                NativeMethods.SetProcessDPIAware();
            }
            bool created;
            // The mutex name has the Local\ prefix, so the single-instance check applies within
            // one logon session. created is false when another process already owns the mutex.
            using (Mutex singleInstance = new Mutex(true, @"Local\SylaVo.SingleInstance", out created)) {
                if (!created) {
                    MessageBox.Show("VelnoZo-캡쳐가 이미 실행 중입니다.", ProductName,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new TrayApplicationContext());
                // Keeps the mutex referenced until Application.Run returns, so it stays owned for
                // as long as the tray context runs.
                GC.KeepAlive(singleInstance);
            }
        }
    }

    /// <summary>
    /// Settings persisted as XML by SettingsStore. XmlSerializer writes these public fields, and
    /// the initializers supply the values used when the file is missing or unreadable, or when an
    /// element is absent from it.
    /// </summary>
    public sealed class AppSettings
    {
        /// <summary>
        /// ImageSaver and PreviewForm compare this with "PNG" and "JPG". Any other value, including
        /// the default, selects WebP.
        /// </summary>
        public string Format = "WebP";
        /// <summary>
        /// Passed as the float quality to WebPEncodeBGRA. JpegQuality goes to the JPEG encoder's
        /// Quality parameter instead.
        /// </summary>
        public int WebPQuality = 85;
        public int JpegQuality = 90;
        public string SaveFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "VelnoZo 캡쳐");
        public bool AutoSave = true;
        public bool CopyToClipboard = true;
        public bool ShowNotification = true;
        public bool AutoStart = true;
        /// <summary>
        /// Each default is Ctrl+Shift plus a letter key: P for a region, W for the monitor and T
        /// for the active window.
        /// </summary>
        public HotKeySetting Region = new HotKeySetting(Keys.P, true, true, false, false);
        public HotKeySetting Screen = new HotKeySetting(Keys.W, true, true, false, false);
        public HotKeySetting Window = new HotKeySetting(Keys.T, true, true, false, false);
    }

    /// <summary>
    /// Hot key combination stored in the settings. The public parameterless constructor and public
    /// fields let XmlSerializer create and fill it.
    /// </summary>
    public sealed class HotKeySetting
    {
        public Keys Key;
        public bool Control, Shift, Alt, Win;

        public HotKeySetting() { }
        public HotKeySetting(Keys key, bool control, bool shift, bool alt, bool win)
        { Key = key; Control = control; Shift = shift; Alt = alt; Win = win; }

        /// <summary>
        /// HotKeyBox edits a copy made here, so the setting it was given stays unchanged.
        /// </summary>
        public HotKeySetting Clone()
        { return new HotKeySetting(Key, Control, Shift, Alt, Win); }

        /// <summary>
        /// Builds the display text in the fixed order Ctrl, Shift, Alt, Win, key. Ctrl+Shift with
        /// Keys.P gives "Ctrl + Shift + P". Keys.None adds nothing, so a setting with no flags and
        /// no key gives an empty string. The same text appears in RegisterAll's error messages.
        /// </summary>
        public override string ToString()
        {
            List<string> parts = new List<string>();
            if (Control) parts.Add("Ctrl");
            if (Shift) parts.Add("Shift");
            if (Alt) parts.Add("Alt");
            if (Win) parts.Add("Win");
            if (Key != Keys.None) parts.Add(Key.ToString());
            return string.Join(" + ", parts.ToArray());
        }
    }

    /// <summary>
    /// Reads and writes AppSettings as settings.xml in a SylaVo folder under the roaming
    /// application data folder.
    /// </summary>
    internal static class SettingsStore
    {
        private static readonly string DirectoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SylaVo");
        private static readonly string FilePath = Path.Combine(DirectoryPath, "settings.xml");

        /// <summary>
        /// Returns defaults when the file does not exist, or when opening or deserializing it
        /// throws. A corrupt file therefore does not stop startup; it stays in place until the next
        /// Save overwrites it.
        /// </summary>
        internal static AppSettings Load()
        {
            try {
                if (!File.Exists(FilePath)) return new AppSettings();
                using (FileStream stream = File.OpenRead(FilePath))
                    return (AppSettings)new XmlSerializer(typeof(AppSettings)).Deserialize(stream);
            } catch {
                return new AppSettings();
            }
        }

        /// <summary>
        /// Creates the folder first, because File.Create fails when the folder is missing, and then
        /// overwrites any existing file. Exceptions propagate to the caller.
        /// </summary>
        internal static void Save(AppSettings settings)
        {
            Directory.CreateDirectory(DirectoryPath);
            using (FileStream stream = File.Create(FilePath))
                new XmlSerializer(typeof(AppSettings)).Serialize(stream, settings);
        }
    }

    /// <summary>
    /// Owns the tray icon, the hot key window and the current settings for the whole run. Captures
    /// run on the UI thread and are started from menu items or hot key messages.
    /// </summary>
    internal sealed class TrayApplicationContext : ApplicationContext
    {
        private readonly NotifyIcon tray;
        private readonly HotKeyWindow hotKeys;
        private AppSettings settings;
        /// <summary>
        /// The clone currently handed to the clipboard. It is held until the next clipboard copy
        /// replaces it.
        /// </summary>
        private Bitmap clipboardImage;
        /// <summary>
        /// Set by ExitApplication so that tear-down runs only once, even though Dispose calls it
        /// again.
        /// </summary>
        private bool exiting;

        internal TrayApplicationContext()
        {
            settings = SettingsStore.Load();
            // Created up front so the save folder exists before the first capture or the
            // open-folder command.
            Directory.CreateDirectory(settings.SaveFolder);

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("영역 캡처", null, delegate { CaptureRegion(); });
            menu.Items.Add("전체 화면 캡처", null, delegate { CaptureMonitor(); });
            menu.Items.Add("창 캡처", null, delegate { CaptureActiveWindow(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("저장 폴더 열기", null, delegate { OpenSaveFolder(); });
            menu.Items.Add("설정", null, delegate { ShowSettings(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("종료", null, delegate { ExitApplication(); });

            tray = new NotifyIcon();
            // Uses the icon associated with the executable, or the stock application icon if none
            // comes back.
            tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
            tray.Text = Program.ProductName;
            tray.Visible = true;
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += delegate { ShowSettings(); };

            hotKeys = new HotKeyWindow();
            hotKeys.HotKeyPressed += OnHotKeyPressed;
            string error;
            // Registration fails when another program already holds one of the combinations. The
            // app still starts, with no hot keys registered, and the balloon asks the user to
            // choose others.
            if (!hotKeys.RegisterAll(settings, out error)) {
                tray.ShowBalloonTip(4000, Program.ProductName, error + "\n설정에서 단축키를 변경해 주세요.", ToolTipIcon.Warning);
            }
            // Rewrites the Run entry on every start so that it follows the saved AutoStart value.
            ApplyAutoStart(settings.AutoStart);
        }

        /// <summary>
        /// Maps the id carried by WM_HOTKEY to the matching capture. Ids other than the three
        /// registered ones are ignored.
        /// </summary>
        private void OnHotKeyPressed(int id)
        {
            if (id == HotKeyWindow.RegionId) CaptureRegion();
            else if (id == HotKeyWindow.ScreenId) CaptureMonitor();
            else if (id == HotKeyWindow.WindowId) CaptureActiveWindow();
        }

        /// <summary>
        /// Shows the selection form modally. A cancel, Escape or missing image ends quietly.
        /// Otherwise this method owns the image taken from the form, so it processes and disposes
        /// it here. Any exception is shown as a balloon.
        /// </summary>
        private void CaptureRegion()
        {
            try {
                using (RegionCaptureForm form = new RegionCaptureForm()) {
                    if (form.ShowDialog() != DialogResult.OK || form.CapturedImage == null) return;
                    using (Bitmap captured = form.CapturedImage) ProcessCapture(captured);
                }
            } catch (Exception ex) {
                ShowError("영역 캡처 실패", ex);
            }
        }

        /// <summary>
        /// Captures the whole monitor that contains the mouse pointer, using that monitor's Bounds
        /// in virtual-screen coordinates. With several monitors, the result therefore depends on
        /// where the cursor is.
        /// </summary>
        private void CaptureMonitor()
        {
            try {
                Screen screen = Screen.FromPoint(Cursor.Position);
                using (Bitmap bitmap = CaptureEngine.CaptureRectangle(screen.Bounds))
                    ProcessCapture(bitmap);
            } catch (Exception ex) {
                ShowError("전체 화면 캡처 실패", ex);
            }
        }

        /// <summary>
        /// Captures the window in the foreground at the moment of the call. A zero handle makes
        /// CaptureWindow throw, and that error is reported as a balloon.
        /// </summary>
        private void CaptureActiveWindow()
        {
            try {
                IntPtr handle = NativeMethods.GetForegroundWindow();
                using (Bitmap bitmap = CaptureEngine.CaptureWindow(handle))
                    ProcessCapture(bitmap);
            } catch (Exception ex) {
                ShowError("창 캡처 실패", ex);
            }
        }

        private void ProcessCapture(Bitmap image)
        {
            if (settings.CopyToClipboard) {
                // The clipboard gets its own clone, because the original bitmap is disposed by the
                // caller. It is kept while the clipboard holds it, as Mono hands that very bitmap to
                // a paste, and the one it replaces is released. Clipboard failures, such as another
                // app holding it, are ignored so that saving still proceeds.
                Bitmap copy = (Bitmap)image.Clone();
                try {
                    Clipboard.SetImage(copy);
                    if (clipboardImage != null) clipboardImage.Dispose();
                    clipboardImage = copy;
                } catch { copy.Dispose(); }
            }
            // With auto-save off, PreviewForm shows the image and saves its own clone only when
            // the user confirms. A notification follows only when a path was set.
            if (!settings.AutoSave) {
                using (PreviewForm preview = new PreviewForm(image, settings)) {
                    preview.ShowDialog();
                    if (!string.IsNullOrEmpty(preview.SavedPath)) NotifySaved(preview.SavedPath);
                }
                return;
            }
            // Passing null as the path makes ImageSaver build a unique, time-based name in the
            // save folder. Save errors propagate to the capture method's catch and appear as an
            // error balloon.
            string path = ImageSaver.Save(image, settings, null);
            NotifySaved(path);
        }

        /// <summary>
        /// Reads the written file's size for the balloon, so it must run after the file is on disk.
        /// Nothing is shown when notifications are off.
        /// </summary>
        private void NotifySaved(string path)
        {
            if (!settings.ShowNotification) return;
            FileInfo info = new FileInfo(path);
            tray.ShowBalloonTip(1800, "캡처 완료", info.Name + "\n" + FormatBytes(info.Length), ToolTipIcon.Info);
        }

        /// <summary>
        /// From 1 MiB up it gives megabytes with one decimal; below that it gives whole kilobytes
        /// rounded down, with a minimum of 1. For example, 1,572,864 bytes gives "1.5 MB", 5,000
        /// gives "4 KB" and 500 gives "1 KB".
        /// </summary>
        private static string FormatBytes(long value)
        {
            if (value >= 1024L * 1024L) return (value / 1048576.0).ToString("0.0") + " MB";
            return Math.Max(1L, value / 1024L) + " KB";
        }

        /// <summary>
        /// Acts on the dialog only when it returns OK, and registers the new hot keys before
        /// adopting them. On a conflict, the previous keys are registered again, the error is
        /// shown, and neither the settings nor the file change. On success, the new settings
        /// replace the old ones, their folder is created, and they are saved and applied to
        /// auto-start.
        /// </summary>
        private void ShowSettings()
        {
            using (SettingsForm form = new SettingsForm(settings)) {
                if (form.ShowDialog() != DialogResult.OK) return;
                AppSettings next = form.Result;
                string error;
                if (!hotKeys.RegisterAll(next, out error)) {
                    string restoreError;
                    hotKeys.RegisterAll(settings, out restoreError);
                    MessageBox.Show(error, "단축키 충돌", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                settings = next;
                Directory.CreateDirectory(settings.SaveFolder);
                SettingsStore.Save(settings);
                ApplyAutoStart(settings.AutoStart);
            }
        }

        /// <summary>
        /// Creates the folder first so that the path exists when Explorer is started with it.
        /// </summary>
        private void OpenSaveFolder()
        {
            Directory.CreateDirectory(settings.SaveFolder);
            Process.Start("explorer.exe", settings.SaveFolder);
        }

        /// <summary>
        /// Adds or removes a SylaVo value under the current user's Run key. The path is quoted so
        /// that a folder with spaces stays one command. DeleteValue with false does not throw when
        /// the value is absent, and any registry error is ignored.
        /// </summary>
        private static void ApplyAutoStart(bool enabled)
        {
            try {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) {
                    if (enabled) key.SetValue("SylaVo", "\"" + Application.ExecutablePath + "\"");
                    else key.DeleteValue("SylaVo", false);
                }
            } catch { }
        }

        /// <summary>
        /// Shows the exception message in an error balloon rather than a dialog, so a failed
        /// capture does not block the tray.
        /// </summary>
        private void ShowError(string title, Exception ex)
        {
            tray.ShowBalloonTip(4000, title, ex.Message, ToolTipIcon.Error);
        }

        /// <summary>
        /// Unregisters the hot keys and removes the tray icon before ending the message loop.
        /// Hiding the icon before Dispose takes it out of the notification area.
        /// </summary>
        private void ExitApplication()
        {
            if (exiting) return;
            exiting = true;
            hotKeys.Dispose();
            tray.Visible = false;
            tray.Dispose();
            ExitThread();
        }

        protected override void Dispose(bool disposing)
        {
            // Disposal without a prior exit still runs the tear-down, and the exiting flag
            // prevents a second run.
            if (disposing && !exiting) ExitApplication();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Hidden native window that receives WM_HOTKEY for the three capture hot keys. RegisterHotKey
    /// ties each id to this window's handle, so the handle must exist before any registration.
    /// </summary>
    internal sealed class HotKeyWindow : NativeWindow, IDisposable
    {
        /// <summary>
        /// Ids passed to RegisterHotKey and returned in the message's WParam.
        /// TrayApplicationContext compares against these values.
        /// </summary>
        internal const int RegionId = 1001;
        internal const int ScreenId = 1002;
        internal const int WindowId = 1003;
        private const int WM_HOTKEY = 0x0312;

        internal event Action<int> HotKeyPressed;

        internal HotKeyWindow()
        {
            // Creates the window handle at once, because Register and UnregisterAll both use
            // Handle.
            CreateHandle(new CreateParams { Caption = "" });
        }

        /// <summary>
        /// All or nothing. Old registrations are cleared first, and any failure unregisters
        /// whatever this call had already registered. A false result therefore leaves no hot key
        /// registered, and error names the combination that failed.
        /// </summary>
        internal bool RegisterAll(AppSettings settings, out string error)
        {
            UnregisterAll();
            if (!Register(RegionId, settings.Region)) { error = "영역 캡처 단축키를 등록할 수 없습니다: " + settings.Region; return false; }
            if (!Register(ScreenId, settings.Screen)) { UnregisterAll(); error = "전체 화면 단축키를 등록할 수 없습니다: " + settings.Screen; return false; }
            if (!Register(WindowId, settings.Window)) { UnregisterAll(); error = "창 캡처 단축키를 등록할 수 없습니다: " + settings.Window; return false; }
            error = null;
            return true;
        }

        /// <summary>
        /// Builds the modifier mask from the flags and always includes MOD_NOREPEAT, so holding the
        /// keys does not repeat the message. For example, Ctrl+Shift gives 0x4000 | 0x0002 | 0x0004
        /// = 0x4006. The Keys value is passed as the virtual-key code.
        /// </summary>
        private bool Register(int id, HotKeySetting key)
        {
            const uint MOD_NOREPEAT = 0x4000;
            uint modifiers = MOD_NOREPEAT;
            if (key.Alt) modifiers |= 0x0001;
            if (key.Control) modifiers |= 0x0002;
            if (key.Shift) modifiers |= 0x0004;
            if (key.Win) modifiers |= 0x0008;
            return NativeMethods.RegisterHotKey(Handle, id, modifiers, (uint)key.Key);
        }

        /// <summary>
        /// The results are ignored, so this can be called whether or not the ids are currently
        /// registered.
        /// </summary>
        private void UnregisterAll()
        {
            NativeMethods.UnregisterHotKey(Handle, RegionId);
            NativeMethods.UnregisterHotKey(Handle, ScreenId);
            NativeMethods.UnregisterHotKey(Handle, WindowId);
        }

        /// <summary>
        /// Raises HotKeyPressed with the id taken from WParam. Every message still goes to the base
        /// handler.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_HOTKEY && HotKeyPressed != null)
                HotKeyPressed(m.WParam.ToInt32());
            base.WndProc(ref m);
        }

        public void Dispose()
        {
            UnregisterAll();
            // Mono's X11 driver casts every window it destroys to a Control's window and throws
            // for this one; the window then goes with the process, as nothing else uses it.
            try { DestroyHandle(); } catch (InvalidCastException) { }
        }
    }

    /// <summary>
    /// Borderless overlay covering the whole virtual screen. It shows a frozen screenshot and lets
    /// the user drag a rectangle; on release it sets CapturedImage to that part of the screenshot
    /// and closes with OK.
    /// </summary>
    internal sealed class RegionCaptureForm : Form
    {
        /// <summary>
        /// Screenshot of the virtual screen, taken in the constructor before the form appears, so
        /// the overlay never shows in the capture. It is disposed with the form.
        /// </summary>
        private readonly Bitmap background;
        private Point start, current;
        private bool dragging;

        /// <summary>
        /// Set only by a successful drag. The caller takes ownership of the image and disposes it.
        /// </summary>
        internal Bitmap CapturedImage { get; private set; }

        internal RegionCaptureForm()
        {
            // The form's bounds equal the virtual screen, so client point (0,0) is the
            // screenshot's top-left pixel. Mouse positions therefore index the screenshot
            // directly, even when monitors sit at negative coordinates.
            Rectangle bounds = SystemInformation.VirtualScreen;
            background = CaptureEngine.CaptureRectangle(bounds);
            FormBorderStyle = FormBorderStyle.None;
            // Stops WinForms from rescaling the form for DPI, which would break the one-to-one
            // mapping between client pixels and screenshot pixels.
            AutoScaleMode = AutoScaleMode.None;
            Bounds = bounds;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            ShowInTaskbar = false;
            // KeyPreview lets the form see Escape whatever control has focus. Escape closes the
            // form with Cancel and no image.
            KeyPreview = true;
            Cursor = Cursors.Cross;
            DoubleBuffered = true;
            KeyDown += delegate(object sender, KeyEventArgs e) {
                if (e.KeyCode == Keys.Escape) {
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
            };
            MouseDown += OnMouseDown;
            MouseMove += OnMouseMove;
            MouseUp += OnMouseUp;
        }

        /// <summary>
        /// Draws the screenshot and dims all of it with translucent black. It then redraws the
        /// selected rectangle from the screenshot undimmed, adding a border and a size label.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.DrawImageUnscaled(background, 0, 0);
            using (SolidBrush dim = new SolidBrush(Color.FromArgb(55, Color.Black)))
                e.Graphics.FillRectangle(dim, ClientRectangle);
            if (!dragging) return;
            Rectangle selected = Normalize(start, current);
            if (selected.Width <= 0 || selected.Height <= 0) return;
            e.Graphics.DrawImage(background, selected, selected, GraphicsUnit.Pixel);
            using (Pen pen = new Pen(Color.FromArgb(0, 174, 239), 2f))
                e.Graphics.DrawRectangle(pen, selected);
            string text = selected.Width + " × " + selected.Height;
            SizeF size = e.Graphics.MeasureString(text, Font);
            // The label sits 8 pixels above the selection, clamped to the top edge. With the
            // selection at y=5 and text 15 pixels high, 5-15-8 = -18 becomes 0, so the label
            // overlaps the selection rather than leaving the screen.
            RectangleF label = new RectangleF(selected.X, Math.Max(0, selected.Y - size.Height - 8), size.Width + 12, size.Height + 6);
            using (SolidBrush back = new SolidBrush(Color.FromArgb(220, 20, 20, 20)))
                e.Graphics.FillRectangle(back, label);
            using (SolidBrush white = new SolidBrush(Color.White))
                e.Graphics.DrawString(text, Font, white, label.X + 6, label.Y + 3);
        }

        private void OnMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            // Only the left button starts a drag. start and current begin equal, so paint draws no
            // selection until the mouse moves.
            start = current = e.Location;
            dragging = true;
            Invalidate();
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!dragging) return;
            current = e.Location;
            Invalidate();
        }

        /// <summary>
        /// A selection under 2 pixels wide or high counts as a click. The drag ends and the form
        /// stays open for another try.
        /// </summary>
        private void OnMouseUp(object sender, MouseEventArgs e)
        {
            if (!dragging || e.Button != MouseButtons.Left) return;
            current = e.Location;
            Rectangle selected = Normalize(start, current);
            dragging = false;
            if (selected.Width < 2 || selected.Height < 2) return;
            // Copies only the selected pixels into a new 32-bit bitmap, which stays valid after
            // background is disposed with the form.
            CapturedImage = background.Clone(selected, PixelFormat.Format32bppArgb);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Builds the rectangle from two corners given in any order. For example, (100,50) and
        /// (40,80) give left 40, top 50, right 100 and bottom 80, which is 60 by 30.
        /// </summary>
        private static Rectangle Normalize(Point a, Point b)
        { return Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) background.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Copies screen pixels into new 32-bit bitmaps that the caller owns and must dispose.
    /// Coordinates are virtual-screen pixels.
    /// </summary>
    internal static class CaptureEngine
    {
        internal static Bitmap CaptureRectangle(Rectangle bounds)
        {
            // A zero or negative size would make the Bitmap constructor throw, so it is reported
            // here with a clearer message.
            if (bounds.Width <= 0 || bounds.Height <= 0) throw new InvalidOperationException("캡처 영역이 올바르지 않습니다.");
            Bitmap bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(bitmap))
                graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size, CopyPixelOperation.SourceCopy);
            return bitmap;
        }

        /// <summary>
        /// Gets the window's bounds from DwmGetWindowAttribute, falling back to GetWindowRect when
        /// that call returns a nonzero HRESULT. The pixels are then copied from the screen, so
        /// anything overlapping the window appears in the image.
        /// </summary>
        internal static Bitmap CaptureWindow(IntPtr handle)
        {
            if (handle == IntPtr.Zero) throw new InvalidOperationException("활성 창을 찾지 못했습니다.");
            NativeMethods.RECT rect;
            int size = Marshal.SizeOf(typeof(NativeMethods.RECT));
            if (NativeMethods.DwmGetWindowAttribute(handle, 9, out rect, size) != 0)
                NativeMethods.GetWindowRect(handle, out rect);
            // RECT holds edges, not a size: Left 100 and Right 900 give a width of 800.
            int width = rect.Right - rect.Left;
            int height = rect.Bottom - rect.Top;
            if (width <= 0 || height <= 0) throw new InvalidOperationException("활성 창 크기를 확인할 수 없습니다.");
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(bitmap))
                graphics.CopyFromScreen(rect.Left, rect.Top, 0, 0, new Size(width, height), CopyPixelOperation.SourceCopy);
            return bitmap;
        }
    }

    /// <summary>
    /// Writes a bitmap in the configured format, either to an explicit path or to a new unique file
    /// in the save folder, and returns the path written.
    /// </summary>
    internal static class ImageSaver
    {
        internal static string Save(Bitmap bitmap, AppSettings settings, string explicitPath)
        {
            Directory.CreateDirectory(settings.SaveFolder);
            // Format "PNG" gives .png, "JPG" gives .jpg, and any other value gives .webp. An
            // explicit path is used as given, whatever its extension.
            string extension = settings.Format == "PNG" ? ".png" : settings.Format == "JPG" ? ".jpg" : ".webp";
            string path = explicitPath ?? UniquePath(settings.SaveFolder, extension);
            if (extension == ".webp") WebPEncoder.Save(bitmap, path, settings.WebPQuality);
            else if (settings.Format == "PNG") bitmap.Save(path, ImageFormat.Png);
            else SaveJpeg(bitmap, path, settings.JpegQuality);
            return path;
        }

        /// <summary>
        /// Names the file from the local time to the second. When that name exists, _1, _2 and so
        /// on are tried in turn, so two captures in the same second get distinct names.
        /// </summary>
        internal static string UniquePath(string folder, string extension)
        {
            string baseName = "VelnoZo_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
            string path = Path.Combine(folder, baseName + extension);
            int serial = 1;
            while (File.Exists(path)) path = Path.Combine(folder, baseName + "_" + (serial++) + extension);
            return path;
        }

        /// <summary>
        /// Finds the JPEG encoder among the GDI+ encoders by its format GUID and sets the Quality
        /// parameter, which must be passed as a long. It throws when no JPEG encoder is found.
        /// </summary>
        private static void SaveJpeg(Bitmap bitmap, string path, int quality)
        {
            ImageCodecInfo codec = null;
            foreach (ImageCodecInfo item in ImageCodecInfo.GetImageEncoders())
                if (item.FormatID == ImageFormat.Jpeg.Guid) codec = item;
            if (codec == null) throw new InvalidOperationException("JPG 인코더를 찾지 못했습니다.");
            using (EncoderParameters parameters = new EncoderParameters(1)) {
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
                bitmap.Save(path, codec, parameters);
            }
        }
    }

    /// <summary>
    /// Encodes a bitmap to WebP through the native libwebp library and writes the bytes to a file.
    /// </summary>
    internal static class WebPEncoder
    {
        /// <summary>
        /// Returns the encoded size and sets output to a buffer allocated by libwebp, which must be
        /// released with WebPFree.
        /// </summary>
        [DllImport("libwebp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UIntPtr WebPEncodeBGRA(IntPtr bgra, int width, int height, int stride, float quality, out IntPtr output);

        [DllImport("libwebp.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void WebPFree(IntPtr pointer);

        /// <summary>
        /// Clones the source as 32bppArgb so that the locked bits are 4 bytes per pixel in blue,
        /// green, red, alpha byte order, which is what WebPEncodeBGRA reads. The stride from
        /// LockBits is passed through so that row padding is honoured.
        /// </summary>
        internal static void Save(Bitmap source, string path, int quality)
        {
            using (Bitmap image = source.Clone(new Rectangle(0, 0, source.Width, source.Height), PixelFormat.Format32bppArgb)) {
                BitmapData data = image.LockBits(
                    new Rectangle(0, 0, image.Width, image.Height),
                    ImageLockMode.ReadOnly,
                    PixelFormat.Format32bppArgb);
                IntPtr output = IntPtr.Zero;
                try {
                    UIntPtr encodedSize = WebPEncodeBGRA(data.Scan0, image.Width, image.Height, data.Stride, quality, out output);
                    ulong count = encodedSize.ToUInt64();
                    // A null buffer or a zero size means encoding failed. A size above
                    // int.MaxValue cannot fit in a managed byte array.
                    if (output == IntPtr.Zero || count == 0 || count > int.MaxValue)
                        throw new InvalidOperationException("WebP 인코딩에 실패했습니다.");
                    byte[] bytes = new byte[(int)count];
                    Marshal.Copy(output, bytes, 0, bytes.Length);
                    File.WriteAllBytes(path, bytes);
                } catch (DllNotFoundException) {
                    // Reached when libwebp.dll cannot be loaded at the first call into it. The
                    // exception is rethrown with a message that names the file.
                    throw new InvalidOperationException("WebP 구성 요소(libwebp.dll)를 찾지 못했습니다.");
                } finally {
                    // Frees the native buffer and unlocks the bits even when encoding or writing
                    // throws.
                    if (output != IntPtr.Zero) WebPFree(output);
                    image.UnlockBits(data);
                }
            }
        }
    }

    /// <summary>
    /// Modal preview shown when auto-save is off. It keeps its own clone of the capture, saves it
    /// only through a Save As dialog, and exposes the written path in SavedPath.
    /// </summary>
    internal sealed class PreviewForm : Form
    {
        private readonly AppSettings settings;
        private readonly Bitmap image;
        internal string SavedPath { get; private set; }

        internal PreviewForm(Bitmap source, AppSettings settingsValue)
        {
            settings = settingsValue;
            // Cloned because the caller disposes the source once ProcessCapture returns, while the
            // PictureBox keeps drawing this image.
            image = (Bitmap)source.Clone();
            Text = Program.ProductName + " 미리보기";
            Width = 900;
            Height = 650;
            StartPosition = FormStartPosition.CenterScreen;
            PictureBox preview = new PictureBox {
                Dock = DockStyle.Fill,
                Image = image,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(35, 35, 35),
            };
            FlowLayoutPanel buttons = new FlowLayoutPanel {
                Dock = DockStyle.Bottom,
                Height = 48,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(8),
            };
            Button cancel = new Button { Text = "취소", Width = 90, DialogResult = DialogResult.Cancel };
            Button save = new Button { Text = "저장", Width = 90 };
            save.Click += SaveClicked;
            // With right-to-left flow, Cancel is added first and ends up rightmost, with Save to
            // its left.
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(save);
            // The fill control is added before the bottom panel, so docking lays out the panel
            // first and the picture fills the remaining space.
            Controls.Add(preview);
            Controls.Add(buttons);
            // Enter triggers Save and Escape triggers Cancel, whose DialogResult closes the form.
            AcceptButton = save;
            CancelButton = cancel;
        }

        /// <summary>
        /// Suggests the next unique, time-based name in the save folder, without its extension, and
        /// limits the filter to the configured format. ImageSaver still picks the encoder from the
        /// settings, not from the chosen file's extension. Cancelling the dialog keeps the preview
        /// open.
        /// </summary>
        private void SaveClicked(object sender, EventArgs e)
        {
            string extension = settings.Format == "PNG" ? "png" : settings.Format == "JPG" ? "jpg" : "webp";
            using (SaveFileDialog dialog = new SaveFileDialog()) {
                dialog.InitialDirectory = settings.SaveFolder;
                dialog.FileName = Path.GetFileNameWithoutExtension(ImageSaver.UniquePath(settings.SaveFolder, "." + extension));
                dialog.DefaultExt = extension;
                dialog.Filter = extension.ToUpperInvariant() + " 파일|*." + extension;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // SavedPath is set only after ImageSaver returns, so the tray shows a notification
                // only for a file that was written.
                SavedPath = ImageSaver.Save(image, settings, dialog.FileName);
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) image.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Read-only text box that records a hot key from the next key press instead of typed text.
    /// Value holds the last accepted combination.
    /// </summary>
    internal sealed class HotKeyBox : TextBox
    {
        internal HotKeySetting Value { get; private set; }

        internal HotKeyBox(HotKeySetting value)
        {
            Value = value.Clone();
            ReadOnly = true;
            ShortcutsEnabled = false;
            Text = Value.ToString();
            KeyDown += CaptureKey;
        }

        /// <summary>
        /// Marks every key as handled so that none reaches the text. Bare modifier keys are ignored
        /// (Keys.Menu is Alt), and a key without at least one of Ctrl, Shift, Alt or Win is
        /// rejected, leaving Value and Text unchanged. For example, Ctrl+Shift+P stores Keys.P with
        /// both flags set.
        /// </summary>
        private void CaptureKey(object sender, KeyEventArgs e)
        {
            e.SuppressKeyPress = true;
            e.Handled = true;
            Keys key = e.KeyCode;
            if (key == Keys.ControlKey || key == Keys.ShiftKey || key == Keys.Menu || key == Keys.LWin || key == Keys.RWin)
                return;
            // KeyEventArgs has no Win flag, so the state of the Windows keys is read directly.
            bool win = (NativeMethods.GetKeyState((int)Keys.LWin) & 0x8000) != 0 || (NativeMethods.GetKeyState((int)Keys.RWin) & 0x8000) != 0;
            if (!e.Control && !e.Shift && !e.Alt && !win) return;
            Value = new HotKeySetting(key, e.Control, e.Shift, e.Alt, win);
            Text = Value.ToString();
        }
    }
}
