using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;

namespace TalriZa.Core;

/// <summary>Baut die Desktop-Icons der Jobs als .ico, die PNG-Kodierung (ZLIB und CRC32) von Hand.
/// Die Formen liegen als Masken in <c>desktop-masks.bin.gz</c> vor: je Glyph sind die
/// antialiasierten Alphas aller vier Größen gespeichert.
/// Die Hintergründe macht <see cref="Compose"/> zur Laufzeit; die Abdeckung der abgerundeten Ecken
/// wird 4×4-supersampelt.</summary>
public static class DesktopIcons
{
    private static readonly object Lock = new();
    private static Dictionary<string, byte[][]?>? _masks;
    /// <summary>Größen im ICO – eine PNG je Größe.</summary>
    public static readonly int[] Sizes = { 16, 32, 48, 256 };

    /// <summary>Liegt neben den gebauten Apps im Ordner <c>icons</c>.</summary>
    public static string MaskFile => Path.Combine(AppContext.BaseDirectory, "icons", "desktop-masks.bin.gz");

    /// <summary>Die Masken-Datei lesen – die Standard-Datei nur einmal je Prozess.</summary>
    private static Dictionary<string, byte[][]?> Masks(string? file = null)
    {
        lock (Lock)
        {
            // A caller-supplied mask file is read fresh on every call and never cached, so it
            // cannot replace the process-wide default set.
            if (_masks != null && file == null) return _masks;
            var masks = new Dictionary<string, byte[][]?>();
            using (var fs = File.OpenRead(file ?? MaskFile))
            using (var gz = new GZipStream(fs, CompressionMode.Decompress))
            using (var br = new BinaryReader(gz))
            {
                // The file must begin with the five ASCII bytes checked here; anything else is
                // rejected before any glyph is read.
                if (System.Text.Encoding.ASCII.GetString(br.ReadBytes(5)) != "BIUM1") throw new InvalidDataException("Unbekannte Masken-Datei.");
                int n = br.ReadUInt16();
                for (int i = 0; i < n; i++)
                {
                    // Keys are length-prefixed by a single byte, so a glyph name can be at most
                    // 255 UTF-8 bytes.
                    string key = System.Text.Encoding.UTF8.GetString(br.ReadBytes(br.ReadByte()));
                    // Each glyph stores one alpha byte per pixel for every entry of Sizes in
                    // order, e.g. 16·16 + 32·32 + 48·48 + 256·256 = 69,120 bytes, so reordering
                    // Sizes breaks every existing mask file.
                    masks[key] = Sizes.Select(s => br.ReadBytes(s * s)).ToArray();
                }
            }
            if (file == null) _masks = masks;
            return masks;
        }
    }

    /// <summary>CRC32-Tabelle für die PNG-Prüfsummen.</summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    /// <summary>ICO mit einer PNG je Größe. Die Farbe kommt von außen (Job-Farbe); fehlt die Sorte,
    /// nimmt der Ordner ihren Platz ein.</summary>
    public static byte[] MakeIco(string iconKey, string colorHex, string? maskFile = null)
    {
        var masks = Masks(maskFile);
        if (!masks.TryGetValue(iconKey ?? "", out var forms))
            forms = masks.TryGetValue("folder", out var f) ? f! : masks.Values.First()!;
        var (r, g, b) = ParseColor(colorHex);
        var pngs = Sizes.Select((s, i) => Png(s, Compose(s, forms[i], r, g, b))).ToList();
        using var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write((ushort)0); w.Write((ushort)1); w.Write((ushort)pngs.Count);
        // The image data starts after the 6-byte ICO header and one 16-byte directory entry per
        // image, e.g. 6 + 16·4 = 70 for four sizes.
        int offset = 6 + 16 * pngs.Count;
        for (int k = 0; k < pngs.Count; k++)
        {
            int s = Sizes[k];
            // A width or height byte of 0 means 256 in the ICO directory, since 256 does not fit
            // in a byte.
            w.Write((byte)(s >= 256 ? 0 : s)); w.Write((byte)(s >= 256 ? 0 : s));
            w.Write((byte)0); w.Write((byte)0);
            w.Write((ushort)1); w.Write((ushort)32);
            w.Write(pngs[k].Length); w.Write(offset);
            offset += pngs[k].Length;
        }
        foreach (var p in pngs) w.Write(p);
        return ms.ToArray();
    }

