namespace PelvoTra;

// What the newer Windows Forms and runtime give and net48 lacks (Polyfill supplies the rest).
internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class FrameworkExtensions
{
    extension(Environment)
    {
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);
    }

    extension(TextBox box)
    {
        // A grey label inside the box while it is empty; a click on it focuses the box.
        public string PlaceholderText
        {
            get => box.Controls.OfType<Label>().FirstOrDefault()?.Text ?? string.Empty;
            set
            {
                if (box.Controls.OfType<Label>().FirstOrDefault() is not { } label)
                {
                    label = new Label { Dock = DockStyle.Fill, ForeColor = SystemColors.GrayText, BackColor = Color.Transparent };
                    label.Click += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => label.Visible = box.TextLength == 0;
                    box.Controls.Add(label);
                }
                label.Text = value;
            }
        }
    }
}
