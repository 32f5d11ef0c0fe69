/*
 * Serves strings by integer id from an embedded resource. On first use, the nested table's static
 * constructor sets up its key decoder. It then reads the resource named by Decoder(0) through
 * StaticStringDecryptor and stores each length-prefixed string under a key derived from its byte
 * offset.
 */
using System.Reflection;

internal sealed class StringResources
{
    public static string LookupString(int id)
    {
	return ResourceStringTable.Instance.GetEntry(id);
    }

    public static string DecodeString(int key)
    {
	var chars = "(\u0011\0\n".ToCharArray();
	var index = chars.Length;
	while (--index >= 0)
	{
	    // Each char is XORed with 105 and the key, so the loop direction does not affect the
	    // result.
	    chars[index] = (char)(chars[index] ^ 105 ^ key);
	}
	return new string(chars);
    }

    private sealed class ResourceStringTable
    {
	private static readonly StringDecoder Decoder;
	public static readonly ResourceStringTable Instance;
	private readonly Dictionary<int, string> strings;

	static ResourceStringTable()
	{
	    // Decoder must be assigned before Instance, because the instance constructor calls
	    // Decoder(0).
	    Decoder = new StringDecoder(DecodeString);
	    Instance = new ResourceStringTable();
	}

	private ResourceStringTable()
	{
	    using var resourceStream = StaticStringDecryptor.GetStream(Assembly.GetExecutingAssembly().GetManifestResourceStream(Decoder(0)));
	    using var reader = new BinaryReader(resourceStream);
	    var length = resourceStream.Length;
	    strings = new Dictionary<int, string>();
	    while (resourceStream.Position < length)
	    {
		// Position is read before ReadString advances the stream, so the key comes from the
		// string's start offset. For example, offset 0 gives (0 + 31) ^ 35863 = 35848.
		strings.Add(((int)resourceStream.Position + 31) ^ 35863, reader.ReadString());
	    }
	}

	public string GetEntry(int id)
	{
	    // An id with no entry throws KeyNotFoundException.
	    return strings[id];
	}
    }

    private delegate string StringDecoder(int key);
}
