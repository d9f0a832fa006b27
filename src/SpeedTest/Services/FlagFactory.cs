/*
 * Builds the language choices, pairing each two-letter code and culture name with a 24 by 24 flag
 * bitmap drawn in code from three colours and a layout style. The bitmaps are not disposed here,
 * so whoever holds the list owns them.
 */
using System.Drawing;
using SpeedTest.Models;

namespace SpeedTest.Services;

public static class FlagFactory
{
    public static IReadOnlyList<LanguageOption> CreateLanguages() => [
        new("EN", "en-GB", DrawFlag(Color.FromArgb(30,58,138), Color.White, Color.FromArgb(190,24,93), 0)),
        new("ES", "es-ES", DrawFlag(Color.FromArgb(170,21,27), Color.FromArgb(250,204,21), Color.FromArgb(170,21,27), 1)),
        new("CA", "ca-ES", DrawFlag(Color.FromArgb(250,204,21), Color.FromArgb(190,24,93), Color.FromArgb(250,204,21), 2)),
        new("FR", "fr-FR", DrawFlag(Color.FromArgb(30,64,175), Color.White, Color.FromArgb(220,38,38), 0)),
        new("DE", "de-DE", DrawFlag(Color.Black, Color.FromArgb(220,38,38), Color.FromArgb(250,204,21), 1)),
        new("IT", "it-IT", DrawFlag(Color.FromArgb(22,163,74), Color.White, Color.FromArgb(220,38,38), 0)),
        new("PT", "pt-PT", DrawFlag(Color.FromArgb(22,163,74), Color.FromArgb(22,163,74), Color.FromArgb(220,38,38), 3))];

    /// <summary>
    /// Style 0 draws three 8-pixel vertical bands, 1 three 8-pixel horizontal bands, 2 a field of a
    /// with stripes of b, and any other value 10 pixels of a beside 14 of c; style 2 ignores c and
    /// the last style ignores b.
    /// </summary>
    private static Bitmap DrawFlag(Color a, Color b, Color c, int style)
    {
        Bitmap bmp = new(24, 24);
        using Graphics g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        if (style == 0)
        {
            using SolidBrush ba = new(a), bb = new(b), bc = new(c);
            g.FillRectangle(ba, 0, 0, 8, 24); g.FillRectangle(bb, 8, 0, 8, 24); g.FillRectangle(bc, 16, 0, 8, 24);
        }
        else if (style == 1)
        {
            using SolidBrush ba = new(a), bb = new(b), bc = new(c);
            g.FillRectangle(ba, 0, 0, 24, 8); g.FillRectangle(bb, 0, 8, 24, 8); g.FillRectangle(bc, 0, 16, 24, 8);
        }
        else if (style == 2)
        {
            using SolidBrush ba = new(a), bb = new(b);
            g.FillRectangle(ba, 0, 0, 24, 24);
            // Gives four 3-pixel stripes at y 3, 9, 15 and 21, the last reaching the bottom edge.
            for (int y = 3; y < 24; y += 6) g.FillRectangle(bb, 0, y, 24, 3);
        }
        else
        {
            using SolidBrush ba = new(a), bc = new(c);
            g.FillRectangle(ba, 0, 0, 10, 24); g.FillRectangle(bc, 10, 0, 14, 24);
        }
        // Width and height of 23 put the outline on pixels 0 through 23, the bitmap's outer edge.
        g.DrawRectangle(Pens.Silver, 0, 0, 23, 23);
        return bmp;
    }
}
