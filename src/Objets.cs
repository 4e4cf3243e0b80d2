using Avalonia;
using Avalonia.Media;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace PdfFacile;

/// <summary>
/// Un élément graphique posé au-dessus du PDF (identique pour l'écran et l'export,
/// donc WYSIWYG garanti).
/// </summary>
public abstract class Objet
{
    public Color Couleur { get; set; } = Colors.Black;

    /// <summary>Cadre englobant, en points PDF.</summary>
    public abstract Rect Cadre { get; }

    public abstract void Deplacer(double dx, double dy);
    public abstract void Etirer(Rect nouveau);

    /// <summary>Faux quand l'objet ne se redimensionne pas par ses poignées.</summary>
    public virtual bool PeutEtirer => true;

    /// <summary>Quart de tour de l'objet ENTIER, dans le sens horaire ou non,
    /// en gardant son emplacement. Tourner le cadre ne suffit pas : un trait
    /// n'a qu'un cadre (un rectangle) et non un sens.</summary>
    public virtual void Tourner(bool horaire, double largeurAvant, double hauteurAvant)
    {
        // The frame is rotated by its two opposite corners only. A quarter turn swaps which corner
        // is top-left, so the result is normalized before it is applied through Etirer.
        var c = Cadre;
        Point a = TournerPoint(c.TopLeft, horaire, largeurAvant, hauteurAvant);
        Point b = TournerPoint(c.BottomRight, horaire, largeurAvant, hauteurAvant);
        Etirer(new Rect(a, b).Normalize());
    }

    /// <summary>Rotation d'un point : dans le repère Avalonia (y vers le bas),
    /// un quart de tour horaire envoie (x, y) en (h − y, x), où h est la
    /// hauteur AVANT la rotation ; l'autre sens, (y, l − x) avec l la largeur.</summary>
    public static Point TournerPoint(Point p, bool horaire, double l, double h) =>
        horaire ? new Point(h - p.Y, p.X) : new Point(p.Y, l - p.X);
    /// <summary>
    /// The default hit area reaches 3 points beyond the frame.
    /// </summary>
    public virtual bool Toucher(Point p) { return Cadre.Inflate(3).Contains(p); }

    /// <summary>Dessin à l'écran/à l'impression.</summary>
    public abstract void Dessiner(DrawingContext g);

    /// <summary>Dessin à l'identique dans le pdf de sortie.</summary>
    public abstract void Ecrire(XGraphics g);

    public abstract Objet Copie();

    /// <summary>
    /// Alpha is carried over too, so translucent colours stay translucent in the PDF.
    /// </summary>
    protected static XColor X(Color c) => XColor.FromArgb(c.A, c.R, c.G, c.B);

    /// <summary>Ramène une position donnée par rapport à un cadre sur le nouveau
    /// cadre (les coins du cadre, quand on l'étire à la souris).</summary>
    protected static Point Ramener(Point p, Rect ancien, Rect nouveau)
    {
        // A frame thinner than 0.01 keeps a factor of 1 instead of dividing by almost zero, so a
        // flat frame is moved but not stretched on that axis.
        double fx = ancien.Width > 0.01 ? nouveau.Width / ancien.Width : 1;
        double fy = ancien.Height > 0.01 ? nouveau.Height / ancien.Height : 1;
        // Each point keeps its relative place in the frame. With the old frame at x 100 and width
        // 100, and the new one at x 100 and width 200, a point at x 130 goes to x 160.
        return new Point(nouveau.X + (p.X - ancien.X) * fx, nouveau.Y + (p.Y - ancien.Y) * fy);
    }
}

public sealed class ObjTexte : Objet
{
    public string Texte { get; set; } = "";
    public Point Position { get; set; }            // coin haut-gauche de la première ligne
    public string Police { get; set; } = "Arial";
    public double Taille { get; set; } = 14;        // points PDF
    public bool Gras { get; set; }
    public bool Italique { get; set; }

    /// <summary>Fond blanc sous le texte, qui masque ce qu'il y a dessous.</summary>
    public bool FondBlanc { get; set; }

    public double Interligne => Taille * 1.2;
    /// <summary>
    /// Carriage returns are dropped so that Windows line ends split the same way. Empty text still
    /// gives one line.
    /// </summary>
    private string[] Lignes => (Texte ?? "").Replace("\r", "").Split('\n');
    private Typeface Fonte => new(Police, Italique ? FontStyle.Italic : FontStyle.Normal,
        Gras ? FontWeight.Bold : FontWeight.Normal);

