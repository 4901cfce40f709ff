namespace CctvTracker;

/// <summary>Small modern input dialog used for the site name and settings.</summary>
internal static class Prompt
{
    /// <summary>
    /// Returns one entry per field, in the order the fields were passed, or null when the dialog is
    /// cancelled or closed.
    /// </summary>
    public static string[]? Ask(string title, params (string label, string value)[] fields)
    {
        // Height grows by 58 pixels per field; for two fields it is 60 + 116 + 56 = 232.
        var form = new Form
        {
            Text = title,
            ClientSize = new Size(380, 60 + fields.Length * 58 + 56),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            Icon = Theme.AppIcon,
            BackColor = Color.White,
            Font = Theme.Body(9.5f),
        };
        try
        {
            var inputs = new List<ModernInput>();
            var top = 12;
            foreach (var (label, value) in fields)
            {
                form.Controls.Add(new Label
                {
                    Text = label, Left = 14, Top = top, AutoSize = true,
                    ForeColor = Theme.Muted, Font = Theme.Body(9f)
                });
                var box = new ModernInput(value) { Left = 14, Top = top + 20, Width = 350, Height = 34 };
                form.Controls.Add(box);
                inputs.Add(box);
                // Each row takes 58 pixels: a 20 pixel label line, a 34 pixel box and a small gap.
                top += 58;
            }
            var ok = new ModernButton { Text = "OK", Kind = ButtonKind.Primary, Left = 186, Top = top + 6, Width = 90, Height = 34, DialogResult = DialogResult.OK };
            var cancel = new ModernButton { Text = "Cancel", Left = 282, Top = top + 6, Width = 82, Height = 34, DialogResult = DialogResult.Cancel };
            form.Controls.Add(ok);
            form.Controls.Add(cancel);
            form.AcceptButton = ok;
            form.CancelButton = cancel;

            // Texts are read before the finally block disposes the form and its inputs.
            return form.ShowDialog() == DialogResult.OK ? inputs.Select(b => b.Text).ToArray() : null;
        }
        finally
        {
            form.Dispose();
        }
    }
}