    private static (byte R, byte G, byte B) ParseColor(string hex)
    {
        hex = (hex ?? "").Trim().TrimStart('#');
        // Anything other than exactly six hex digits after trimming '#' falls back to the default
        // colour instead of throwing.
        if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            rgb = (0x5F << 16) | (0x6E << 8) | 0x1E;   // Standardfarbe
        return ((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    private static byte[] Compose(int size, byte[] mask, byte r, byte g, byte b)
    {
        var rgba = new byte[size * size * 4];
        // Ecke: 22 % Rundung, an den großen Größen 4 % Rand.
        double edge = size >= 48 ? size * 0.04 : 0, rad = size * 0.22;
        double x0 = edge, x1 = size - edge;
        const int ss = 4;
        for (int py = 0; py < size; py++)
            for (int px = 0; px < size; px++)
            {
                int cov = 0;   // abgedeckte Unterzellen innerhalb des abgerundeten Quadrats (4×4)
                for (int i = 0; i < ss; i++)
                    for (int j = 0; j < ss; j++)
                    {
                        double x = px + (j + 0.5) / ss, y = py + (i + 0.5) / ss;
                        if (x < x0 || x > x1 || y < x0 || y > x1) continue;
                        // Clamping to the inner square yields the nearest point on it, so a sample
                        // is inside the rounded square when its distance to that point is at most
                        // the radius.
                        double dx = Math.Clamp(x, x0 + rad, x1 - rad), dy = Math.Clamp(y, x0 + rad, x1 - rad);
                        if ((x - dx) * (x - dx) + (y - dy) * (y - dy) <= rad * rad) cov++;
                    }
                // Coverage is the share of the 16 sub-samples inside the shape, e.g. 12 of 16
                // gives 0.75 and an alpha of 191.
                double coverage = cov / (double)(ss * ss);
                double shape = mask[py * size + px] / 255.0;
                // Die Maske hellt die Job-Farbe zu Weiß auf.
                int o = (py * size + px) * 4;
                // A mask value of 255 gives pure white and 0 gives the job colour; alpha comes
                // only from the rounded square, not from the mask.
                rgba[o] = (byte)Math.Round(r + (255 - r) * shape);
                rgba[o + 1] = (byte)Math.Round(g + (255 - g) * shape);
                rgba[o + 2] = (byte)Math.Round(b + (255 - b) * shape);
                // Deckkraft als Abdeckung – sanfte Kante, keine Säge.
                rgba[o + 3] = (byte)Math.Round(255 * coverage);
            }
        return rgba;
    }

    private static uint Crc(ReadOnlySpan<byte> d, uint c = 0xFFFFFFFF)
    {
        // Callers must start with 0xFFFFFFFF and invert the final result, as PNG CRC-32 requires;
        // passing a running value lets the type and data be checksummed in two steps.
        foreach (var b in d) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
        return c;
    }

    private static byte[] Png(int size, byte[] rgba)
    {
        using var ms = new MemoryStream();
        void Chunk(string type, byte[] data)
        {
            var len = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(len, data.Length);
            ms.Write(len);
            var t = System.Text.Encoding.ASCII.GetBytes(type);
            ms.Write(t);
            ms.Write(data);
            // The PNG chunk CRC covers the type bytes followed by the data, but not the length
            // field.
            uint crc = ~Crc(data, Crc(t));
            var b = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, crc);
            ms.Write(b);
        }
        ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, size); BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), size);
        ihdr[8] = 8; ihdr[9] = 6;                  // 8 Bit, RGBA
        Chunk("IHDR", ihdr);
        // Je Zeile das Filter-Byte 0 (None), dann die Pixel – ZLIB-komprimiert.
        using (var raw = new MemoryStream())
        {
            // leaveOpen keeps raw usable after the ZLib stream is disposed; disposing first is
            // what flushes the final compressed block before ToArray.
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
                for (int y = 0; y < size; y++)
                {
                    // Every scanline must begin with a filter-type byte, otherwise decoders
                    // misread the rows.
                    z.WriteByte(0);
                    z.Write(rgba, y * size * 4, size * 4);
                }
            Chunk("IDAT", raw.ToArray());
        }
        Chunk("IEND", Array.Empty<byte>());
        return ms.ToArray();
    }

    /// <summary>Dateiname der Verknüpfung: „Backup &lt;Name&gt;.lnk“.</summary>
    public static string LinkName(BackupJob job) => "Backup " + TargetResolver.Safe(job.Name) + ".lnk";

    /// <summary>Fingerabdruck aus Kennung, Name, Symbol, Farbe und Aktiv-Zustand.</summary>
    public static string Signature(BackupJob job) => $"{job.Id}|{job.Name}|{job.Icon}|{job.Color}|{job.Enabled}";
}