    public override Rect Cadre
    {
        get
        {
            double w = 0;
            foreach (string l in Lignes)
            {
                // An empty line is measured as a space, so it still has a font width.
                var ft = new FormattedText(l.Length == 0 ? " " : l, System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, Fonte, Taille, Brushes.Black);
                w = Math.Max(w, ft.WidthIncludingTrailingWhitespace);
            }
            // The minimum width of half the font size keeps empty text visible and clickable.
            return new Rect(Position.X, Position.Y, Math.Max(w, Taille * 0.5), Lignes.Length * Interligne);
        }
    }

    public override void Deplacer(double dx, double dy) => Position = new Point(Position.X + dx, Position.Y + dy);
    public override bool PeutEtirer => false;           // la taille est celle du texte
    public override void Etirer(Rect nouveau) => Position = nouveau.TopLeft;

    public override void Dessiner(DrawingContext g)
    {
        // The white box is painted before the text so it lies underneath. Ecrire uses the same
        // 1.5-point margin.
        if (FondBlanc)
            g.FillRectangle(Brushes.White, Cadre.Inflate(1.5));
        var brosse = new SolidColorBrush(Couleur);
        double y = Position.Y;
        foreach (string l in Lignes)
        {
            if (l.Length > 0)
            {
                var ft = new FormattedText(l, System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, Fonte, Taille, brosse);
                // Each line is centred vertically within its 1.2 × size row. Ecrire uses the same
                // sum with the PDF font height, so the lines line up in both outputs.
                g.DrawText(ft, new Point(Position.X, y + (Interligne - ft.Height) / 2));
            }
            y += Interligne;
        }
    }

    public override void Ecrire(XGraphics g)
    {
        if (FondBlanc)
        {
            var c = Cadre.Inflate(1.5);
            g.DrawRectangle(XBrushes.White, c.X, c.Y, c.Width, c.Height);
        }
        XFontStyleEx st = (Gras ? XFontStyleEx.Bold : 0) | (Italique ? XFontStyleEx.Italic : 0);
        // Unicode encoding lets the PDF carry characters outside a single-byte set.
        var police = new XFont(Police, Taille, st, new XPdfFontOptions(PdfFontEncoding.Unicode));
        var brosse = new XSolidBrush(X(Couleur));
        double y = Position.Y;
        foreach (string l in Lignes)
        {
            if (l.Length > 0)
            {
                double h = police.GetHeight();              // hauteur totale de la ligne
                g.DrawString(l, police, brosse, new XPoint(Position.X, y + (Interligne - h) / 2),
                    XStringFormats.TopLeft);                // pleine zone de la ligne → alignement = Dessiner()
            }
            y += Interligne;
        }
    }

    /// <summary>
    /// A shallow copy is enough here, because every member is a string, a number or a Point.
    /// </summary>
    public override Objet Copie() => (ObjTexte)MemberwiseClone();
}

public sealed class ObjSurligneur : Objet
{
    public List<Rect> Zones { get; set; } = new();   // rectangles, en points PDF

    public ObjSurligneur()
    {
        // Surligneur réel : jaune, translucide, un peu comme un feutre passé sur le mot.
        Couleur = Color.FromArgb(255, 255, 230, 0);
    }

    /// <summary>
    /// With no zones, the frame is the default empty rectangle.
    /// </summary>
    public override Rect Cadre => Zones.Count == 0 ? default : Zones.Aggregate((a, b) => a.Union(b));
    public override bool Toucher(Point p) => Zones.Any(z => z.Inflate(2).Contains(p));
    public override void Tourner(bool horaire, double l, double h) =>
        Zones = Zones.Select(z => new Rect(TournerPoint(z.TopLeft, horaire, l, h),
            TournerPoint(z.BottomRight, horaire, l, h)).Normalize()).ToList();
    public override void Deplacer(double dx, double dy) => Zones = Zones.Select(z => z.Translate(new Vector(dx, dy))).ToList();
    public override void Etirer(Rect nouveau)
    {
        Rect ancien = Cadre;
        Zones = Zones.Select(z => new Rect(Ramener(z.TopLeft, ancien, nouveau),
            Ramener(z.BottomRight, ancien, nouveau))).ToList();
    }

    public override void Dessiner(DrawingContext g)
    {
        // The fill uses a fixed alpha of 100 whatever Couleur.A is. Ecrire uses the same value, so
        // the screen and the PDF stay alike.
        var brosse = new SolidColorBrush(Color.FromArgb(100, Couleur.R, Couleur.G, Couleur.B));
        foreach (Rect z in Zones)
            g.FillRectangle(brosse, z);
    }

