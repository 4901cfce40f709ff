namespace CctvTracker;

/// <summary>Summary pills: total / online / offline / disabled.</summary>
public class StatChips : Control
{
    private int _total, _up, _down, _paused;

    public StatChips()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }

    public void SetCounts(int total, int up, int down, int paused)
    {
        // Skipping identical counts avoids a repaint on every monitor update when nothing changed.
        if (total == _total && up == _up && down == _down && paused == _paused) return;
        _total = total; _up = up; _down = down; _paused = paused;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Clearing to the parent colour keeps the corners outside each rounded pill matching the
        // page.
        g.Clear(Parent?.BackColor ?? Theme.Page);
        Theme.Smooth(g);
        var f = Theme.Body(9.5f, FontStyle.Bold);

        var x = 0;
        // Lays pills left to right; each is its text width plus 28 pixels of padding, followed by
        // an 8 pixel gap.
        void item(string text, Color back, Color fore)
        {
            var w = TextRenderer.MeasureText(text, f).Width + 28;
            var r = new Rectangle(x, 4, w, 28);
            Theme.Pill(g, r, back, text, fore, f);
            x += w + 8;
        }
        item($"{_total} IPs", Color.White, Theme.Charcoal);
        item($"{_up} online", Color.FromArgb(222, 244, 233), Color.FromArgb(18, 120, 72));
        // With any device offline the pill turns solid red with white text; at zero it stays pale.
        item($"{_down} offline", _down > 0 ? Theme.Bad : Color.FromArgb(250, 232, 234), _down > 0 ? Color.White : Theme.Bad);
        // The disabled pill only appears when at least one device is disabled.
        if (_paused > 0) item($"{_paused} disabled", Color.FromArgb(236, 232, 237), Theme.Muted);
    }
}
