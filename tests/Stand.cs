using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using Xunit;

// The tests share the stand-in's data and the files under %AppData%\CctvTracker.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CctvTracker.Tests;

/// <summary>The server stand-in that the test command starts, and its seeded account.</summary>
internal static class Stand
{
    public static readonly string Url = Environment.GetEnvironmentVariable("CCTV_API_URL") ?? "http://127.0.0.1:5080/";
    public const string Email = "demo@cctv.test", Password = "demo1234";
    private static readonly Random Rng = new();

    /// <summary>Site 1 holds the seeded devices; site 2 is the one the tests change.</summary>
    public static async Task<ApiClient> SignIn(int siteId = 2)
    {
        var api = new ApiClient(Url);
        await api.Login(Email, Password, siteId);
        return api;
    }

    /// <summary>A loopback address that no other test uses.</summary>
    public static string NewIp()
    {
        lock (Rng) return $"127.{Rng.Next(1, 255)}.{Rng.Next(1, 255)}.{Rng.Next(1, 255)}";
    }

    public static async Task<Device> Added(ApiClient api)
    {
        var ip = NewIp();
        await api.AddBulk([new { ip, name = "", site = "", notes = "" }]);
        return (await api.GetDevices()).Devices.Single(d => d.Ip == ip);
    }

    public static string AppData(string file) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CctvTracker", file);

    // Mono's WinForms posts awaits' continuations to the thread that first made a control, so every
    // UI test runs on this one thread, as the program's UI runs on one.
    private static readonly BlockingCollection<Action> UiWork = StartUiThread();

    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var t = new Thread(() => { foreach (var a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return work;
    }

    /// <summary>Runs UI code on the UI thread and rethrows its failure.</summary>
    public static void OnUiThread(Action body)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() => { try { body(); } catch (Exception e) { failure = e; } done.Set(); });
        done.Wait();
        if (failure != null) throw new Exception("UI thread failed", failure);
    }

    /// <summary>Pumps the message loop until the condition holds.</summary>
    public static void Pump(Func<bool> done)
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(sw.Elapsed < TimeSpan.FromSeconds(20), "timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static async Task Until(Func<bool> done)
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(sw.Elapsed < TimeSpan.FromSeconds(20), "timed out");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Runs the action while answering the dialogs it opens: an Open dialog gets the file, and a
    /// message box is closed. Returns the message box's text.
    /// </summary>
    public static string MessageFrom(Action open, string? file = null)
    {
        string? text = null;
        using var answer = new System.Windows.Forms.Timer { Interval = 100 };
        answer.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().ToList())
                if (f.GetType().Name == "MessageBoxForm")
                {
                    text = (string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(f);
                    f.Close();
                }
                else if (f.GetType().Name == "DialogForm" && file != null)
                {
                    All<ComboBox>(f).Single(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                    All<Button>(f).Single(b => b.Text == "Open").PerformClick();
                }
        };
        answer.Start();
        open();
        Pump(() => text != null);
        return text!;
    }

    /// <summary>Ends the program as the tray menu's Exit does.</summary>
    public static void Exit(MainForm form)
    {
        var tray = (NotifyIcon)typeof(MainForm).GetField("_tray", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);
        tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Exit").PerformClick();
    }

    public static IEnumerable<T> All<T>(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t ? [t] : Array.Empty<T>()).Concat(All<T>(c)));
}
