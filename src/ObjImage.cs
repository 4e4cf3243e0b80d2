/*
 * An image object that keeps the encoded image file's bytes and the rectangle it fills. Screen
 * drawing decodes the bytes once into a cached Avalonia bitmap, while PDF output decodes them
 * again through XImage on every write.
 */
using System.IO;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PdfSharp.Drawing;

namespace PdfFacile;

/// <summary>Image jpg/png, l'octet est le fichier tel quel.</summary>
public sealed class ObjImage : Objet
{
    Bitmap? cache;
    public byte[] Octets { get; set; } = [];
    public Rect Zone { get; set; }
    public override Rect Cadre => Zone;
    public override void Deplacer(double dx, double dy) => Zone = Zone.Translate(new Vector(dx, dy));
    public override void Etirer(Rect nouveau) => Zone = nouveau;
    public override void Tourner(bool horaire, double l, double h)
    {
        // Only the centre moves, and width and height stay as they are.
        var c = TournerPoint(Zone.Center, horaire, l, h);
        Zone = new Rect(c.X - Zone.Width / 2, c.Y - Zone.Height / 2, Zone.Width, Zone.Height);
    }
    public override void Dessiner(DrawingContext g)
    {
        cache ??= new Bitmap(new MemoryStream(Octets));
        g.DrawImage(cache, Zone);
    }
    public override void Ecrire(XGraphics g)
    {
        using var im = XImage.FromStream(new MemoryStream(Octets));
        g.DrawImage(im, Zone.X, Zone.Y, Zone.Width, Zone.Height);
    }
    /// <summary>
    /// The copy shares the same byte array and the already decoded bitmap with the original, so
    /// neither is duplicated or decoded again.
    /// </summary>
    public override Objet Copie() => new ObjImage { Couleur = Couleur, Octets = Octets, Zone = Zone, cache = cache };
}