    public override void Ecrire(XGraphics g)
    {
        var brosse = new XSolidBrush(XColor.FromArgb(100, Couleur.R, Couleur.G, Couleur.B));
        foreach (Rect z in Zones)
            g.DrawRectangle(brosse, z.X, z.Y, z.Width, z.Height);
    }

    /// <summary>
    /// The list is copied, so moving the copy never moves the original's zones.
    /// </summary>
    public override Objet Copie() => new ObjSurligneur { Couleur = Couleur, Zones = Zones.ToList() };
}

public sealed class ObjTrait : Objet
{
    /// <summary>Points PDF. Une liste de traits pour un tracé.</summary>
    public List<List<Point>> Traits { get; set; } = new();
    public double Epaisseur { get; set; } = 2;

    /// <summary>Une signature manuscrite : elle se saisit n'importe où dans son cadre,
    /// pas seulement sur le tracé.</summary>
    public bool EstSignature { get; set; }

    public override Rect Cadre
    {
        get
        {
            var pts = Traits.SelectMany(t => t).ToList();
            if (pts.Count == 0) return default;
            double x = pts.Min(p => p.X), y = pts.Min(p => p.Y);
            double x2 = pts.Max(p => p.X), y2 = pts.Max(p => p.Y);
            // The width and height are at least 1, so a perfectly straight stroke still has a
            // frame with area and can be grabbed and stretched.
            var r = new Rect(x, y, Math.Max(x2 - x, 1), Math.Max(y2 - y, 1));
            return r.Inflate(Epaisseur / 2);
        }
    }

    public override bool Toucher(Point p)
    {
        double tol = Math.Max(4, Epaisseur);
        foreach (List<Point> tr in Traits)
            for (int i = 0; i < tr.Count; i++)
            {
                // The last point is paired with itself, so a stroke of a single point is still
                // hit-tested as a dot.
                Point a = tr[i], b = i + 1 < tr.Count ? tr[i + 1] : tr[i];
                if (Distance(p, a, b) <= tol) return true;
            }
        // A signature can be picked up anywhere in its frame, while a plain stroke is hit only
        // near its line.
        return EstSignature ? Cadre.Contains(p) : false;
    }

