namespace CctvTracker;

/// <summary>Keeps the sign-in token in %AppData%\CctvTracker, beside queue.json and view.txt.</summary>
public static class TokenStore
{
    private static string TokenFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CctvTracker", "token.txt");

    /// <summary>Null when no token is stored.</summary>
    public static string? Load()
    {
        try { return File.ReadAllText(TokenFile).Trim() is { Length: > 0 } t ? t : null; }
        catch { return null; }
    }

    public static void Save(string token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(TokenFile)!);
        File.WriteAllText(TokenFile, token);
    }

    public static void Clear()
    {
        try { File.Delete(TokenFile); } catch { }
    }
}
