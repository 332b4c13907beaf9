using System;
using Configuration;

/// <summary>
/// The download throttle that every download shares.
/// </summary>
class DownloadThrottle
{
    private static readonly object syncRoot = new object();

    private static long second;

    private static long bytesThisSecond;

    /// <summary>
    /// Counts bytes read.
    /// </summary>
    internal static void CountBytesRead(long bytes)
    {
        lock (syncRoot)
        {
            Roll();
            bytesThisSecond += bytes;
        }
    }

    /// <summary>
    /// True while the bytes of the current second pass the speed limit (none when it is 0).
    /// </summary>
    internal static bool IsSpeedLimitReached()
    {
        long limit = ConfigurationManager.Instance.SpeedLimit * 1024;
        lock (syncRoot)
        {
            Roll();
            return limit > 0 && bytesThisSecond >= limit;
        }
    }

    private static void Roll()
    {
        long now = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;
        if (now != second)
        {
            second = now;
            bytesThisSecond = 0;
        }
    }
}
