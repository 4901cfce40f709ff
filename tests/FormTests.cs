using Microsoft.Win32;
using Xunit;

namespace CctvTracker.Tests;

public class FormTests
{
    [Fact]
    public async Task MainForm_shows_the_services_devices_down_first_in_the_table_and_as_cards()
    {
        var api = new ApiClient(Stand.Url);
        // Site 1 holds the seeded devices, so the table is expected to show exactly three rows.
        var session = await api.Login(Stand.Email, Stand.Password, 1);
        Stand.OnUiThread(() =>
        {
            var form = new MainForm(api, session);
            form.Show();
            var grid = Stand.All<DataGridView>(form).Single();
            // The car park camera never answers; once it is down it heads the table.
            Stand.Pump(() => grid.Rows.Count == 3 && (grid.Rows[0].Tag as Device)?.Status == "down");
            // Once the down camera leads, the other two rows follow in the order listed here.
            Assert.Equal(["Car park camera", "Reception camera", "Recorder web page"], grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["name"].Value));

            // Switching to cards should make all three cards visible and save the chosen view to
            // view.txt.
            Stand.All<Button>(form).Single(b => b.Text == "Card view").PerformClick();
            Assert.Equal(3, Stand.All<DeviceCard>(form).Count(c => c.Visible));
            Assert.Equal("cards", File.ReadAllText(Stand.AppData("view.txt")));

            // Closing the window only hides it to the tray; the tray menu's Exit ends it.
            form.Close();
            // The window must be hidden but still alive, since the tray icon keeps the program
            // running.
            Assert.False(form.IsDisposed || form.Visible);
            Stand.Exit(form);
            Assert.True(form.IsDisposed);
        });
    }

    [Fact]
    public async Task MainForm_says_when_the_list_cannot_be_loaded_or_the_CSV_file_read()
    {
        var session = await new ApiClient(Stand.Url).Login(Stand.Email, Stand.Password, 2);
        var csv = Path.GetTempFileName();
        Stand.OnUiThread(() =>
        {
            // No service answers at this address, so showing the form fails to load the list and
            // raises a message box.
            var form = new MainForm(new ApiClient("http://127.0.0.1:9/"), session);
            Assert.StartsWith("Cannot reach the CCTV Tracker service.", Stand.MessageFrom(form.Show));

            // Another program holds the file open.
            using (new FileStream(csv, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.Contains(csv, Stand.MessageFrom(Stand.All<Button>(form).Single(b => b.Text == "Import CSV").PerformClick, csv));
            // Neither failure may close the main window.
            Assert.False(form.IsDisposed);
            Stand.Exit(form);
        });
    }

    [Fact]
    public void Scan_lists_the_loopback_addresses_that_answer_and_marks_known_ones()
    {
        Stand.OnUiThread(() =>
        {
            using var form = new ScanForm(new ApiClient(Stand.Url), ["127.0.0.2"]);
            var scan = form.Scan("127.0.0.1-3");
            Stand.Pump(() => scan.IsCompleted);
            var found = Stand.All<CheckedListBox>(form).Single().Items.Cast<string>().ToList();
            Assert.Equal(["127.0.0.1", "127.0.0.2", "127.0.0.3"], found.Select(f => f.Split(' ')[0]));
            Assert.Equal([false, true, false], found.Select(f => f.EndsWith("(already monitored)")));
        });
    }

    [Fact]
    public void Scan_range_takes_a_range_of_the_last_part_or_one_address()
    {
        // Surrounding spaces are trimmed, and the last octet range includes both ends, giving 8, 9
        // and 10.
        Assert.Equal(["127.0.0.8", "127.0.0.9", "127.0.0.10"], ScanForm.ParseRange(" 127.0.0.8-10 "));
        Assert.Equal(["127.0.0.1"], ScanForm.ParseRange("127.0.0.1"));
        // Each input is rejected: it is empty, has only three parts, has a reversed range, goes
        // past 255, has an octet of 300, has an open-ended range, or is a host name.
        foreach (var bad in new[] { "", "127.0.0", "127.0.0.9-8", "127.0.0.1-256", "127.0.300.1", "127.0.0.1-", "localhost" })
            Assert.Null(ScanForm.ParseRange(bad));
    }

    [Fact]
    public void Csv_lines_split_on_comma_or_on_a_lone_semicolon_or_tab_and_honour_quotes()
    {
        // With a comma present, the semicolon stays inside a field, and a trailing comma adds an
        // empty field.
        Assert.Equal(["a", "b;c", ""], MainForm.SplitCsv("a,b;c,"));
        Assert.Equal(["a", "b", "c"], MainForm.SplitCsv("a;b;c"));
        Assert.Equal(["a", "b"], MainForm.SplitCsv("a\tb"));
        // A quoted field keeps its comma, and each doubled quote becomes one quote.
        Assert.Equal(["1.2", "Gate, \"north\""], MainForm.SplitCsv("1.2,\"Gate, \"\"north\"\"\""));
    }

    [Fact]
    public void Start_with_Windows_writes_and_deletes_the_Run_value()
    {
        // Setting true writes the quoted executable path under the Run key; setting false removes
        // it, and the getter reads the key back.
        Program.AutoStart = true;
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Equal($"\"{Application.ExecutablePath}\"", run!.GetValue("CctvTracker"));
        Program.AutoStart = false;
        Assert.False(Program.AutoStart);
    }
}
