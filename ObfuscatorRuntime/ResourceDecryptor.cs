// The shipped build's encrypted resource table is not part of these sources: nothing is
// decoded here, and the stream is handed back unchanged.
using System.IO;

internal static class ResourceDecryptor
{
    internal static Stream Decrypt(Stream stream)
    {
        return stream;
    }
}
