// Stand-in for the jump list reading library, which is not served: it reads a
// *.automaticDestinations-ms file (a compound file) for real, the entries from its DestList stream
// and the app id from the file's name. Only the members the custom title part calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using JumpList.Automatic;
using OpenMcdf;

namespace JumpList
{
    public static class JumpList
    {
        public static AutomaticDestination LoadAutoJumplist(string path) => new AutomaticDestination(path);
    }
}

namespace JumpList.Automatic
{
    public class AppIdInfo(string appId)
    {
        public string AppId => appId;
    }

    /// <summary>One recently used file of a jump list.</summary>
    public class AutoDestList(string path, DateTimeOffset lastModified)
    {
        public string Path => path;
        public DateTimeOffset LastModified => lastModified;
    }

    public class AutomaticDestination
    {
        public string SourceFile { get; }
        public AppIdInfo AppId { get; }
        public List<AutoDestList> DestListEntries { get; } = new();

        /// <summary>
        /// DestList: a 32-byte header (version, entry count, ...), then per entry 100 bytes of ids
        /// and counters, the last-modified FILETIME, the pin status, 16 more bytes from version 3
        /// on, the path's length in characters and the UTF-16 path (4 more bytes from version 3 on).
        /// </summary>
        public AutomaticDestination(string sourceFile)
        {
            SourceFile = sourceFile;
            AppId = new AppIdInfo(System.IO.Path.GetFileNameWithoutExtension(sourceFile));

            using var root = RootStorage.OpenRead(sourceFile);
            using var reader = new BinaryReader(root.OpenStream("DestList"), Encoding.Unicode);
            var version = reader.ReadInt32();
            var count = reader.ReadInt32();
            reader.ReadBytes(24);
            for (var i = 0; i < count; i++)
            {
                reader.ReadBytes(100);
                var lastModified = DateTimeOffset.FromFileTime(reader.ReadInt64());
                reader.ReadBytes(version >= 3 ? 20 : 4);
                var path = new string(reader.ReadChars(reader.ReadUInt16()));
                if (version >= 3)
                    reader.ReadInt32();
                DestListEntries.Add(new AutoDestList(path, lastModified));
            }
        }
    }
}
