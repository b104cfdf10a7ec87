using System;
using System.Diagnostics;

namespace Rendazo.Utils.Classes
{
public enum RendazoLogLevel
{
    NONE,
    ERROR
}

/// <summary>
/// Logging of the library: writes through System.Diagnostics.Trace, nothing at LogLevel NONE.
/// </summary>
public static class DefaultLogging
{
    public static RendazoLogLevel LogLevel { get; set; } = RendazoLogLevel.ERROR;

    public static void Log(Exception ex)
    {
        LogExceptionMessage(ex.ToString());
    }

    public static void LogExceptionMessage(string message)
    {
        if (LogLevel != RendazoLogLevel.NONE) {
            Trace.WriteLine(message, "Rendazo");
        }
    }
}
}
