// The shipped build's encrypted string table is not part of these sources: nothing is decoded
// here, and the stream is handed back unchanged.
internal static class StaticStringDecryptor
{
    public static Stream GetStream(Stream stream)
    {
        return stream;
    }
}
