using System.Text;

namespace AprsControl.Core.Aprs;

/// <summary>
/// Issues short message ids for outgoing APRS messages.
/// </summary>
public static class MsgIdFactory
{
    private static readonly object Lock = new();
    private static int _seq;

    public static string Next()
    {
        lock (Lock)
        {
            // 46656 is 36³, so ids are one to three base-36 characters. The sequence runs 1..46655
            // and then wraps to 1.
            _seq = _seq % 46655 + 1;
            return ToBase36(_seq);
        }
    }

    private static string ToBase36(int value)
    {
        // A value of 0 renders as "1".
        if (value == 0) return "1";
        var s = new StringBuilder();
        for (var v = value; v > 0; v /= 36)
            s.Insert(0, "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[v % 36]);
        return s.ToString();
    }

    /// <summary>
    /// Lets callers set the next starting point. The next call to Next returns value + 1.
    /// </summary>
    internal static void ResetSequence(int value = 0)
    {
        lock (Lock) _seq = value;
    }
}
