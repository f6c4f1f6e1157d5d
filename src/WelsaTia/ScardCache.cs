// The in-memory cache of PC/SC reader names that MiteTia_Mifare.Allreaders() (both copies) keeps,
// because listing the readers takes time. A list older than MaxAge (10 seconds) reads as null, so the
// caller lists the readers again. Setting null empties it.
using System;
using System.Collections.Generic;

public static class ScardCache
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(10);

    private static readonly object Gate = new object();
    private static IReadOnlyList<string> names;
    private static DateTime storedUtc;

    public static IReadOnlyList<string> ReaderCache
    {
        get
        {
            lock (Gate)
            {
                if (names == null || DateTime.UtcNow - storedUtc > MaxAge)
                    return null;
                return names;
            }
        }
        set
        {
            lock (Gate)
            {
                names = value;
                storedUtc = DateTime.UtcNow;
            }
        }
    }
}
