/*
 * Shows a modal dialog that copies a given AppSettings into editing controls and lays each out as
 * a label and control row. The rows sit in a two-column table docked above a button strip. On OK
 * it builds a fresh AppSettings from the controls into Result. Cancel closes the dialog through
 * the button's DialogResult alone, so Result is left null and is set only on the OK path.
 */
using System;
using System.Windows.Forms;

namespace SylaVo
{
    internal sealed class SettingsForm : Form
    {
        private readonly ComboBox format = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
        /// <summary>
        /// Both quality boxes accept 0 to 100, and NumericUpDown throws ArgumentOutOfRangeException
        /// when the constructor assigns a stored quality outside that range.
        /// </summary>
        private readonly NumericUpDown webPQuality = new NumericUpDown { Minimum = 0, Maximum = 100, Width = 80 };
        private readonly NumericUpDown jpegQuality = new NumericUpDown { Minimum = 0, Maximum = 100, Width = 80 };
        private readonly TextBox saveFolder = new TextBox { Width = 300 };
        private readonly CheckBox autoSave = new CheckBox { Text = "캡처 후 바로 저장", AutoSize = true };
        private readonly CheckBox copyToClipboard = new CheckBox { Text = "클립보드에 복사", AutoSize = true };
        private readonly CheckBox showNotification = new CheckBox { Text = "완료 알림 표시", AutoSize = true };
        private readonly CheckBox autoStart = new CheckBox { Text = "Windows 시작 시 실행", AutoSize = true };
        /// <summary>
        /// Assigned in the constructor because each is built from the matching hotkey in the
        /// settings passed in.
        /// </summary>
        private readonly HotKeyBox region, screen, window;

        internal AppSettings Result { get; private set; }

        internal SettingsForm(AppSettings settings)
        {
            Text = Program.ProductName + " 설정";
            Width = 480;
            Height = 440;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // The strings are the ones ImageSaver compares, so they are shown as they are.
            format.Items.AddRange(new object[] { "WebP", "PNG", "JPG" });
            // A Format that is not among the three items selects nothing, and OkClicked then reads
            // null from SelectedItem.
            format.SelectedItem = settings.Format;
            webPQuality.Value = settings.WebPQuality;
            jpegQuality.Value = settings.JpegQuality;
            saveFolder.Text = settings.SaveFolder;
            autoSave.Checked = settings.AutoSave;
            copyToClipboard.Checked = settings.CopyToClipboard;
            showNotification.Checked = settings.ShowNotification;
            autoStart.Checked = settings.AutoStart;
            region = new HotKeyBox(settings.Region) { Width = 200 };
            screen = new HotKeyBox(settings.Screen) { Width = 200 };
            window = new HotKeyBox(settings.Window) { Width = 200 };

            // Two columns make each AddRow call fill exactly one row, label on the left and
            // control on the right, in call order.
            TableLayoutPanel fields = new TableLayoutPanel {
                // Sized to its rows, so that the last row is not stretched over the free space.
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 2,
                Padding = new Padding(12),
            };
            AddRow(fields, "저장 형식", format);
            AddRow(fields, "WebP 품질", webPQuality);
            AddRow(fields, "JPG 품질", jpegQuality);
            AddRow(fields, "저장 폴더", saveFolder);
            // An empty label keeps the check box in the second column, so the columns stay
            // aligned.
            AddRow(fields, "", autoSave);
            AddRow(fields, "", copyToClipboard);
            AddRow(fields, "", showNotification);
            AddRow(fields, "", autoStart);
            AddRow(fields, "영역 캡처", region);
            AddRow(fields, "전체 화면 캡처", screen);
            AddRow(fields, "창 캡처", window);
            // Right-to-left flow puts the first added button, cancel, at the right edge with ok to
            // its left.
            FlowLayoutPanel buttons = new FlowLayoutPanel {
                Dock = DockStyle.Bottom,
                Height = 48,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(8),
            };
            // Only cancel carries a DialogResult, which closes the modal dialog by itself; ok goes
            // through OkClicked so that Result is filled before the dialog closes.
            Button cancel = new Button { Text = "취소", Width = 90, DialogResult = DialogResult.Cancel };
            Button ok = new Button { Text = "확인", Width = 90 };
            ok.Click += OkClicked;
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            Controls.Add(fields);
            Controls.Add(buttons);
            // Enter clicks ok and so runs OkClicked; Escape clicks cancel.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Adds the label first and the control second, so in the two-column panel they land side
        /// by side in one new row.
        /// </summary>
        private static void AddRow(TableLayoutPanel panel, string label, Control control)
        {
            panel.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            panel.Controls.Add(control);
        }

        private void OkClicked(object sender, EventArgs e)
        {
            // A new object, never the one passed in: the caller registers its old hotkeys again
            // from that one when the new ones clash.
            Result = new AppSettings {
                Format = (string)format.SelectedItem,
                WebPQuality = (int)webPQuality.Value,
                JpegQuality = (int)jpegQuality.Value,
                SaveFolder = saveFolder.Text,
                AutoSave = autoSave.Checked,
                CopyToClipboard = copyToClipboard.Checked,
                ShowNotification = showNotification.Checked,
                AutoStart = autoStart.Checked,
                Region = region.Value,
                Screen = screen.Value,
                Window = window.Value,
            };
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
