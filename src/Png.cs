using System.IO.Compression;

namespace PdfFacile;

public static class Png
{
    public static byte[] Encoder(byte[] bgra, int w, int h)
    {
        // Each row is one filter byte plus 3 bytes per pixel, so a 2x2 image needs (2*3+1)*2 = 14
        // bytes; the input must hold at least w*h*4 bytes in B,G,R,A order.
        byte[] brute = new byte[(w * 3 + 1) * h]; int i = 0;
        for (int y = 0; y < h; y++)
        {
            brute[i++] = 0; int o = y * w * 4;   // filtre 0 = aucun
            // The alpha byte is dropped because the header declares colour type 2, which has no
            // alpha channel.
            for (int x = 0; x < w; x++) { brute[i++] = bgra[o + 2]; brute[i++] = bgra[o + 1]; brute[i++] = bgra[o]; o += 4; } // BGRA -> RGB
        }
        var m = new MemoryStream();
        m.Write([137, 80, 78, 71, 13, 10, 26, 10]);                       // signature PNG
        var ihdr = new byte[13]; Ecrire32(ihdr, 0, (uint)w); Ecrire32(ihdr, 4, (uint)h); ihdr[8] = 8; ihdr[9] = 2; // 8 bits, couleur 2=RGB
        Bloc(m, "IHDR", ihdr);
        // The ZLib stream must be disposed before ToArray so the final deflate block and checksum
        // are flushed; leaveOpen keeps z readable.
        var z = new MemoryStream(); using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(brute);
        Bloc(m, "IDAT", z.ToArray());
        Bloc(m, "IEND", []);
        return m.ToArray();
    }
    static void Ecrire32(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
    static void Bloc(Stream s, string type, byte[] data)
    {
        var t = System.Text.Encoding.ASCII.GetBytes(type); var lon = new byte[4]; Ecrire32(lon, 0, (uint)data.Length);
        s.Write(lon); s.Write(t); s.Write(data);
        // The CRC covers the chunk type and data but not the length, starting from all ones and
        // inverted at the end.
        uint crc = Crc(Crc(0xFFFFFFFFu, t), data) ^ 0xFFFFFFFFu; var c = new byte[4]; Ecrire32(c, 0, crc); s.Write(c);
    }
    static uint[]? table;
    static uint Crc(uint c, byte[] data)
    {
        // The table is built lazily on first use and shared by all later calls; it is filled
        // before it is published, so another thread never sees it half built.
        var t = table;
        if (t is null)
        {
            t = new uint[256];                      // table CRC-32
            for (uint n = 0; n < 256; n++) { uint k = n; for (int j = 0; j < 8; j++) k = (k & 1) != 0 ? 0xEDB88320u ^ (k >> 1) : k >> 1; t[n] = k; }
            table = t;
        }
        foreach (byte b in data) c = t[(c ^ b) & 0xFF] ^ (c >> 8);
        return c;
    }
}
