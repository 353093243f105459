namespace Wispbone;

/// <summary>
/// Writes the mod's log lines and times how long each write takes.
/// </summary>
internal static class ModLog
{
    public static void Info(string message)
    {
        var start = Timings.Start();
        try
        {
            Plugin.Log.LogInfo(message);
        }
        finally
        {
            // In finally so a write that throws is still timed, with the message length recorded
            // as the amount of work.
            Timings.Stop(Timings.LogWrite, start, message.Length);
        }
    }

    public static void Warning(string message)
    {
        var start = Timings.Start();
        try
        {
            Plugin.Log.LogWarning(message);
        }
        finally
        {
            Timings.Stop(Timings.LogWrite, start, message.Length);
        }
    }
}
