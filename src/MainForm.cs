/*
 * Runs the main window of a device monitor: it shows the devices held by MonitorEngine as a
 * sortable table or as cards, edits them through ApiClient, and keeps running in the tray.
 * LoadDevices fetches the list and hands it to the engine. Engine updates only set the _dirty
 * flag, and a 1.5 s UI timer redraws when that flag is set. Redraw rebuilds the grid and, in card
 * view, the cards. HeartbeatService reports up and down counts taken from the engine. A service
 * refusal from either the engine or the heartbeat is queued onto the UI thread and forces a
 * sign-out. The device list is loaded on Shown, before the engine and the heartbeat start.
 */
using System.Linq;

namespace CctvTracker;

public class MainForm : Form
{
    readonly ApiClient _api;
    readonly LoginResponse _session;
    readonly MonitorEngine _engine;
    readonly DataGridView _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White };
    readonly StatChips _summary = new StatChips { Dock = DockStyle.Fill };
    readonly Label _planLbl = new Label { Dock = DockStyle.Bottom, Height = 32, Padding = new Padding(20, 8, 0, 0), BackColor = Color.White, ForeColor = Theme.Muted, Font = Theme.Body(9f) };
    readonly HeartbeatService _hb;
    readonly NotifyIcon _tray = new NotifyIcon { Text = "CCTV Tracker", Visible = true, Icon = Theme.AppIcon };
    /// <summary>
    /// Coalesces any number of engine updates into at most one redraw every 1500 ms.
    /// </summary>
    readonly System.Windows.Forms.Timer _ui = new System.Windows.Forms.Timer { Interval = 1500 };
    /// <summary>
    /// _dirty starts true so the first tick draws. _exiting separates a real exit from closing to
    /// the tray. _signedOut blocks the exit heartbeat and a second forced sign-out.
    /// </summary>
    bool _exiting, _signedOut, _dirty = true;

    public MainForm(ApiClient api, LoginResponse session)
    {
        _api = api; _session = session;
        Text = $"CCTV Tracker - {session.Customer?.Company}" + (session.Site != null ? $" - {session.Site.Name}" : "");
        Size = new Size(1180, 680);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Theme.AppIcon;
        BackColor = Theme.Page;
        Font = Theme.Body(9.5f);
        MinimumSize = new Size(820, 480);

        _engine = new MonitorEngine(api, session.Settings);
        // The handler only sets a flag, so it touches no controls; drawing waits for the UI timer.
        _engine.Updated += () => _dirty = true;
        // BeginInvoke queues ForceSignOut onto the form's UI thread, which the message box and
        // Close need.
        _engine.ServerError += msg => BeginInvoke(new Action(() => ForceSignOut(msg)));

        // Slow devices count as up; paused and unknown devices count as neither up nor down.
        _hb = new HeartbeatService(api, session.Settings, () =>
            (_engine.Devices.Count(d => d.Status is "up" or "slow"), _engine.Devices.Count(d => d.Status == "down")));
        _hb.ServerError += msg => BeginInvoke(new Action(() => ForceSignOut(msg)));

        // ---- actions ----
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, MinimumSize = new Size(0, 52), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(16, 12, 0, 8), BackColor = Color.White, WrapContents = true };
        bar.Controls.Add(Btn("Scan network", async () => await OpenScan(), ButtonKind.Primary));
        bar.Controls.Add(Btn("Add IP", async () => await AddOne()));
        bar.Controls.Add(Btn("Import CSV", async () => await ImportCsv()));
        bar.Controls.Add(Btn("Rename / edit", async () => await EditSelected()));
        bar.Controls.Add(Btn("Enable / disable", async () => await ToggleSelected()));
        bar.Controls.Add(Btn("Delete", async () => await DeleteSelected(), ButtonKind.Danger));
        bar.Controls.Add(Btn("Refresh list", async () => await LoadDevices()));
        // The view switch is synchronous, so it hands back an already completed task to fit Btn.
        _viewBtn = Btn("Card view", () => { SetView(!_cardView); return Task.CompletedTask; });
        bar.Controls.Add(_viewBtn);
        var auto = new CheckBox { Text = "Start with Windows", AutoSize = true, Checked = Program.AutoStart, Padding = new Padding(8, 8, 8, 0), ForeColor = Theme.Charcoal, Margin = new Padding(4, 0, 8, 0) };
        auto.CheckedChanged += (_, _) => Program.AutoStart = auto.Checked;
        bar.Controls.Add(auto);
        bar.Controls.Add(Btn("Sign out", async () => await SignOut()));

        // ---- grid ----
        _grid.Columns.Add("st", "STATUS"); _grid.Columns["st"].FillWeight = 13;
        // With Fill sizing, each column gets its share of the weights, which total 129; NAME gets
        // 28/129, about 22% of the width.
        foreach (var (name, hdr, w) in new[] { ("name", "NAME", 28f), ("ip", "IP ADDRESS", 18f), ("site", "LOCATION / FLOOR", 18f), ("lat", "RESPONSE", 10f), ("since", "SINCE", 18f), ("notes", "NOTES", 24f) })
        { var col = _grid.Columns[_grid.Columns.Add(name, hdr)]; col.FillWeight = w; }
        Theme.Style(_grid);
        _grid.CellFormatting += OnFormat;
        _grid.CellPainting += OnCellPaint;
        // Both fill-docked views are added before the edge-docked controls, so the header, bar,
        // summary and plan label claim their strips first and the views take what is left; the
        // header is added last and sits topmost.
        Controls.Add(_cards);
        Controls.Add(_grid);
        Controls.Add(_planLbl);

        // The saved preference is read here but applied at SetView below, after the view button
        // exists.
        _cardView = LoadViewPref();

        // ---- summary strip ----
        var summary = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Theme.Page, Padding = new Padding(20, 8, 20, 4) };
        summary.Controls.Add(_summary);
        var header = Theme.Header("CCTV TRACKER", (session.Customer?.Company ?? "Live monitoring") + (session.Site != null ? $" - {session.Site.Name}" : ""), out _);
        Controls.Add(summary);
        Controls.Add(bar);
        Controls.Add(header);

        // Blank when the session carries no plan.
        _planLbl.Text = _session.Plan == null ? "" : $"Plan: {_session.Plan.Name}  |  up to {_session.Plan.MaxIps} IPs  |  valid till {_session.Plan.ExpiresAt}";

        SetView(_cardView);

        _ui.Tick += (_, _) => { if (_dirty) { _dirty = false; Redraw(); } };
        _ui.Start();

        // ---- tray ----
        _tray.DoubleClick += (_, _) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => { Show(); WindowState = FormWindowState.Normal; });
        // Setting _exiting first lets FormClosing go through instead of hiding to the tray.
        menu.Items.Add("Exit", null, (_, _) => { _exiting = true; Close(); });
        _tray.ContextMenuStrip = menu;
        Resize += (_, _) => { if (WindowState == FormWindowState.Minimized) Hide(); };
        FormClosing += (s, e) =>
        {
            if (!_exiting && e.CloseReason == CloseReason.UserClosing)
            {
                // Only a user close without _exiting is cancelled; Windows shutdown and the exit
                // paths that set _exiting fall through to cleanup.
                e.Cancel = true;  // keep monitoring in the tray
                Hide();
                _tray.ShowBalloonTip(2000, "CCTV Tracker", "Still monitoring in the background. Right-click the tray icon to exit.", ToolTipIcon.Info);
                return;
            }
            // After a sign-out the exit heartbeat is skipped.
            if (!_signedOut) _hb.SendExitBlocking("user_exit");
            _hb.Dispose(); _engine.Dispose();
            _tray.Visible = false;
        };

        Shown += async (_, _) =>
        {
            // A list the service cannot give now is reported; monitoring still starts, and Refresh
            // list loads it later.
            try { await LoadDevices(); } catch (ApiException ex) { MessageBox.Show(ex.Message, "CCTV Tracker"); }
            _engine.Start();
            _hb.Start();
        };
    }

    /// <summary>
    /// Only ApiException and IOException become message boxes; other exceptions are not caught
    /// here.
    /// </summary>
    static ModernButton Btn(string text, Func<Task> click, ButtonKind kind = ButtonKind.Secondary)
    {
        var b = new ModernButton { Text = text, Kind = kind, AutoSize = true, Height = 36, Margin = new Padding(0, 0, 8, 4) };
        // A service refusal or a file that cannot be read is turned into a message box.
        b.Click += async (_, _) => { try { await click(); } catch (Exception ex) when (ex is ApiException or IOException) { MessageBox.Show(ex.Message, "CCTV Tracker"); } };
        return b;
    }

    /// <summary>
    /// Replaces the engine's whole device list and marks the view for redraw; ApiException reaches
    /// the caller.
    /// </summary>
    async Task LoadDevices()
    {
        var resp = await _api.GetDevices();
        _engine.SetDevices(resp.Devices);
        _dirty = true;
    }

    void OnFormat(object? s, DataGridViewCellFormattingEventArgs e)
    {
        if (e.RowIndex < 0 || _grid.Columns[e.ColumnIndex].Name != "st") return;
        // Clears the text so the default painter draws nothing under the pill.
        e.Value = "";  // painted by the pill below
    }

    void OnCellPaint(object? s, DataGridViewCellPaintingEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0 || _grid.Columns[e.ColumnIndex].Name != "st") return;
        if (_grid.Rows[e.RowIndex].Tag is not Device d || e.Graphics == null) return;
        e.PaintBackground(e.ClipBounds, e.State.HasFlag(DataGridViewElementStates.Selected));
        Theme.Smooth(e.Graphics);
        var f = Theme.Body(8.25f, FontStyle.Bold);
        var text = Theme.StatusText(d.Status);
        // Pill width is the text width plus 20, capped at the cell width less 12; e.g. 50 px of
        // text in a 100 px cell gives min(88, 70) = 70.
        var w = Math.Min(e.CellBounds.Width - 12, TextRenderer.MeasureText(text, f).Width + 20);
        // Pill height is 22, centred vertically, with a floor of 40 px width; a 30 px high cell
        // places it 4 px down.
        var r = new Rectangle(e.CellBounds.X + 8, e.CellBounds.Y + (e.CellBounds.Height - 22) / 2, Math.Max(40, w), 22);
        Theme.Pill(e.Graphics, r, Theme.StatusColor(d.Status), text, Color.White, f);
        // Stops the grid from painting this cell again over the pill.
        e.Handled = true;
    }

    void Redraw()
    {
        // Keep the same rows selected and the same scroll position across refreshes -
        // otherwise the table jumps to the top and un-checks everything every few seconds.
        int Rank(string s) => s == "down" ? 0 : s == "slow" ? 1 : s == "paused" ? 3 : 2;
        var devs = _engine.Devices.OrderBy(d => Rank(d.Status)).ThenBy(d => d.Name).ToList();

        // Selection is saved by device Id because the rows and their tags are rebuilt below.
        var selectedIds = _grid.SelectedRows.Cast<DataGridViewRow>()
            .Select(r => (r.Tag as Device)?.Id).ToHashSet();
        var firstRow = _grid.FirstDisplayedScrollingRowIndex;

        _grid.Rows.Clear();
        foreach (var d in devs)
        {
            var i = _grid.Rows.Add("",  // painted by the pill
                d.Name, d.Ip,
                d.Site,
                (d.Status is "down" or "unknown" or "paused") ? "-" : d.LatencyMs + " ms",
                d.StatusSince.ToString("dd MMM HH:mm:ss"),
                d.Notes);
            _grid.Rows[i].Tag = d;
            _grid.Rows[i].Selected = selectedIds.Contains(d.Id);
        }
        // The saved scroll row is reused only if it still exists after the list shrank.
        if (firstRow >= 0 && firstRow < _grid.RowCount) _grid.FirstDisplayedScrollingRowIndex = firstRow;

        int up = devs.Count(d => d.Status is "up" or "slow"), down = devs.Count(d => d.Status == "down"), paused = devs.Count(d => d.Status == "paused");
        _summary.SetCounts(devs.Count, up, down, paused);
        // Cards are refreshed only while visible; SetView redraws when switching to them.
        if (_cardView) RedrawCards(devs);
        _tray.Text = down > 0 ? $"CCTV Tracker: {down} offline" : "CCTV Tracker: all online";
    }

    IEnumerable<Device> Selected()
    {
        // Table mode reads row tags. Card mode matches saved Ids against the engine's current
        // devices, so removed devices drop out.
        if (!_cardView) return _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag).OfType<Device>().ToList();
        return _engine.Devices.Where(d => _sel.Contains(d.Id)).ToList();
    }

    // ---------- card view ----------
    readonly FlowLayoutPanel _cards = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Visible = false, BackColor = Theme.Page, Padding = new Padding(20, 18, 6, 6) };
    /// <summary>
    /// One card per device Id, reused across redraws rather than rebuilt.
    /// </summary>
    readonly Dictionary<int, DeviceCard> _cardMap = new();
    readonly HashSet<int> _sel = new();
    Button _viewBtn;
    bool _cardView;

    static string ViewFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CctvTracker", "view.txt");
    /// <summary>
    /// Any read failure, including a missing file, means table view.
    /// </summary>
    static bool LoadViewPref() { try { return File.ReadAllText(ViewFile).Trim() == "cards"; } catch { return false; } }

    void SetView(bool cards)
    {
        _cardView = cards;
        _cards.Visible = cards; _grid.Visible = !cards;
        _viewBtn.Text = cards ? "Table view" : "Card view";
        // A preference that cannot be saved is ignored.
        try { Directory.CreateDirectory(Path.GetDirectoryName(ViewFile)!); File.WriteAllText(ViewFile, cards ? "cards" : "table"); } catch { }
        _dirty = true;
        Redraw();
    }

    /// <summary>
    /// Removes cards whose device is gone, updates or creates the rest, and reorders children to
    /// match the sorted list; suspending layout batches the moves.
    /// </summary>
    void RedrawCards(List<Device> devs)
    {
        _cards.SuspendLayout();
        var ids = devs.Select(d => d.Id).ToHashSet();
        foreach (var gone in _cardMap.Keys.Where(k => !ids.Contains(k)).ToList())
        {
            _cards.Controls.Remove(_cardMap[gone]); _cardMap[gone].Dispose(); _cardMap.Remove(gone); _sel.Remove(gone);
        }
        int idx = 0;
        foreach (var d in devs)
        {
            if (!_cardMap.TryGetValue(d.Id, out var c))
            {
                c = new DeviceCard(d, OnCardClick, OnCardDouble);
                _cardMap[d.Id] = c;
                _cards.Controls.Add(c);
            }
            else c.Apply(d);
            c.SetSelected(_sel.Contains(d.Id));
            // Moves a card only when its position differs.
            if (_cards.Controls.GetChildIndex(c) != idx) _cards.Controls.SetChildIndex(c, idx);
            idx++;
        }
        _cards.ResumeLayout();
    }

    void OnCardClick(DeviceCard c, Keys mods)
    {
        // Ctrl-click toggles one card; HashSet.Add returns false when the Id is already there,
        // which then removes it.
        if ((mods & Keys.Control) == Keys.Control)
        {
            if (!_sel.Add(c.DeviceId)) _sel.Remove(c.DeviceId);
        }
        else { _sel.Clear(); _sel.Add(c.DeviceId); }
        foreach (var card in _cardMap.Values) card.SetSelected(_sel.Contains(card.DeviceId));
    }

    /// <summary>
    /// Exceptions are caught here because nothing awaits this handler.
    /// </summary>
    async void OnCardDouble(DeviceCard c)
    {
        // Double-click selects just that card so EditSelected picks it.
        _sel.Clear(); _sel.Add(c.DeviceId);
        try { await EditSelected(); }
        catch (ApiException ex) { MessageBox.Show(ex.Message, "CCTV Tracker"); }
    }

    async Task ToggleSelected()
    {
        var sel = Selected().ToList();
        if (sel.Count == 0) { MessageBox.Show("Select one or more IPs first.", "Enable / disable"); return; }
        // Any enabled device in the selection means all are disabled; only an all-disabled
        // selection is enabled. Three selected with one enabled disables all three.
        var disable = sel.Any(d => d.Enabled);
        if (disable && MessageBox.Show($"Disable monitoring for {sel.Count} IP(s)?\n\nThey will not be checked and no alerts will be sent. They still count towards your plan's IP limit. Use this button again to enable them.",
                "Disable monitoring", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Devices are updated one request at a time, then the list is reloaded from the service.
        foreach (var d in sel) { d.MonitorEnabled = disable ? 0 : 1; await _api.UpdateDevice(d); }
        await LoadDevices();
    }

    async Task OpenScan()
    {
        // Known IPs are handed to the scan form; the list is reloaded only on OK.
        using var dlg = new ScanForm(_api, _engine.Devices.Select(d => d.Ip).ToHashSet());
        if (dlg.ShowDialog(this) == DialogResult.OK) await LoadDevices();
    }

    async Task AddOne()
    {
        var f = Prompt.Ask("Add IP", ("IP address or hostname", ""), ("Name", ""), ("Location / floor (optional)", ""), ("Notes (optional)", ""));
        if (f == null) return;
        // A single row goes through the bulk endpoint; when none is added, its first error is
        // shown.
        var r = await _api.AddBulk(new object[] { new { ip = f[0].Trim(), name = f[1].Trim(), site = f[2].Trim(), notes = f[3].Trim() } });
        if (r.Added == 0) MessageBox.Show(r.Errors.FirstOrDefault()?.Message ?? "Could not add.", "Add IP");
        await LoadDevices();
    }

    async Task EditSelected()
    {
        var d = Selected().FirstOrDefault();
        if (d == null) { MessageBox.Show("Select a row first.", "Edit"); return; }
        var f = Prompt.Ask("Edit " + d.Ip, ("Name", d.Name), ("Location / floor", d.Site ?? ""), ("Notes", d.Notes ?? ""));
        // A blank name cancels the edit.
        if (f == null || f[0].Trim() == "") return;
        // The fields are changed on the device object itself before it is sent.
        d.Name = f[0].Trim(); d.Site = f[1].Trim(); d.Notes = f[2].Trim();
        await _api.UpdateDevice(d);
        await LoadDevices();
    }

    async Task DeleteSelected()
    {
        var sel = Selected().ToList();
        if (sel.Count == 0) return;
        if (MessageBox.Show($"Remove {sel.Count} IP(s) from monitoring?", "Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        foreach (var d in sel) await _api.DeleteDevice(d.Id);
        await LoadDevices();
    }

    async Task ImportCsv()
    {
        using var dlg = new OpenFileDialog { Filter = "CSV files (*.csv)|*.csv|Text files (*.txt)|*.txt", Title = "Columns: IP, Name, Location/floor, Notes" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var rows = new List<object>();
        foreach (var line in File.ReadAllLines(dlg.FileName, System.Text.Encoding.UTF8))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var p = SplitCsv(line);
            if (p.Count == 0) continue;
            var first = p[0].Trim();
            // Skips a first cell of exactly "ip" or starting with "ip ", such as "IP address".
            if (first.Equals("ip", StringComparison.OrdinalIgnoreCase) || first.StartsWith("ip ", StringComparison.OrdinalIgnoreCase)) continue;  // header row
            // Missing trailing columns become empty strings.
            string Pick(int i) => i < p.Count ? p[i].Trim() : "";
            rows.Add(new { ip = Pick(0), name = Pick(1), site = Pick(2), notes = Pick(3) });
        }
        if (rows.Count == 0) { MessageBox.Show("No rows found in that file.", "Import"); return; }
        var r = await _api.AddBulk(rows);
        // Errors include rows that already existed, so the skipped count is subtracted; 5 errors
        // with 3 skipped reports 2 rejected.
        var msg = $"{r.Added} added, {r.Skipped} already existed, {r.Errors.Count(e => e.Message != null) - r.Skipped} rejected.";
        // At most 10 non-duplicate problems are listed.
        var problems = r.Errors.Where(e => !e.Message.StartsWith("Already")).Take(10).ToList();
        if (problems.Count > 0) msg += "\n\nProblems:\n" + string.Join("\n", problems.Select(e => $"Row {e.Line}: {e.Message}"));
        MessageBox.Show(msg, "Import finished");
        await LoadDevices();
    }

    /// <summary>
    /// Splits one line into fields. The separator is chosen per line: semicolon when the line has
    /// ';' and no ',', tab when it has a tab and no ',', otherwise comma.
    /// </summary>
    internal static List<string> SplitCsv(string line)
    {
        var outp = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool quoted = false;
        var sep = line.Contains(';') && !line.Contains(',') ? ';' : (line.Contains('\t') && !line.Contains(',') ? '\t' : ',');
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (quoted)
            {
                // Inside quotes a doubled quote yields one quote and separators are kept; "x""y"
                // gives x"y and "b,c" stays one field.
                if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                else if (ch == '"') quoted = false;
                else cur.Append(ch);
            }
            else if (ch == '"') quoted = true;
            else if (ch == sep) { outp.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(ch);
        }
        // The last field is always added, so "a," gives "a" and "" and an empty line gives one
        // empty field.
        outp.Add(cur.ToString());
        return outp;
    }

    async Task SignOut()
    {
        if (MessageBox.Show("Sign out and stop monitoring on this computer?", "Sign out", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        // A failed logout is ignored; the stored token is still cleared.
        try { await _api.Logout(); } catch (ApiException) { }
        TokenStore.Clear();
        // _signedOut skips the exit heartbeat in FormClosing.
        _signedOut = true; _exiting = true; Close();
    }

    void ForceSignOut(string msg)
    {
        // The engine and the heartbeat may both report the refusal; only the first one signs out.
        if (_signedOut) return;
        _signedOut = true;
        // Monitoring and heartbeat stop before the message box, so no more requests go out while
        // it is open.
        _engine.Stop();
        _hb.Dispose();
        TokenStore.Clear();
        MessageBox.Show(msg + "\n\nThe app will close. Start it again to sign in.", "CCTV Tracker");
        _exiting = true; Close();
    }
}
