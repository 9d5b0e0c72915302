/*
 * Exercises saving in each format, clash-free file names, rectangle and window capture, the
 * drag-to-select form, global hotkeys, the settings dialog and settings persistence. Dialog tests
 * push input from a Shown handler, firing protected Control handlers by reflection while the
 * ShowDialog loop runs, and then check what ShowDialog returns. The hotkey test sends a real key
 * press through the external xdotool tool. It then pumps messages until the handler fires or five
 * seconds pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// WinForms under Mono wants one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SylaVo.Tests
{
    public class CaptureTests
    {
        /// <summary>
        /// A GUID in N format has no dashes, which gives each call its own new, empty folder under
        /// the temp path.
        /// </summary>
        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sylavo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Finds the named non-public instance method declared on Control, such as OnMouseDown, and
        /// invokes it with e. The call dispatches virtually, so a subclass override runs.
        /// </summary>
        private static void Raise(Control control, string method, EventArgs e)
        {
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
        }

        /// <summary>
        /// Walks the tree depth first, each control before its children, so results follow the
        /// order in which controls were added; the settings test relies on this for First and
        /// ElementAt.
        /// </summary>
        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls) {
                yield return child;
                foreach (Control grandChild in All(child)) yield return grandChild;
            }
        }

        /// <summary>
        /// The GIF row shows that a format outside the three names is saved as WebP. Bytes become
        /// chars one to one, so \x89PNG compares the four bytes 0x89, P, N and G.
        /// </summary>
        [Theory]
        [InlineData("WebP", ".webp", "RIFF")]
        [InlineData("PNG", ".png", "\x89PNG")]
        [InlineData("JPG", ".jpg", "\xFF\xD8\xFF")]
        [InlineData("GIF", ".webp", "RIFF")]
        public void SaveWritesTheFormatItsExtensionNames(string format, string extension, string magic)
        {
            AppSettings settings = new AppSettings { Format = format, SaveFolder = NewFolder() };
            using (Bitmap bitmap = CaptureEngine.CaptureRectangle(new Rectangle(0, 0, 64, 48))) {
                string path = ImageSaver.Save(bitmap, settings, null);
                Assert.Equal(extension, Path.GetExtension(path));
                byte[] bytes = File.ReadAllBytes(path);
                Assert.Equal(magic, new string(bytes.Take(magic.Length).Select(b => (char)b).ToArray()));
                // A WebP file is a RIFF container whose form type, WEBP, sits at offset 8, after
                // the four-byte size field.
                if (extension == ".webp") Assert.Equal("WEBP", new string(bytes.Skip(8).Take(4).Select(b => (char)b).ToArray()));
            }
        }

        [Fact]
        public void UniquePathAddsASerialOnAClash()
        {
            string folder = NewFolder();
            // The first call returns a name without a suffix; once an empty file occupies it, the
            // second call inserts _1 before the extension.
            string first = ImageSaver.UniquePath(folder, ".png");
            File.WriteAllText(first, "");
            string second = ImageSaver.UniquePath(folder, ".png");
            Assert.Equal(Path.GetFileNameWithoutExtension(first) + "_1.png", Path.GetFileName(second));
        }

        [Fact]
        public void CaptureRectangleGivesTheAskedSizeAndRefusesAnEmptyOne()
        {
            using (Bitmap bitmap = CaptureEngine.CaptureRectangle(new Rectangle(10, 20, 120, 80)))
                Assert.Equal(new Size(120, 80), bitmap.Size);
            // Rectangle.Empty has zero width and height, which CaptureRectangle refuses with this
            // message.
            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => CaptureEngine.CaptureRectangle(Rectangle.Empty));
            Assert.Equal("캡처 영역이 올바르지 않습니다.", error.Message);
        }

        [Fact]
        public void RegionDragIgnoresATinySelectionAndCapturesTheNext()
        {
            using (RegionCaptureForm form = new RegionCaptureForm()) {
                form.Shown += delegate {
                    // The first drag, from 50,50 to 51,51, is a 1 by 1 box that the form must
                    // ignore while staying open. The second drag runs up and left from 300,200 to
                    // 100,100 and must still give 300 - 100 = 200 by 200 - 100 = 100.
                    Raise(form, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 50, 50, 0));
                    Raise(form, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 51, 51, 0));
                    Raise(form, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 300, 200, 0));
                    Raise(form, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 100, 100, 0));
                };
                Assert.Equal(DialogResult.OK, form.ShowDialog());
                using (Bitmap captured = form.CapturedImage) Assert.Equal(new Size(200, 100), captured.Size);
            }
        }

        [Fact]
        public void WindowCaptureTakesTheWindowSizeAndNamesAMissingWindow()
        {
            using (Form window = new Form { ClientSize = new Size(160, 120) }) {
                window.Show();
                Application.DoEvents();
                // The bitmap must match window.Size, the outer bounds including the border, not
                // the 160 by 120 ClientSize.
                using (Bitmap bitmap = CaptureEngine.CaptureWindow(window.Handle))
                    Assert.Equal(window.Size, bitmap.Size);
            }
            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => CaptureEngine.CaptureWindow(IntPtr.Zero));
            Assert.Equal("활성 창을 찾지 못했습니다.", error.Message);
        }

        [Fact]
        public void HotKeysAreRegisteredAllOrNothingAndPressingOneReportsItsId()
        {
            AppSettings keys = new AppSettings {
                Region = new HotKeySetting(Keys.F9, true, true, false, false),
                Screen = new HotKeySetting(Keys.F10, true, true, false, false),
                Window = new HotKeySetting(Keys.F11, true, true, false, false),
            };
            using (HotKeyWindow hotKeys = new HotKeyWindow()) {
                string error;
                Assert.True(hotKeys.RegisterAll(keys, out error));
                int pressed = 0;
                // A value of 0 means no press yet, which the wait loop below checks.
                hotKeys.HotKeyPressed += id => pressed = id;
                Process.Start("xdotool", "key ctrl+shift+F10").WaitForExit();
                for (Stopwatch clock = Stopwatch.StartNew(); pressed == 0 && clock.ElapsedMilliseconds < 5000; )
                    Application.DoEvents();
                Assert.Equal(HotKeyWindow.ScreenId, pressed);
            }
            // Screen takes the default Region key, so this set clashes with itself at the screen
            // key, which the error names as Ctrl + Shift + P.
            AppSettings clash = new AppSettings { Screen = new AppSettings().Region };
            using (HotKeyWindow first = new HotKeyWindow())
            using (HotKeyWindow second = new HotKeyWindow()) {
                string error;
                Assert.False(first.RegisterAll(clash, out error));
                Assert.Equal("전체 화면 단축키를 등록할 수 없습니다: Ctrl + Shift + P", error);
                // The second window can register the defaults while the first still lives only if
                // the failed call left none of its keys registered.
                Assert.True(second.RegisterAll(new AppSettings(), out error));
            }
        }

        [Fact]
        public void SettingsFormGivesANewObjectWithTheEditedValues()
        {
            AppSettings old = new AppSettings();
            using (SettingsForm form = new SettingsForm(old)) {
                form.Shown += delegate {
                    List<Control> controls = All(form).ToList();
                    controls.OfType<ComboBox>().Single().SelectedItem = "PNG";
                    controls.OfType<NumericUpDown>().First().Value = 40;
                    // The exact type test skips controls derived from TextBox; the first plain one
                    // is the save folder box.
                    controls.First(c => c.GetType() == typeof(TextBox)).Text = "/tmp/elsewhere";
                    controls.OfType<CheckBox>().Single(c => c.Text == "완료 알림 표시").Checked = false;
                    // ElementAt(1) is the screen hotkey box, the second of the three in row order.
                    HotKeyBox screen = controls.OfType<HotKeyBox>().ElementAt(1);
                    // A plain X comes first, then Ctrl+Shift+F, and only the latter is expected to
                    // end up in Result.
                    Raise(screen, "OnKeyDown", new KeyEventArgs(Keys.X));
                    Raise(screen, "OnKeyDown", new KeyEventArgs(Keys.F | Keys.Control | Keys.Shift));
                    controls.OfType<Button>().Single(c => c.Text == "확인").PerformClick();
                };
                Assert.Equal(DialogResult.OK, form.ShowDialog());
                AppSettings result = form.Result;
                Assert.NotSame(old, result);
                Assert.Equal("PNG", result.Format);
                Assert.Equal(40, result.WebPQuality);
                Assert.Equal("/tmp/elsewhere", result.SaveFolder);
                Assert.False(result.ShowNotification);
                Assert.Equal("Ctrl + Shift + F", result.Screen.ToString());
                // The settings passed in keep their old screen key, so the dialog changed only its
                // own copy.
                Assert.Equal("Ctrl + Shift + W", old.Screen.ToString());
            }
        }

        [Fact]
        public void SettingsStoreRoundTripsAndFallsBackOnADamagedFile()
        {
            // This is the real per-user settings file, and the test overwrites it.
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SylaVo", "settings.xml");
            SettingsStore.Save(new AppSettings { Format = "JPG", JpegQuality = 55, AutoStart = false, Window = new HotKeySetting(Keys.F5, false, false, true, false) });
            AppSettings loaded = SettingsStore.Load();
            Assert.Equal("JPG", loaded.Format);
            Assert.Equal(55, loaded.JpegQuality);
            Assert.False(loaded.AutoStart);
            Assert.Equal("Alt + F5", loaded.Window.ToString());
            // Truncated XML must make Load fall back to defaults, whose Format is WebP.
            File.WriteAllText(file, "<AppSettings><Format>");
            Assert.Equal("WebP", SettingsStore.Load().Format);
        }
    }
}
