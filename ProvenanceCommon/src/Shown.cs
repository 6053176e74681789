namespace Provenance.Common;

/// <summary>Marks an exception whose message is already worded for the user.</summary>
public static class Shown
{
    private const string Key = "provenance.shown";

    public static T Mark<T>(this T ex) where T : Exception
    {
        ex.Data[Key] = true;
        return ex;
    }

    public static bool Is(Exception ex) => ex.Data.Contains(Key);
}
