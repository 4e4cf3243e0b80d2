/*
 * Modal Avalonia dialogs for drawing a signature, creating a new document and splitting pages.
 * Each async method builds its window with Dialogue.Fenetre and wires the buttons so that the
 * accept handler fills a local result and closes the window. It then awaits ShowDialog and returns
 * that result, which stays null when the user cancels or closes the window. The nested Pad control
 * collects strokes in pixel coordinates, and Signature rescales them into a 0–1 frame that
 * ApercuSignature draws back at any width. Separer relies on Plages to turn typed ranges into
 * zero-based page groups.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace PdfFacile;

/// <summary>
/// La fenêtre de signature : un marbre à ligne pointillée, un encrier de trois
/// couleurs, « Garder ». Le tracé revient recadré dans un cadre unitaire 0–1,
/// avec la couleur de l'encre.
/// </summary>
public static class Fenetres
{
    /// <summary>Ratio hauteur : largeur des traces.</summary>
    public const double RatioSignature = HauteurPad / LargeurPad;
    /// <summary>
    /// Pad size in device-independent pixels, so RatioSignature is 200/520 ≈ 0.385.
    /// </summary>
    const double LargeurPad = 520, HauteurPad = 200;

    /// <summary>
    /// The window stays open when "Garder" is clicked with nothing drawn. Each stroke comes back as
    /// a list of [x, y] pairs in 0–1, and the colour is the Color's string form.
    /// </summary>
    public static async Task<(List<List<double[]>> Traits, string Couleur)?>
        Signature(Window parent)
    {
        var w = Dialogue.Fenetre(parent, 580, L.T("signature.titre"));
        (List<List<double[]>>, string)? r = null;
        var pad = new Pad { Couleur = Color.Parse(Reglages.Actuel.CouleurSignature) };
        var effacer = Dialogue.Bouton(L.T("bouton.effacer"));
        // Deletes every stroke. The repaint request is needed because Traits changes without the
        // control noticing.
        effacer.Click += (_, _) => { pad.Traits.Clear(); pad.InvalidateVisual(); };
        var encrier = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Render paints every stroke with the single Pad.Couleur, so picking a pot also recolours
        // strokes already drawn.
        foreach (var c in new[] { "#000000", "#14286E", "#1F4FD1" })
        {
            var col = Color.Parse(c);
            var pot = new Button
            {
                Width = 26, Height = 26, CornerRadius = new(13),
                Background = new SolidColorBrush(col), Padding = new(0)
            };
            // col is declared inside the loop, so each pot's handler keeps its own colour.
            pot.Click += (_, _) => { pad.Couleur = col; pad.InvalidateVisual(); };
            encrier.Children.Add(pot);
        }
        var garder = Dialogue.Bouton(L.T("bouton.garderSignature"), true);
        var annuler = Dialogue.Bouton(L.T("bouton.annuler"));
        annuler.Click += (_, _) => w.Close();
        garder.Click += (_, _) =>
        {
            // If no non-empty stroke remains, the handler returns before Close, leaving the dialog
            // open with r still null.
            var traites = pad.Traits.Where(t => t.Count > 0).ToList();
            if (traites.Count == 0) return;
            // Cadre du tracé puis recadrage 0–1, proportions gardées et centré.
            var pts = traites.SelectMany(t => t).ToList();
            // The bounding box is floored at 10 px per side, which avoids dividing by zero for a
            // single dot or a perfectly straight line. The scale e is the largest factor that fits
            // the box inside 520×200. Example: x from 100 to 230 (l = 130) and y from 60 to 100 (h
            // = 40) give e = min(4, 5) = 4, then ox = 0 and oy = (200 − 160) / 2 = 20.
            double x0 = pts.Min(p => p.X), y0 = pts.Min(p => p.Y);
            double l = System.Math.Max(pts.Max(p => p.X) - x0, 10);
            double h = System.Math.Max(pts.Max(p => p.Y) - y0, 10);
            double e = System.Math.Min(LargeurPad / l, HauteurPad / h);
            double ox = (LargeurPad - l * e) / 2, oy = (HauteurPad - h * e) / 2;
            // Each point is shifted into the centred box and divided by the pad size. Continuing
            // the example, (100, 60) becomes [0, 0.1], and the values are rounded to four
            // decimals.
            var unit = traites.Select(t => t.Select(p => new[]
                {
                    System.Math.Round((ox + (p.X - x0) * e) / LargeurPad, 4),
                    System.Math.Round((oy + (p.Y - y0) * e) / HauteurPad, 4)
                }).ToList()).ToList();
            r = (unit, pad.Couleur.ToString());
            w.Close();
        };
        w.Content = new StackPanel
        {
            Margin = new(24, 18),
            Spacing = 12,
            Children =
            {
                Themes.Lier(new TextBlock { Text = L.T("signature.aide"), TextWrapping = TextWrapping.Wrap },
                    TextBlock.ForegroundProperty, "pf.Encre"),
                new Border
                {
                    Child = pad,
                    BorderThickness = new(1),
                    BorderBrush = Brushes.Gray,
                    HorizontalAlignment = HorizontalAlignment.Center
                },
                new DockPanel
                {
                    Children =
                    {
                        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { effacer, encrier } },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal, Spacing = 8,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Children = { annuler, garder }
                        }
                    }
                }
            }
        };
        // Returns only after the window closes, by which time a "Garder" click has already set r.
        await w.ShowDialog(parent);
        return r;
    }

    /// <summary>Aperçu Avalonia d'un tracé unitaire.</summary>
    public static Control ApercuSignature(List<List<double[]>> traits, Color couleur,
        double largeur)
    {
        // Height comes from RatioSignature so unit coordinates keep the pad's proportions at any
        // width. Strokes with fewer than two points are skipped here, unlike in Pad.Render.
        double hauteur = largeur * RatioSignature;
        var c = new Canvas { Width = largeur, Height = hauteur };
        foreach (var t in traits)
            if (t.Count >= 2)
                c.Children.Add(new Polyline
                {
                    Points = t.Select(p => new Point(p[0] * largeur, p[1] * hauteur)).ToList(),
                    Stroke = new SolidColorBrush(couleur), StrokeThickness = 1.6,
                    StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round
                });
        return c;
    }

    /// <summary>Surface de signature : tracé libre et captures de souris d'Avalonia.</summary>
    sealed class Pad : Control
    {
        /// <summary>
        /// Strokes in pad-local pixels, read and cleared directly by the Signature dialog.
        /// </summary>
        public readonly List<List<Point>> Traits = new();
        public Color Couleur = Color.Parse("#14286E");
        /// <summary>
        /// Stroke being drawn; it is non-null only between a press and its release, and moves are
        /// ignored otherwise.
        /// </summary>
        List<Point>? courant;

        public Pad() { Width = LargeurPad; Height = HauteurPad; Cursor = new(StandardCursorType.Cross); }

        public override void Render(DrawingContext g)
        {
            // The white background is filled on every render, whether or not strokes exist.
            g.FillRectangle(Brushes.White, new Rect(Bounds.Size));
            var ligne = new Pen(new SolidColorBrush(Color.FromArgb(70, 0, 0, 0)),
                dashStyle: new DashStyle(new double[] { 4, 4 }, 0));
            // Dashed guide line for signing on. It is drawn only and is never added to Traits or
            // the output.
            g.DrawLine(ligne, new(30, 144), new(490, 144));
            var stylo = new Pen(new SolidColorBrush(Couleur), 2.6,
                lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
            foreach (var t in Traits)
            {
                // A stroke of one point, a click without movement, is shown as a small dot because
                // a line needs two points.
                if (t.Count == 1)
                    g.DrawEllipse(new SolidColorBrush(Couleur), null, t[0], 1.3, 1.3);
                else
                    for (int i = 1; i < t.Count; i++) g.DrawLine(stylo, t[i - 1], t[i]);
            }
        }
        protected override void OnPointerPressed(Avalonia.Input.PointerPressedEventArgs e)
        {
            // Every press starts a new stroke seeded with the press position. Capturing the
            // pointer keeps move and release events arriving even when the pointer leaves the pad.
            courant = new() { e.GetPosition(this) };
            Traits.Add(courant);
            e.Pointer.Capture(this);
            InvalidateVisual();
        }
        protected override void OnPointerMoved(Avalonia.Input.PointerEventArgs e)
        {
            if (courant == null) return;
            var p = e.GetPosition(this);
            // Points are clamped to the pad, so a captured drag past the edge runs along the
            // border instead.
            p = new Point(System.Math.Clamp(p.X, 0, LargeurPad), System.Math.Clamp(p.Y, 0, HauteurPad));
            var d = p - courant[^1];
            // Moves whose squared distance from the last point is under 2 are dropped. A step of
            // (1, 1) is kept, but (1, 0) is discarded.
            if (d.X * d.X + d.Y * d.Y < 2) return;
            courant.Add(p);
            InvalidateVisual();
        }
        protected override void OnPointerReleased(Avalonia.Input.PointerReleasedEventArgs e)
        {
            // Ends the stroke and releases the capture taken on press.
            courant = null;
            e.Pointer.Capture(null);
        }
    }

    // Nouveau document : format, orientation et nombre de pages.
    public static async Task<(double, double, int)?> Nouveau(Window parent)
    {
        // The result is (width, height, page count), with sizes in PDF points of 1/72 inch.
        var w = Dialogue.Fenetre(parent, 400, L.T("nouveau.titre"));
        (double, double, int)? r = null;

        var formats = new[]
        {
            ("format.lettre", 612.0, 792.0), ("format.a4", 595.28, 841.89),
            ("format.legal", 612.0, 1008.0), ("format.a5", 419.53, 595.28)
        };
        var format = new ComboBox
        {
            ItemsSource = formats.Select(f => L.T(f.Item1)).ToList(),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Preselects the saved format. An unknown value makes FindIndex return −1, which Max turns
        // into the first entry.
        format.SelectedIndex = System.Math.Max(0, System.Array.FindIndex(formats,
            f => f.Item1 == "format." + Reglages.Actuel.FormatPage));

        var portrait = new RadioButton { Content = L.T("nouveau.portrait"), IsChecked = true, GroupName = "o" };
        var paysage = new RadioButton { Content = L.T("nouveau.paysage"), GroupName = "o" };
        var nombre = new NumericUpDown
        {
            Minimum = 1, Maximum = 500, Value = 1, Increment = 1, FormatString = "0",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var creer = Dialogue.Bouton(L.T("bouton.creer"), true);
        var annuler = Dialogue.Bouton(L.T("bouton.annuler"));
        annuler.Click += (_, _) => w.Close();
        creer.Click += (_, _) =>
        {
            var f = formats[System.Math.Max(0, format.SelectedIndex)];
            // Stores only the part after "format.", such as "a4", which is the form the lookup
            // above expects.
            Reglages.Actuel.FormatPage = f.Item1["format.".Length..];
            Reglages.Actuel.Enregistrer();
            // Landscape swaps width and height. An empty count falls back to 1 page.
            r = paysage.IsChecked == true
                ? (f.Item3, f.Item2, (int)nombre.Value.GetValueOrDefault(1))
                : (f.Item2, f.Item3, (int)nombre.Value.GetValueOrDefault(1));
            w.Close();
        };
        w.Content = new StackPanel
        {
            Margin = new(24, 18),
            Spacing = 4,
            Children =
            {
                Libelle(L.T("nouveau.format")),
                format,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 18, Margin = new(0, 6, 0, 0),
                    Children = { portrait, paysage }
                },
                Libelle(L.T("nouveau.nombre")),
                nombre,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new(0, 16, 0, 0),
                    Children = { annuler, creer }
                }
            }
        };
        await w.ShowDialog(parent);
        return r;
    }

    // Séparer : par pages, par groupes de n pages, ou par plages (1-3, 4-10, 11).
    public static async Task<List<List<int>>?> Separer(Window parent, int pages)
    {
        // The result is a list of groups of zero-based page indices.
        var w = Dialogue.Fenetre(parent, 460, L.T("separer.titre"));
        List<List<int>>? r = null;

        var une = new RadioButton
        { Content = L.T("separer.une"), IsChecked = true, GroupName = "s" };
        var groupesRb = new RadioButton { Content = L.T("separer.groupes"), GroupName = "s" };
        // The default group size is 2, or 1 when the document has a single page.
        var n = new NumericUpDown
        {
            Minimum = 1, Maximum = System.Math.Max(1, pages),
            Value = System.Math.Min(2, System.Math.Max(1, pages)), Increment = 1, FormatString = "0",
            Width = 120
        };
        var plages = new RadioButton { Content = L.T("separer.plages"), GroupName = "s" };
        var texte = new TextBox { Watermark = "1-3, 4-10, 11", Margin = new(28, 0, 0, 0) };
        var erreur = new TextBlock
        {
            Foreground = Themes.PinceauAccent, IsVisible = false, TextWrapping = TextWrapping.Wrap
        };
        // Focusing the text or the number selects its radio button, so typing alone chooses that
        // mode.
        texte.GotFocus += (_, _) => plages.IsChecked = true;
        n.GotFocus += (_, _) => groupesRb.IsChecked = true;
        var ok = Dialogue.Bouton(L.T("bouton.separer"), true);
        var annuler = Dialogue.Bouton(L.T("bouton.annuler"));
        annuler.Click += (_, _) => w.Close();
        ok.Click += (_, _) =>
        {
            // One group per page. With zero pages this yields an empty list rather than null.
            if (une.IsChecked == true)
                r = Enumerable.Range(0, pages).Select(i => new List<int> { i }).ToList();
            else if (groupesRb.IsChecked == true)
            {
                int taille = (int)n.Value.GetValueOrDefault(1);
                // Consecutive indices share a group when integer division by the size matches.
                // Example: 7 pages in groups of 3 give [0, 1, 2], [3, 4, 5] and [6].
                r = Enumerable.Range(0, pages).GroupBy(i => i / taille)
                    .Select(g => g.ToList()).ToList();
            }
            else if ((r = Plages(texte.Text, pages)) == null)
            {
                erreur.Text = L.F("separer.erreur", pages);
                erreur.IsVisible = true;
                return;
            }
            w.Close();
        };
        w.Content = new StackPanel
        {
            Margin = new(24, 18),
            Spacing = 8,
            Children =
            {
                Themes.Lier(new TextBlock { Text = L.F("separer.aide", pages), TextWrapping = TextWrapping.Wrap },
                    TextBlock.ForegroundProperty, "pf.Encre"),
                une,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 10,
                    Children = { groupesRb, n }
                },
                plages, texte, erreur,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new(0, 10, 0, 0),
                    Children = { annuler, ok }
                }
            }
        };
        await w.ShowDialog(parent);
        return r;
    }

    // "1-3, 4-10, 11" → [[0,1,2],[3..9],[10]] ; null si invalide ou hors limites
    public static List<List<int>>? Plages(string texte, int pages)
    {
        // Commas, semicolons and spaces all separate blocks, so a range must be written without
        // inner spaces.
        var r = new List<List<int>>();
        foreach (var bloc in (texte ?? "").Split(new[] { ',', ';', ' ' },
            System.StringSplitOptions.RemoveEmptyEntries))
        {
            // A hyphen or an en dash marks a range, and the pieces are trimmed.
            var p = bloc.Split(new[] { '-', '–' }, System.StringSplitOptions.TrimEntries);
            // Input is one-based and output zero-based. "4-10" becomes Range(3, 7), which is
            // indices 3 to 9. Overlapping or repeated blocks are kept as written.
            if (p.Length == 1 && int.TryParse(p[0], out int seule)
                && seule >= 1 && seule <= pages)
                r.Add(new List<int> { seule - 1 });
            else if (p.Length == 2 && int.TryParse(p[0], out int de)
                && int.TryParse(p[1], out int a) && de >= 1 && a >= de && a <= pages)
                r.Add(Enumerable.Range(de - 1, a - de + 1).ToList());
            else return null;
        }
        // Empty or blank text produces no blocks and is treated as invalid.
        return r.Count > 0 ? r : null;
    }

    public static Task Raccourcis(Window parent) => Dialogue.Info(parent, L.T("aide.raccourcis"));

    /// <summary>
    /// Info box whose text is formatted with Program.Version.
    /// </summary>
    public static Task APropos(Window parent) => Dialogue.Info(parent, L.F("aide.apropos", Program.Version));

    /// <summary>
    /// Field label with theme-bound "pf.Doux" foreground and small vertical margins.
    /// </summary>
    internal static TextBlock Libelle(string t) => Themes.Lier(new TextBlock
    {
        Text = t, Margin = new(0, 6, 0, 2)
    }, TextBlock.ForegroundProperty, "pf.Doux");
}
