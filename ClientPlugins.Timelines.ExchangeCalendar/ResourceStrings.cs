// The shipped build's encrypted string table is not part of these sources: nothing is decoded
// here, and a string is its id's digits.
internal static class ResourceStrings
{
    public static string GetString(int id)
    {
        return id.ToString();
    }
}
