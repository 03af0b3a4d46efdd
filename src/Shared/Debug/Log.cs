using System;

namespace Shared.Debug;

/// <summary>
/// Writes one line per message, with its level, to standard error.
/// </summary>
public static class Log
{
    public static void Debug(string message) => Write("DEBUG", message);
    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message) => Console.Error.WriteLine($"{DateTimeOffset.Now:O} {level} {message}");
}
