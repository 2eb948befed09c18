using UnityEngine;

/// <summary>
/// The project's log: a message with arguments is formatted (string.Format) before it goes to
/// the Unity log; one without arguments is written as it is, braces and all.
/// </summary>
public static class DebugConsole
{
    public static void Log(string message, params object[] args)
    {
        Debug.Log(Format(message, args));
    }

    public static void LogWarning(string message, params object[] args)
    {
        Debug.LogWarning(Format(message, args));
    }

    public static void LogError(string message, params object[] args)
    {
        Debug.LogError(Format(message, args));
    }

    static string Format(string message, object[] args)
    {
        return args == null || args.Length == 0 ? message : string.Format(message, args);
    }
}
