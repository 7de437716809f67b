using System.Drawing;
using System.Windows.Forms;

namespace NetDetect.UI;

/// <summary>
/// Small modal prompt for one line of text.
/// </summary>
public static class InputBoxDialog
{
    /// <summary>
    /// Returns the entered text, trimmed, or an empty string when the dialog is cancelled.
    /// </summary>
    public static string Show(string prompt, string title, string defaultValue)
    {
        using (var form = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(440, 136),
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            BackColor = Color.FromArgb(24, 29, 38),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9.5f)
        })
        {
            var lblPrompt = new Label { Text = prompt, Location = new Point(16, 14), Size = new Size(408, 22), ForeColor = Color.FromArgb(148, 163, 184) };
            var txtInput = new TextBox
            {
                Text = defaultValue,
                Location = new Point(16, 42),
                Width = 408,
                BackColor = Color.FromArgb(36, 44, 58),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            var btnOk = new RoundedButton { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(232, 88), Size = new Size(92, 32), BackColor = Color.FromArgb(2, 132, 199), ForeColor = Color.White, BorderRadius = 4 };
            var btnCancel = new RoundedButton { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(332, 88), Size = new Size(92, 32), BackColor = Color.FromArgb(51, 65, 85), ForeColor = Color.White, BorderRadius = 4 };

            form.Controls.AddRange(new Control[] { lblPrompt, txtInput, btnOk, btnCancel });
            form.AcceptButton = btnOk;
            form.CancelButton = btnCancel;

            return form.ShowDialog() == DialogResult.OK ? txtInput.Text.Trim() : string.Empty;
        }
    }
}
