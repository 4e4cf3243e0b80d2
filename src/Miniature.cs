using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace PdfFacile;

/// <summary>Miniature d'une page : l'image rendue, étirée sur toute la place du contrôle.</summary>
public sealed class Miniature : Control
{
    public WriteableBitmap? Image { get; set; }

    public override void Render(DrawingContext g)
    {
        if (Image != null) g.DrawImage(Image, new Rect(Image.Size), new Rect(Bounds.Size));
    }
}
