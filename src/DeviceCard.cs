namespace CctvTracker;

/// <summary>One device in MainForm's card view: status pill, response time, name, IP and location.</summary>
public class DeviceCard : Control
{
    private Device _d;
    private bool _selected;

    public DeviceCard(Device d, Action<DeviceCard, Keys> click, Action<DeviceCard> doubleClick)
    {
        _d = d;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
        Size = new Size(248, 124);
        Margin = new Padding(0, 0, 14, 14);
        Cursor = Cursors.Hand;
        MouseClick += (_, _) => click(this, ModifierKeys);
        MouseDoubleClick += (_, _) => doubleClick(this);
    }

    public int DeviceId => _d.Id;

    /// <summary>Repaints with the device's new state.</summary>
    public void Apply(Device d) { _d = d; Invalidate(); }

    public void SetSelected(bool selected)
    {
        if (selected == _selected) return;
        _selected = selected;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Page);
        Theme.Smooth(g);
        using (var path = Theme.Rounded(new Rectangle(1, 1, Width - 3, Height - 3), 10))
        using (var border = new Pen(_selected ? Theme.Accent : Color.FromArgb(222, 225, 232), _selected ? 2.5f : 1f))
        {
            g.FillPath(Brushes.White, path);
            g.DrawPath(border, path);
        }
        var f = Theme.Body(8.25f, FontStyle.Bold);
        var status = Theme.StatusText(_d.Status);
        Theme.Pill(g, new Rectangle(14, 14, TextRenderer.MeasureText(status, f).Width + 20, 22), Theme.StatusColor(_d.Status), status, Color.White, f);
        var latency = _d.Status is "down" or "unknown" or "paused" ? "-" : _d.LatencyMs + " ms";
        TextRenderer.DrawText(g, latency, f, new Rectangle(Width - 104, 14, 90, 22), Theme.Muted, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        var line = TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
        TextRenderer.DrawText(g, _d.Name, Theme.Body(11f, FontStyle.Bold), new Rectangle(14, 44, Width - 28, 24), Theme.Charcoal, line);
        TextRenderer.DrawText(g, _d.Ip, Theme.Body(9.5f), new Rectangle(14, 70, Width - 28, 20), Theme.Charcoal, line);
        TextRenderer.DrawText(g, _d.Site ?? "", Theme.Body(9f), new Rectangle(14, 92, Width - 28, 20), Theme.Muted, line);
    }
}