    private static double Distance(Point p, Point a, Point b)
    {
        Point ab = b - a;
        double l2 = ab.X * ab.X + ab.Y * ab.Y;
        // The projection is clamped to the segment, so the distance is measured to the nearest end
        // beyond it. A segment of zero length uses t = 0, which avoids dividing by zero.
        double t = l2 < 1e-9 ? 0 : Math.Clamp(((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / l2, 0, 1);
        Point proj = a + ab * t;
        Point d = p - proj;
        return Math.Sqrt(d.X * d.X + d.Y * d.Y);
    }

    public override void Deplacer(double dx, double dy) =>
        Traits = Traits.Select(t => t.Select(p => new Point(p.X + dx, p.Y + dy)).ToList()).ToList();

    public override void Etirer(Rect nouveau)
    {
        // Cadre adds half the pen width all round, so it is taken off both frames. Otherwise the
        // points would be scaled to the outer edge of the stroke and the stroke would grow with
        // each stretch.
        Rect ancien = Cadre.Deflate(Epaisseur / 2);
        Rect n = nouveau.Deflate(Epaisseur / 2);
        // A stretch that leaves less than 1 point of room for the stroke's centre line is ignored,
        // so the points never collapse onto one line.
        if (n.Width < 1 || n.Height < 1) return;
        Traits = Traits.Select(t => t.Select(p => Ramener(p, ancien, n)).ToList()).ToList();
    }

    public override void Tourner(bool horaire, double l, double h) =>
        Traits = Traits.Select(t => t.Select(p => TournerPoint(p, horaire, l, h)).ToList()).ToList();

    public override void Dessiner(DrawingContext g)
    {
        var pen = new Pen(new SolidColorBrush(Couleur), Epaisseur)
        {
            LineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        foreach (List<Point> t in Traits)
        {
            // A polyline of one point draws nothing, so a single click is drawn as a filled dot
            // the width of the pen.
            if (t.Count == 1)
            {
                g.DrawEllipse(new SolidColorBrush(Couleur), null, t[0], Epaisseur / 2, Epaisseur / 2);
                continue;
            }
            var geo = new StreamGeometry();
            using (StreamGeometryContext ctx = geo.Open())
            {
                ctx.BeginFigure(t[0], false);
                for (int i = 1; i < t.Count; i++) ctx.LineTo(t[i]);
                ctx.EndFigure(false);
            }
            g.DrawGeometry(null, pen, geo);
        }
    }

    public override void Ecrire(XGraphics g)
    {
        var pen = new XPen(X(Couleur), Epaisseur) { LineCap = XLineCap.Round, LineJoin = XLineJoin.Round };
        foreach (List<Point> t in Traits)
        {
            if (t.Count == 1)
            {
                g.DrawEllipse(new XSolidBrush(X(Couleur)), t[0].X - Epaisseur / 2, t[0].Y - Epaisseur / 2,
                    Epaisseur, Epaisseur);
                continue;
            }
            g.DrawLines(pen, t.Select(p => new XPoint(p.X, p.Y)).ToArray());
        }
    }

    /// <summary>
    /// Every inner list is copied as well, so the two objects never share points.
    /// </summary>
    public override Objet Copie() => new ObjTrait { Couleur = Couleur, Epaisseur = Epaisseur, EstSignature = EstSignature, Traits = Traits.Select(t => t.ToList()).ToList() };
}

public enum Forme { Rectangle, Ellipse, Ligne, Fleche, Cacher, Blanc, Coche, Croix }

public sealed class ObjForme : Objet
{
    public Forme Sorte { get; set; }
    public Point A { get; set; }
    public Point B { get; set; }
    public double Epaisseur { get; set; } = 2;
    public bool Plein { get; set; }

    private bool EstTrait => Sorte is Forme.Ligne or Forme.Fleche;

    /// <summary>« Cacher » pose un voile noir, à l'écran comme dans le PDF de sortie.</summary>
    public bool EstCache => Sorte == Forme.Cacher;

    /// <summary>
    /// A horizontal or vertical line would have a frame of zero height or width. The margin, at
    /// least 3 points, gives it room for handles. Etirer maps A and B against the frames without it.
    /// </summary>
    public override Rect Cadre => new Rect(A, B).Normalize().Inflate(Marge);
    private double Marge => EstTrait ? Math.Max(Epaisseur * 2, 3) : 0;
    public override bool Toucher(Point p)
    {
        if (!EstTrait) return Cadre.Inflate(3).Contains(p);
        // Sur la ligne (ou assez près) plutôt que n'importe où dans son cadre rectangulaire.
        Point d = B - A;
        double l2 = d.X * d.X + d.Y * d.Y;
        // The projection is clamped to the segment so that points beyond the ends are measured
        // from A or B. The tolerance is at least 5 points.
        double t = l2 < 1e-9 ? 0 : Math.Clamp(((p.X - A.X) * d.X + (p.Y - A.Y) * d.Y) / l2, 0, 1);
        Point proj = A + d * t;
        Point dp = p - proj;
        return Math.Sqrt(dp.X * dp.X + dp.Y * dp.Y) <= Math.Max(5, Epaisseur);
    }
    public override void Deplacer(double dx, double dy) { A = new Point(A.X + dx, A.Y + dy); B = new Point(B.X + dx, B.Y + dy); }

    public override void Etirer(Rect nouveau)
    {
        // The margin stays the same: only the frame inside it is stretched.
        Rect ancien = Cadre.Deflate(Marge);
        nouveau = nouveau.Deflate(Marge);
        A = Ramener(A, ancien, nouveau);
        B = Ramener(B, ancien, nouveau);
    }

    public override void Tourner(bool horaire, double l, double h)
    {
        A = TournerPoint(A, horaire, l, h);
        B = TournerPoint(B, horaire, l, h);
    }

    private (Point Pointe, Point Aile1, Point Aile2) Pointe()
    {
        Point d = B - A;
        double longueur = Math.Sqrt(d.X * d.X + d.Y * d.Y);
        // For an arrow shorter than 0.01, all three points are B and the head shrinks to nothing.
        if (longueur < 0.01) return (B, B, B);
        Point u = d / longueur;
        Vector n = new Vector(-u.Y, u.X);
        // With a width of 2, the head is 8 long and its wings stand 4 each side of the shaft, 8
        // back from B.
        double taille = Math.Max(8, Epaisseur * 4);
        Point centre = B - u * taille;
        return (B, centre + n * taille * 0.5, centre - n * taille * 0.5);
    }

    public override void Dessiner(DrawingContext g)
    {
        Rect r = new Rect(A, B).Normalize();
        var brosse = new SolidColorBrush(Couleur);
        switch (Sorte)
        {
            // Cacher and Blanc ignore Couleur, Plein and Epaisseur. They are always a solid black
            // or white box.
            case Forme.Cacher:
                g.FillRectangle(Brushes.Black, r);
                return;
            case Forme.Blanc:
                g.FillRectangle(Brushes.White, r);
                return;
            case Forme.Rectangle:
                // An outline is deflated by half the pen width, so the stroke stays inside r and
                // covers the same area as the filled shape.
                g.DrawRectangle(Plein ? brosse : null, Plein ? null : new Pen(brosse, Epaisseur), Plein ? r : r.Deflate(Epaisseur / 2));
                return;
            case Forme.Ellipse:
                g.DrawEllipse(Plein ? brosse : null, Plein ? null : new Pen(brosse, Epaisseur), Plein ? r : r.Deflate(Epaisseur / 2));
                return;
        }
        // Ligne / Flèche : un trait, plus une pointe pleine pour la flèche.
        var pen = new Pen(brosse, Epaisseur) { LineCap = PenLineCap.Round };
        if (Sorte == Forme.Fleche)
        {
            var (pointe, aile1, aile2) = Pointe();
            Point d = B - A;
            double longueur = Math.Sqrt(d.X * d.X + d.Y * d.Y);
            // The shaft stops 0.8 of the head length short of B, which is 6.4 for a width of 2. It
            // ends inside the filled head, so its round cap never shows past the tip. Ecrire
            // repeats the same sum so the export matches.
            Point bout = longueur > 0.01 ? B - d / longueur * Math.Max(8, Epaisseur * 4) * 0.8 : B;
            g.DrawLine(pen, A, bout);                              // la tige s'arrête au pied de la pointe
            var pointeGeo = new StreamGeometry();
            // Une seule couleur (celle du trait) : sinon deux teintes presque
            // pareilles côte à côte empêchent de dire d'où commence la pointe.
            using (StreamGeometryContext ctx = pointeGeo.Open())
            {
                ctx.BeginFigure(pointe, true);
                ctx.LineTo(aile1);
                ctx.LineTo(aile2);
                ctx.EndFigure(true);
            }
            g.DrawGeometry(brosse, null, pointeGeo);
        }
        else
        {
            g.DrawLine(pen, A, B);
        }
    }

    public override void Ecrire(XGraphics g)
    {
        Rect r = new Rect(A, B).Normalize();
        XColor c = X(Couleur);
        switch (Sorte)
        {
            case Forme.Cacher:
                g.DrawRectangle(XBrushes.Black, r.X, r.Y, r.Width, r.Height);
                return;
            case Forme.Blanc:
                g.DrawRectangle(XBrushes.White, r.X, r.Y, r.Width, r.Height);       // pas de voile noir
                return;
            case Forme.Rectangle:
                if (Plein) g.DrawRectangle(new XSolidBrush(c), r.X, r.Y, r.Width, r.Height);
                else { Rect d = r.Deflate(Epaisseur / 2); g.DrawRectangle(new XPen(c, Epaisseur), d.X, d.Y, d.Width, d.Height); }
                break;
            case Forme.Ellipse:
                if (Plein) g.DrawEllipse(new XSolidBrush(c), r.X, r.Y, r.Width, r.Height);
                else { Rect d = r.Deflate(Epaisseur / 2); g.DrawEllipse(new XPen(c, Epaisseur), d.X, d.Y, d.Width, d.Height); }
                break;
            default:
                var pen = new XPen(c, Epaisseur) { LineCap = XLineCap.Round };
                if (Sorte == Forme.Fleche)
                {
                    var (pointe, aile1, aile2) = Pointe();
                    Point d = B - A;
                    double longueur = Math.Sqrt(d.X * d.X + d.Y * d.Y);
                    Point bout = longueur > 0.01 ? B - d / longueur * Math.Max(8, Epaisseur * 4) * 0.8 : B;
                    g.DrawLine(pen, A.X, A.Y, bout.X, bout.Y);
                    g.DrawPolygon(new XSolidBrush(c),
                        new[] { new XPoint(pointe.X, pointe.Y), new XPoint(aile1.X, aile1.Y), new XPoint(aile2.X, aile2.Y) },
                        XFillMode.Winding);
                }
                else
                {
                    g.DrawLine(pen, A.X, A.Y, B.X, B.Y);
                }
                break;
        }
    }

    public override Objet Copie() => (ObjForme)MemberwiseClone();
}
