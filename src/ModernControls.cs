namespace CctvTracker;

public enum ButtonKind { Primary, Secondary, Danger }

/// <summary>A flat button whose colours follow its Kind.</summary>
public class ModernButton : Button
{
    private ButtonKind _kind;

    public ModernButton()
    {
        FlatStyle = FlatStyle.Flat;
        Cursor = Cursors.Hand;
        Font = Theme.Body(9.5f, FontStyle.Bold);
        Padding = new Padding(8, 0, 8, 0);
        Kind = ButtonKind.Secondary;
    }

    public ButtonKind Kind
    {
        get => _kind;
        set
        {
            _kind = value;
            (BackColor, ForeColor, var border) = value switch
            {
                ButtonKind.Primary => (Theme.Accent, Color.White, Theme.Accent),
                ButtonKind.Danger => (Color.White, Theme.Bad, Theme.Bad),
                _ => (Color.White, Theme.Charcoal, Color.FromArgb(208, 212, 220)),
            };
            FlatAppearance.BorderColor = border;
        }
    }
}

/// <summary>A text box made with its first text.</summary>
public class ModernInput : TextBox
{
    public ModernInput(string text)
    {
        Text = text;
        BorderStyle = BorderStyle.FixedSingle;
        Font = Theme.Body(10.5f);
    }
}
