// Stand-in for Valheim's string hash extension, not the real game: a deterministic FNV-1a hash of the
// string's characters, the same in every run (string.GetHashCode is randomised per process).
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        // The game's own string hash gives different values.
        uint hash = 2166136261;
        foreach (char c in str)
        {
            hash = (hash ^ c) * 16777619;
        }
        return (int)hash;
    }
}
