using System;
using System.Drawing;
using System.Windows.Forms;
using PelvoTra.Services;

namespace PelvoTra.Controls;

/// <summary>
/// The Go to Line dialog: a single numeric field with Go/Cancel buttons,
/// centered on its parent and drawn dark or light to match the app theme.
/// The caller scrolls the editor to <see cref="LineNumber"/> once
/// OK comes back.
/// </summary>
internal sealed class GoToLineDialog : Form
{
    private readonly NumericUpDown numLine;

    /// <summary>
    /// The value is already held between 1 and the line count by the NumericUpDown bounds.
    /// </summary>
    internal int LineNumber => (int)numLine.Value;

    internal GoToLineDialog(int currentLine, int lineCount, bool dark)
    {
        Text = "Go to Line";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Font;
        Font = new Font("Segoe UI", 9.5f);
        ClientSize = new Size(300, 110);

        var label = new Label
        {
            Text = $"Line number (1 - {lineCount}):",
            AutoSize = true,
            Left = 12,
            Top = 14
        };

        numLine = new NumericUpDown
        {
            Left = 12,
            Top = 38,
            Width = 276,
            Minimum = 1,
            Maximum = Math.Max(1, lineCount),
            Value = Math.Clamp(currentLine, 1, Math.Max(1, lineCount))
        };

        var btnOk = new Button { Text = "Go", DialogResult = DialogResult.OK, Left = 132, Top = 74, Width = 75 };
        var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 213, Top = 74, Width = 75 };

        Controls.AddRange([label, numLine, btnOk, btnCancel]);
        AcceptButton = btnOk;
        CancelButton = btnCancel;

        if (dark)
        {
            BackColor = ThemeColors.DarkSurface;
            ForeColor = Color.White;

            numLine.BackColor = ThemeColors.DarkChrome;
            numLine.ForeColor = Color.White;

            foreach (Button b in new[] { btnOk, btnCancel })
            {
                b.FlatStyle = FlatStyle.Flat;
                b.BackColor = Color.FromArgb(62, 62, 66);
                b.FlatAppearance.BorderColor = Color.FromArgb(90, 90, 90);
            }
        }

        // Once visible, focus the number and select it, so typing replaces it.
        Shown += (_, _) =>
        {
            numLine.Focus();
            // Without the explicit selection, the first typed digit would be appended to the
            // existing number.
            numLine.Select(0, numLine.Text.Length);
        };

        // The title bar can only be themed once the window handle exists.
        HandleCreated += (_, _) => DwmDarkTitleBar.Apply(Handle, dark);
    }
}
