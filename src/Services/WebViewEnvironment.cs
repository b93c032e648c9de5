/*
 * Creates one WebView2 environment on first use and hands the same instance to every later caller
 * of GetAsync, keeping its profile under the local application-data folder. A failed creation
 * stores its message in LastError and rethrows.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace EzanVakti.Services;

/// <summary>
/// Singleton for the WebView2 environment so every WebView2 control in the
/// app shares one user-data folder.
/// </summary>
public static class WebViewEnvironment
{
    private static CoreWebView2Environment? _env;
    /// <summary>
    /// Admits one creator at a time, so concurrent first calls cannot build two environments.
    /// </summary>
    private static readonly SemaphoreSlim _gate = new(1, 1);

    public const string RuntimeDownloadUrl =
        "https://developer.microsoft.com/microsoft-edge/webview2/";

    /// <summary>
    /// Last environment-init error.
    /// </summary>
    public static string? LastError { get; private set; }

    public static string UserDataFolder =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EzanVakti", "WebView2");

    /// <summary>True if any evergreen WebView2 runtime is installed.</summary>
    public static bool IsRuntimeAvailable()
    {
        try
        {
            return !string.IsNullOrEmpty(
                CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        catch
        {
            // Any exception while querying the version counts as no runtime.
            return false;
        }
    }

    public static async Task<CoreWebView2Environment> GetAsync()
    {
        if (_env != null) return _env;
        await _gate.WaitAsync();
        try
        {
            // This second check catches a caller that finished creating while this one waited.
            if (_env != null) return _env;
            Directory.CreateDirectory(UserDataFolder);
            _env = await CoreWebView2Environment.CreateAsync(
                userDataFolder: UserDataFolder);
            LastError = null;
            return _env;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            throw;
        }
        finally
        {
            // Released on failure too, and _env stays null then, so the next caller retries
            // creation.
            _gate.Release();
        }
    }
}
