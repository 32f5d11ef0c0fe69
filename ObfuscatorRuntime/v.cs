// The shipped build's encrypted resource table is not part of these sources: nothing is
// decoded here, and the stream is handed back unchanged.
using System.IO;

internal static class v
{
    internal static Stream di(Stream stream)
    {
        return stream;
    }
}
