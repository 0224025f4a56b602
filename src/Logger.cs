/*
 * Sends plugin messages to one BepInEx log source. Setup or SetupFromInit must run before any
 * logging call, since every method writes straight to that source. Ready reports whether a source
 * has been set. Debug output depends on ConfigMgr.Debug.
 */
using BepInEx.Logging;
using Netstat.Config;

namespace Netstat;

internal static class Logger
{
    private static ManualLogSource _logSource;

    public static bool Ready => _logSource != null;

    public static void Setup()
    {
        _logSource = BepInEx.Logging.Logger.CreateLogSource(Plugin.GUID);
    }

    public static void SetupFromInit(ManualLogSource logSource)
    {
        _logSource = logSource;
    }

    /// <summary>
    /// Calls ToString on the message, so a null message throws.
    /// </summary>
    static string Format(object data) => data.ToString();

    /// <summary>
    /// When ConfigMgr.Debug is off, this overload writes nothing at all, unlike the format overload
    /// below.
    /// </summary>
    public static void Debug(object msg)
    {
        if (ConfigMgr.Debug)
            _logSource.LogInfo($" [DEBUG] {Format(msg)}");
    }

    /// <summary>
    /// string.Format runs first, so a placeholder index with no matching argument throws. With
    /// debug off, the text still goes out, at BepInEx's debug level rather than as info tagged
    /// [DEBUG].
    /// </summary>
    public static void Debug(string fmt, params object[] args)
    {
        if (ConfigMgr.Debug)
            _logSource.LogInfo($"[DEBUG] {Format(string.Format(fmt, args))}");
        else
            _logSource.LogDebug($"{Format(string.Format(fmt, args))}");
    }

    public static void Info(object msg) => _logSource.LogInfo($"{Format(msg)}");
    public static void Info(string fmt, params object[] args) => _logSource.LogInfo($"{Format(string.Format(fmt, args))}");

    public static void Warn(object msg) => _logSource.LogWarning($"{Format(msg)}");
    public static void Warn(string fmt, params object[] args) => _logSource.LogWarning($"{Format(string.Format(fmt, args))}");

    public static void Error(object msg) => _logSource.LogError($"{Format(msg)}");
    public static void Error(string fmt, params object[] args) => _logSource.LogError($"{Format(string.Format(fmt, args))}");

    public static void Fatal(object msg) => _logSource.LogFatal($"{Format(msg)}");
    public static void Fatal(string fmt, params object[] args) => _logSource.LogFatal($"{Format(string.Format(fmt, args))}");
}
