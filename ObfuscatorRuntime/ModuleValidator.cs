using System;
using System.Reflection;
using System.Runtime.InteropServices;

internal class ModuleValidator
{
    /// <summary>
    /// Hashes selected sections of the loaded image and compares the result with a value stored in
    /// the image. On a mismatch, the process ends.
    /// </summary>
    internal static unsafe void VerifyModule()
    {
        Module module = typeof(ModuleValidator).Module;
        byte* baseAddress = (byte*)(void*)Marshal.GetHINSTANCE(module);
        // A handle of -1 means no image base is available, so the check is skipped.
        if ((nint)baseAddress == -1)
        {
            return;
        }

        string fileName = module.FullyQualifiedName;
        // A file name beginning with '<' selects the raw-data file offset instead of the virtual
        // address, matching a flat file layout in memory.
        bool isFlatLayout = fileName.Length > 0 && fileName[0] == '<';

        // Offset 60 holds the PE header offset. Section headers start 24 bytes past the PE header,
        // plus the size of the optional header.
        byte* ntHeaders = baseAddress + *(uint*)(baseAddress + 60);
        ushort sectionCount = *(ushort*)(ntHeaders + 6);
        ushort optionalHeaderSize = *(ushort*)(ntHeaders + 20);
        uint* sectionHeader = (uint*)(ntHeaders + 24 + optionalHeaderSize);

        uint state0 = 1939204512;
        uint state1 = 1782485550;
        uint state2 = 1602064215;
        uint state3 = 2132887119;
        uint storedHash = 0;

        for (int section = 0; section < sectionCount; section++)
        {
            uint nameLow = *sectionHeader;
            sectionHeader++;
            uint nameHigh = *sectionHeader;
            sectionHeader++;
            // The section is identified by the product of the two halves of its 8-byte name.
            uint nameKey = nameLow * nameHigh;

            if (nameKey == 2381882584 || nameKey == 1118119882)
            {
                uint wordCount = *sectionHeader >> 2;
                uint offset = isFlatLayout ? *(sectionHeader + 3) : *(sectionHeader + 1);
                uint* data = (uint*)(baseAddress + offset);

                if (nameKey == 2381882584)
                {
                    data += 2;
                    wordCount -= 2;
                    // For this section, the 2 leading words and the 27 trailing words are excluded
                    // from the hash. After the loop, the last of the 27 trailing words becomes the
                    // stored hash.
                    wordCount -= 27;
                }

                for (uint word = 0; word < wordCount; word++)
                {
                    uint value = *data;
                    data++;
                    uint next = (state0 ^ value) + (state1 + state2) + state3;
                    state0 = state1;
                    state1 = state2;
                    state2 = state3;
                    state3 = next;
                }

                if (nameKey == 2381882584)
                {
                    for (uint index = 0; index < 27; index++)
                    {
                        storedHash = *data;
                        data++;
                    }
                }
            }

            // Advances 32 bytes, which together with the two name words read above covers one
            // 40-byte section header.
            sectionHeader += 8;
        }

        if (storedHash != state3)
        {
            Terminate();
        }
    }

    internal static void Terminate()
    {
        // FailFast ends the process immediately, without running finally blocks or exception
        // handlers.
        Environment.FailFast(null);
    }
}
