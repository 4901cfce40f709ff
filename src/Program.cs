using System.Configuration;
using Microsoft.Win32;

namespace CctvTracker;

internal static class Program
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "CctvTracker";

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var api = new ApiClient(ConfigurationManager.AppSettings["ApiUrl"]);
        var session = SignIn(api);
        // Cancel at a sign-in prompt ends the program.
        if (session == null) return;
        Application.Run(new MainForm(api, session));
    }

    /// <summary>The stored token when the service still takes it, else the sign-in prompts.</summary>
    private static LoginResponse? SignIn(ApiClient api)
    {
        if (TokenStore.Load() is { } stored)
        {
            api.Token = stored;
            try { return Keep(api.Session().GetAwaiter().GetResult()); }
            catch (ApiException) { api.Token = null; }
        }
        var email = "";
        while (Prompt.Ask("Sign in", ("Email", email), ("Password", "")) is { } f)
        {
            email = f[0].Trim();
            try
            {
                try { return Keep(api.Login(email, f[1]).GetAwaiter().GetResult()); }
                catch (SiteRequiredException ex)
                {
                    var label = "Site (" + string.Join(", ", ex.Sites.Select(s => s.Name)) + ")";
                    SiteInfo? site = null;
                    // An empty or unknown name asks again.
                    while (site == null)
                    {
                        if (Prompt.Ask("Choose site", (label, "")) is not { } name) return null;
                        site = ex.Sites.FirstOrDefault(s => s.Name.Equals(name[0].Trim(), StringComparison.OrdinalIgnoreCase));
                    }
                    return Keep(api.Login(email, f[1], site.Id).GetAwaiter().GetResult());
                }
            }
            catch (ApiException ex) { MessageBox.Show(ex.Message, "Sign in"); }
        }
        return null;
    }

    private static LoginResponse Keep(LoginResponse session)
    {
        TokenStore.Save(session.Token);
        return session;
    }

    /// <summary>The program's value under HKCU\...\Run. Mono keeps a registry of its own.</summary>
    public static bool AutoStart
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(RunValue) != null;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (value) key.SetValue(RunValue, $"\"{Application.ExecutablePath}\"");
            else key.DeleteValue(RunValue, false);
        }
    }
}
