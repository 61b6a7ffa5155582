/*
 * Computes the reflected CRC-32C checksum of a byte span from a 256-entry lookup table built once
 * when the type initializes.
 */
namespace TalriZa.Core;

// CRC-32C (Castagnoli), reflektiert. Reine Prüfsummenlogik, deshalb ohne Backup-Ziel testbar.
public static class Crc32C
{
    // Tabelle erzeugen
    private static uint[] Build()
    {
        var t = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var c = i;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0x82F63B78u ^ (c >> 1) : c >> 1;
            t[i] = c;
        }
        return t;
    }

    public static uint Compute(ReadOnlySpan<byte> data)
    {
        var crc = 0xFFFFFFFFu;
        // Each byte picks a table entry through the CRC's low byte, and the rest of the CRC shifts
        // right eight bits.
        foreach (var b in data) crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }

    private static readonly uint[] Table = Build();
}
