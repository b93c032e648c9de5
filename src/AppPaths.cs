/*
 * Resolves the app's per-user data folders under the user's Library/Application Support directory
 * and creates each folder when its property is read.
 */
using System;
using System.IO;

namespace EzanVakti;

public static class AppPaths
{
    // ~/Library/Application Support/EzanVakti (kalıcı; .app ayrı)
    public static string Data { get; } = Ensure(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Library", "Application Support", "EzanVakti"));

    /// <summary>
    /// Each read re-runs Ensure, so a deleted folder is recreated. Config is only combined and
    /// never created.
    /// </summary>
    public static string Adhans => Ensure(Path.Combine(Data, "Ezanlar"));
    public static string Slides => Ensure(Path.Combine(Data, "Screensaver"));
    public static string Media => Ensure(Path.Combine(Data, "Medya"));
    public static string Config => Path.Combine(Data, "config.json");

    private static string Ensure(string path)
    {
        // Failures are ignored, and the path is returned either way.
        try { Directory.CreateDirectory(path); } catch { }
        return path;
    }
}
