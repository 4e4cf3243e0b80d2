/*
 * Shows one PDF page as a Canvas whose child Surface paints through Dessiner: a bitmap rendered on
 * a background task at zoom times display scaling, then search hits, form-field zones, page
 * objects, the gesture preview and selection handles. Objects live in page units, and the screen
 * position is the page position times E. Pointer handlers store the current drag in geste: the
 * press starts it, moves update the preview or the selected object, and the release commits
 * through Ajouter or ApresChangement. Every change first takes an undo snapshot with
 * Doc.Memoriser. Text editing places a TextBox over the page, and TerminerEdition writes its
 * result back into the page's object list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace PdfFacile;

/// <summary>
/// Une page dans le ruban de la vue d’ensemble. Le rendu se fait en
/// arrière-plan pendant que l’interface reste fluide.
/// </summary>
public sealed class VuePage : Canvas
{
    /// <summary>
    /// The owning window supplies zoom, document, tool settings, selection and the generation
    /// counter, so this view always reads their current values.
    /// </summary>
    private readonly FenetrePrincipale f;
    public int Index { get; set; }
    /// <summary>
    /// Last rendered bitmap, the pixels-per-unit scale it was made at, and the window generation it
    /// belongs to (-1 for none); enCours blocks a second render while one runs.
    /// </summary>
    private WriteableBitmap? image;
    private double echelleImage;
    private int generationImage = -1;
    private bool enCours;

    /// <summary>
    /// The drawing layer, added first so that a text box added later sits above it.
    /// </summary>
    private readonly Surface surface;

    public VuePage(FenetrePrincipale f, int index)
    {
        this.f = f;
        Index = index;
        Background = Brushes.White;
        ClipToBounds = true;
        Cursor = new Cursor(StandardCursorType.Arrow);
        // Hit testing is off so that pointer events reach this Canvas and its handlers.
        surface = new Surface(this) { IsHitTestVisible = false };
        Children.Add(surface);
    }

    private double E => f.Echelle;
    private DocumentPdf? Doc => f.Doc;
    /// <summary>
    /// Live list of this page's objects: adding or removing here changes the document directly, and
    /// its order is the drawing order. The null-forgiving access means callers check Doc first.
    /// </summary>
    private List<Objet> Objets => Doc!.Objets[Index];

    /// <summary>
    /// Sizes the control and surface to page size times zoom, rounded to whole pixels; e.g. a
    /// 612×792 page at E=1.25 becomes 765×990.
    /// </summary>
    public void Dimensionner()
    {
        var (l, h) = Doc!.Taille(Index);
        Width = Math.Round(l * E);
        Height = Math.Round(h * E);
        surface.Width = Width;
        surface.Height = Height;
        // Goes through the hiding InvalidateVisual so the surface repaints too.
        InvalidateVisual();
    }

    public void Liberer()
    {
        image?.Dispose();
        image = null;
        // With image null, the next Demander renders again.
        generationImage = -1;
    }

    /// <summary>
    /// Starts a background render unless one is running or the current bitmap already matches the
    /// generation and the wanted scale. The wanted scale is zoom times RenderScaling; e.g. E=1.5 on
    /// a 2× display gives 3 pixels per page unit.
    /// </summary>
    public void Demander()
    {
        if (enCours || Doc == null) return;
        double dpi = (VisualRoot as TopLevel)?.RenderScaling ?? 1;
        double voulu = E * dpi;
        // Scales are compared with a 0.001 tolerance rather than exact equality.
        if (image != null && generationImage == f.Generation
            && Math.Abs(echelleImage - voulu) < 0.001) return;
        enCours = true;
        var doc = Doc;
        int gen = f.Generation, index = Index;
        var (largeur, hauteur) = doc.Taille(index);
        // Math.Max keeps at least one pixel per side, even for a zero-size page.
        int w = Math.Max(1, (int)Math.Round(largeur * voulu));
        int h = Math.Max(1, (int)Math.Round(hauteur * voulu));
        // plafond de pixels : évite le crash quand un PDF déclare une taille folle
        double borne = Math.Min(1.0, Math.Sqrt(40_000_000.0 / ((long)w * h)));
        w = Math.Max(1, (int)(w * borne));
        h = Math.Max(1, (int)(h * borne));
        // Only values copied into locals (doc, gen, index, w, h) are used by the worker, so a
        // later zoom, reload or reassigned Index cannot change the size or page being drawn
        // mid-render.
        Task.Run(() =>
        {
            byte[]? px = null;
            // The generation is checked again before the costly draw, so a render that is already
            // stale is skipped; an exception leaves px null, which the UI callback treats as no
            // result.
            try { if (gen == f.Generation && index < doc.Pages) px = doc.Rendu.Dessiner(index, w, h); } catch { }
            // Bitmap and fields belong to the UI thread, so the result is handled there; enCours
            // is cleared first so a retry can start.
            Dispatcher.UIThread.Post(() =>
            {
                enCours = false;
                // A changed generation triggers a fresh request; a changed Index alone only drops
                // the result.
                if (px == null || gen != f.Generation || index != Index) { if (gen != f.Generation) Demander(); return; }
                // At 96 DPI the bitmap size in device-independent units equals its pixel size;
                // Dessiner stretches it to the page anyway.
                var bmp = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
                using (var lk = bmp.Lock())
                    System.Runtime.InteropServices.Marshal.Copy(px, 0, lk.Address, Math.Min(px.Length, lk.RowBytes * h));
                // The old bitmap is disposed only once its replacement exists, so there is always
                // something to draw.
                image?.Dispose();
                image = bmp; echelleImage = voulu; generationImage = gen;
                InvalidateVisual();
            }, DispatcherPriority.Background);
        });
    }

    /// <summary>
    /// Declared with new, so only calls made through a VuePage reference also repaint the surface;
    /// calls through a base-type reference skip it.
    /// </summary>
    public new void InvalidateVisual()
    {
        surface?.InvalidateVisual();
        base.InvalidateVisual();
    }

    /// <summary>Dessin de l’image et des objets, à l’échelle de la vue.</summary>
    private void Dessiner(DrawingContext g)
    {
        var zone = new Rect(Bounds.Size);
        g.FillRectangle(Brushes.White, zone);
        // The whole bitmap is stretched over the page, so a capped or older-scale image still
        // fills it until the new render arrives.
        if (image != null) g.DrawImage(image, new Rect(image.Size), zone);
        if (Doc == null || Index >= Doc.Objets.Count) return;
        // Highlights and objects are drawn in page units under this scale; the selection frame
        // comes after the pop, in screen units, so its line width and handle size stay fixed at
        // any zoom.
        using (g.PushTransform(Matrix.CreateScale(E, E)))
        {
            // recherche
            foreach (var (page, rects, courant) in f.Trouves())
            {
                if (page != Index) continue;
                foreach (var r in rects)
                    g.FillRectangle(new SolidColorBrush(courant ? Color.FromArgb(150, 255, 140, 0)
                        : Color.FromArgb(80, 255, 190, 0), 1),
                        r);
            }
            foreach (var z in f.ZonesChamps(Index))
                g.FillRectangle(new SolidColorBrush(Color.FromArgb(28, 30, 90, 220), 1), z);
            foreach (var o in Objets)
                if (!ReferenceEquals(o, enEdition)) o.Dessiner(g);
            apercu?.Dessiner(g);
        }
        var s = f.Selection;
        // The Contains check keeps the frame off when the selection is not on this page's list.
        if (s != null && f.SelectionPage == Index && Objets.Contains(s)
            && !ReferenceEquals(s, enEdition))
        {
            // The frame is inflated by 3 screen pixels; the press and cursor hit tests use the
            // same inflated rectangle, so handles are grabbed where they are drawn.
            var r = Ecran(s.Cadre).Inflate(3);
            g.DrawRectangle(null,
                new Pen(Themes.PinceauAccent, 1.2,
                    new DashStyle(new[] { 4.0, 3.0 }, 0)), r);
            // Handles are 9×9 squares centred on the frame's corners.
            if (s.PeutEtirer)
                foreach (var pt in Coins(r))
                    g.DrawRectangle(Brushes.White, new Pen(Themes.PinceauAccent, 1.2),
                        new Rect(pt.X - 4.5, pt.Y - 4.5, 9, 9));
        }
        // Set only while a highlight drag finds no text, showing the rectangle that the release
        // will use.
        if (zoneSurligneur != null)
            g.DrawRectangle(null,
                new Pen(Themes.PinceauAccent, 1,
                    new DashStyle(new[] { 3.0, 3.0 }, 0)), Ecran(zoneSurligneur.Value));
    }

    private Rect Ecran(Rect r) => new(r.X * E, r.Y * E, r.Width * E, r.Height * E);
    /// <summary>
    /// Corners run top-left, top-right, bottom-right, bottom-left, so (i+2)%4 is the opposite
    /// corner and even indices are the top-left/bottom-right diagonal.
    /// </summary>
    private static Point[] Coins(Rect c) =>
        new[] { c.TopLeft, c.TopRight, c.BottomRight, c.BottomLeft };

    /// <summary>
    /// The drag in progress between press and release; Aucun means moves only update the cursor.
    /// </summary>
    private enum Geste { Aucun, Deplacer, Etirer, Surligner, Dessin, Forme }
    private Geste geste = Geste.Aucun;
    /// <summary>
    /// Press point and last applied point, both in page units.
    /// </summary>
    private Point depart, dernier;
    private Objet? apercu;
    private Rect? zoneSurligneur;
    private int coin;
    /// <summary>
    /// Object frame when a stretch begins; the new frame is always built from it, not from the
    /// frame changed by earlier moves.
    /// </summary>
    private Rect cadreDepart;
    /// <summary>
    /// Whether this drag has already taken its undo snapshot, so one gesture makes at most one
    /// entry.
    /// </summary>
    private bool memorise;
    private TextBox? boite;
    private ObjTexte? enEdition;
    public ObjTexte? EnEdition => enEdition;
    /// <summary>
    /// True when the edited text is not yet in Objets and is added only on commit.
    /// </summary>
    private bool nouveau;

    private Point Page(PointerEventArgs e)
    {
        var p = e.GetPosition(this);
        // Pointer position divided by zoom gives page units.
        return new(p.X / E, p.Y / E);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (Doc == null) return;
        var point = e.GetCurrentPoint(this);
        // A right press opens the object menu; other non-left buttons do nothing.
        if (!point.Properties.IsLeftButtonPressed)
        {
            if (point.Properties.IsRightButtonPressed) MenuObjet(e);
            return;
        }
        // A press during text editing only commits the edit and is consumed.
        if (enEdition != null) { TerminerEdition(); e.Handled = true; return; }
        f.PageActive(Index);
        var p = Page(e);
        depart = dernier = p;
        memorise = false;
        // Read-only documents still allow the selection tool, so objects and form fields can be
        // picked without editing; handles and moves are left to modifiable documents.
        bool verrouille = !Doc.Modifiable && f.Outil != Outil.Selection;
        if (verrouille)
        {
            f.MessageLectureSeule();
            return;
        }
        switch (f.Outil)
        {
            case Outil.Selection:
            {
                // poignée d’étirement du cadre ?
                var sel = f.Selection;
                if (sel != null && f.SelectionPage == Index && sel.PeutEtirer && Doc.Modifiable)
                {
                    var cadre = Ecran(sel.Cadre).Inflate(3);
                    var pe = e.GetPosition(this);
                    var coins = Coins(cadre);
                    for (int i = 0; i < 4; i++)
                        if (Math.Abs(pe.X - coins[i].X) <= 7 && Math.Abs(pe.Y - coins[i].Y) <= 7)
                        {
                            geste = Geste.Etirer; coin = i; cadreDepart = sel.Cadre;
                            // Capturing the pointer keeps moves and the release coming even
                            // outside the page.
                            e.Pointer.Capture(this); return;
                        }
                }
                // LastOrDefault picks the topmost object, since later ones are drawn over earlier
                // ones.
                var touche = Objets.LastOrDefault(o => o.Toucher(p));
                if (touche != null)
                {
                    f.Choisir(touche, Index, true);
                    // Lecture seule : l'objet est choisi, pas déplacé ni modifié.
                    if (!Doc.Modifiable) break;
                    // A double click on text opens the editor instead of starting a move.
                    if (e.ClickCount == 2 && touche is ObjTexte t) { Editer(t); return; }
                    geste = Geste.Deplacer; e.Pointer.Capture(this);
                }
                else
                {
                    // An empty spot clears the selection, then gives form fields a chance at the
                    // point.
                    f.Choisir(null, -1, true);
                    // aucun dessin : une zone de champ de formulaire ?
                    f.ChampClique(Index, p);
                }
                break;
            }
            case Outil.Texte:
            {
                // The text tool edits the topmost text under the point, or creates one there.
                var existant = Objets.OfType<ObjTexte>().LastOrDefault(o => o.Toucher(p));
                if (existant != null) { f.Choisir(existant, Index, true); Editer(existant); }
                else NouveauTexte(p);
                break;
            }
            case Outil.Surligner:
                geste = Geste.Surligner;
                // The preview is not in Objets; only the release adds it.
                apercu = new ObjSurligneur { Couleur = f.CouleurOutil };
                e.Pointer.Capture(this);
                break;
            case Outil.Dessin:
                geste = Geste.Dessin;
                apercu = new ObjTrait { Couleur = f.CouleurOutil, Epaisseur = f.EpaisseurOutil,
                    Traits = new() { new() { p } } };
                e.Pointer.Capture(this);
                InvalidateVisual();
                break;
            case Outil.Rectangle: case Outil.Ellipse: case Outil.Ligne:
            case Outil.Fleche:
            case Outil.Blanc: case Outil.Cacher:
            {
                geste = Geste.Forme;
                // Maps the tool to a shape kind; only Outil.Cacher is left for the final branch.
                var sorte = f.Outil == Outil.Rectangle ? Forme.Rectangle
                    : f.Outil == Outil.Ellipse ? Forme.Ellipse
                    : f.Outil == Outil.Ligne ? Forme.Ligne
                    : f.Outil == Outil.Fleche ? Forme.Fleche
                    : f.Outil == Outil.Blanc ? Forme.Blanc : Forme.Cacher;
                // Both ends start at the press point, and moves update only B.
                apercu = new ObjForme
                {
                    Sorte = sorte, A = p, B = p,
                    Couleur = f.CouleurOutil, Epaisseur = f.EpaisseurOutil,
                    Plein = f.PleinOutil,
                };
                e.Pointer.Capture(this);
                break;
            }
            case Outil.Image:
                f.PoserImage(Index, p);
                break;
            case Outil.Signature:
                f.PoserSignature(Index, p);
                break;
        }
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (Doc == null) return;
        var p = Page(e);
        if (geste == Geste.Aucun) { MettreCurseur(p, e); return; }
        var s = f.Selection;
        switch (geste)
        {
            case Geste.Deplacer:
                if (s == null) break;
                // un simple appui sans déplacement ne marque rien comme modifié
                if (!memorise)
                {
                    // Nothing moves until the pointer has travelled 3 screen pixels, so a plain
                    // click leaves no undo entry.
                    if (Distance(p, depart) * E < 3) return;
                    f.Doc!.Memoriser(); memorise = true;
                }
                // The offset is applied since the last move, not since the press, so each call
                // moves only by the new delta.
                s.Deplacer(p.X - dernier.X, p.Y - dernier.Y);
                dernier = p;
                break;
            case Geste.Etirer:
                if (s == null) break;
                if (!memorise) { f.Doc!.Memoriser(); memorise = true; }
                // The anchor is the corner opposite the grabbed one: grabbing top-left (0) anchors
                // bottom-right (2).
                var ancre = Coins(cadreDepart)[(coin + 2) % 4];
                // Normalize lets a drag past the anchor flip the frame instead of giving it a
                // negative size.
                var cible = new Rect(ancre, p).Normalize();
                // image ou signature : proportions conservées ; Maj inverse ce choix
                bool proportions = s is ObjImage || (s is ObjTrait t0 && t0.EstSignature);
                // Shift reverses the default: images and signatures keep proportions unless Shift
                // is held, other objects only with Shift. Example: a 200×100 frame (ratio 2)
                // dragged to 150×100 becomes 200×100.
                if (proportions != e.KeyModifiers.HasFlag(KeyModifiers.Shift) && cadreDepart.Height > 0.01)
                {
                    double ratio = cadreDepart.Width / cadreDepart.Height;
                    double largeur = Math.Max(cible.Width, cible.Height * ratio);
                    double hauteur = largeur / ratio;
                    // The kept-ratio frame sits on the side of the anchor where the pointer is.
                    double x = p.X < ancre.X ? ancre.X - largeur : ancre.X;
                    double y = p.Y < ancre.Y ? ancre.Y - hauteur : ancre.Y;
                    cible = new Rect(x, y, largeur, hauteur);
                }
                // Frames 2 units or smaller on either side are ignored, so an object cannot
                // collapse.
                if (cible.Width > 2 && cible.Height > 2) s.Etirer(cible);
                break;
            case Geste.Surligner:
                // Zones returns null when either end is away from text; the preview then has no
                // zones and the dashed rectangle shows the drag instead.
                var z = Zones(depart, p);
                ((ObjSurligneur)apercu!).Zones = z ?? new List<Rect>();
                zoneSurligneur = z == null ? new Rect(depart, p).Normalize() : null;
                break;
            case Geste.Dessin:
                var trait = ((ObjTrait)apercu!).Traits[0];
                // A point is added only after 1.5 screen pixels of travel, which thins the stroke.
                if (Distance(p, trait[^1]) * E >= 1.5) trait.Add(p);
                break;
            case Geste.Forme:
                var fo = (ObjForme)apercu!;
                var arrivee = p;
                if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                {
                    // contrainte : angles droits pour les lignes, carré/cercle
                    var v = p - depart;
                    bool estLigne = fo.Sorte == Forme.Ligne || fo.Sorte == Forme.Fleche;
                    if (estLigne)
                    {
                        // Snaps the angle to the nearest multiple of 45°; e.g. v=(10,3):
                        // atan2≈0.29 rad, /0.785≈0.37, rounds to 0, so a horizontal line of length
                        // ≈10.44.
                        double a = Math.Round(Math.Atan2(v.Y, v.X) / (Math.PI / 4)) * (Math.PI / 4);
                        double l = Math.Sqrt(v.X * v.X + v.Y * v.Y);
                        arrivee = depart + new Vector(Math.Cos(a), Math.Sin(a)) * l;
                    }
                    else
                    {
                        // Both sides take the larger component and keep their signs: v=(10,-4)
                        // becomes (10,-10); a zero component stays zero.
                        double cote = Math.Max(Math.Abs(v.X), Math.Abs(v.Y));
                        arrivee = depart + new Vector(Math.Sign(v.X) * cote, Math.Sign(v.Y) * cote);
                    }
                }
                fo.B = arrivee;
                break;
        }
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (geste == Geste.Aucun) return;
        var g = geste;
        geste = Geste.Aucun;
        e.Pointer.Capture(null);
        var p = Page(e);
        switch (g)
        {
            case Geste.Surligner:
                var surligneur = (ObjSurligneur)apercu!;
                // Without text zones the dragged rectangle is used if both sides exceed 4 screen
                // pixels; otherwise the highlight is dropped.
                if (surligneur.Zones.Count == 0)
                {
                    var r = new Rect(depart, p).Normalize();
                    if (r.Width * E > 4 && r.Height * E > 4) surligneur.Zones = new() { r };
                }
                if (surligneur.Zones.Count > 0) Ajouter(surligneur);
                break;
            case Geste.Dessin:
                // A freehand stroke is always added, even one made of a single point.
                Ajouter(apercu!);
                break;
            case Geste.Forme:
            {
                var fo = (ObjForme)apercu!;
                var v = fo.B - fo.A;
                // Shapes need more than 3 screen pixels of drag; lines need it on one axis only,
                // other shapes on both. A 50×1 pixel drag keeps a line but discards a rectangle.
                if (Math.Abs(v.X) * E > 3 || Math.Abs(v.Y) * E > 3)
                {
                    bool estLigne = fo.Sorte == Forme.Ligne || fo.Sorte == Forme.Fleche;
                    if (estLigne || (Math.Abs(v.X) * E >= 3 && Math.Abs(v.Y) * E >= 3))
                        Ajouter(fo);
                }
                break;
            }
            case Geste.Deplacer:
            case Geste.Etirer:
                // A click that moved nothing took no snapshot and reports no change.
                if (memorise) f.ApresChangement(false);
                break;
        }
        // An added preview now lives in Objets; this only drops the view's reference.
        apercu = null;
        zoneSurligneur = null;
        InvalidateVisual();
    }

    /// <summary>Ajoute un objet à la page (avec annulation).</summary>
    private void Ajouter(Objet o)
    {
        // The snapshot comes before the Add, so undo returns to the page without the object.
        Doc!.Memoriser();
        Objets.Add(o);
        f.Choisir(o, Index, false);
        f.ApresChangement(false);
    }

    private static double Distance(Point a, Point b)
    {
        var d = a - b;
        return Math.Sqrt(d.X * d.X + d.Y * d.Y);
    }

    /// <summary>Curseur adapté à l’outil et à la position (coin d’étirement).</summary>
    private void MettreCurseur(Point p, PointerEventArgs e)
    {
        // The highlight tool shows an I-beam over letters (with a 1-unit margin) and a cross
        // elsewhere.
        var type = f.Outil switch
        {
            Outil.Texte => StandardCursorType.Ibeam,
            Outil.Selection => StandardCursorType.Arrow,
            // I-beam en survol du texte, croix au-dessus du vide
            Outil.Surligner => Doc!.Texte(Index).Any(l =>
            {
                var r = new Rect(l.X, l.Y, l.L, l.H).Inflate(1);
                return r.Contains(p);
            }) ? StandardCursorType.Ibeam : StandardCursorType.Cross,
            Outil.Image or Outil.Signature => StandardCursorType.Hand,
            _ => StandardCursorType.Cross,
        };
        // Under the selection tool, corner handles take priority, then objects (move cursor), then
        // form fields (hand), since each later test runs only while the type is still Arrow.
        if (f.Outil == Outil.Selection)
        {
            var s = f.Selection;
            if (s != null && f.SelectionPage == Index && s.PeutEtirer)
            {
                var pe = e.GetPosition(this);
                var pts = Coins(Ecran(s.Cadre).Inflate(3));
                for (int i = 0; i < 4; i++)
                    if (Math.Abs(pe.X - pts[i].X) <= 7 && Math.Abs(pe.Y - pts[i].Y) <= 7)
                    { type = i % 2 == 0 ? StandardCursorType.TopLeftCorner : StandardCursorType.TopRightCorner; break; }
            }
            if (type == StandardCursorType.Arrow
                && Objets.Any(o => o.Toucher(p))) type = StandardCursorType.SizeAll;
            // main ouverte sur un champ de formulaire
            else if (type == StandardCursorType.Arrow
                && f.ZonesChamps(Index).Any(z => z.Contains(p)))
                type = StandardCursorType.Hand;
        }
        // The cursor is replaced only when the comparison finds a change, not on every move.
        if (Cursor?.ToString() != type.ToString()) Cursor = new Cursor(type);
    }

    /// <summary>Menu contextuel d’un objet (clic droit).</summary>
    private void MenuObjet(PointerPressedEventArgs e)
    {
        var p = Page(e);
        // The same topmost pick as a left click; the menu opens only over an object.
        var o = Objets.LastOrDefault(x => x.Toucher(p));
        if (o == null) return;
        f.Choisir(o, Index, true);
        var menu = new ContextMenu();
        var supprimer = new MenuItem { Header = L.T("menu.supprimerObjet") };
        supprimer.Click += (_, _) => f.SupprimerSelection();
        var premier = new MenuItem { Header = L.T("menu.premierPlan") };
        // Moving the object to the end draws it last (front); inserting at 0 draws it first
        // (back); both take an undo snapshot.
        premier.Click += (_, _) => { Doc!.Memoriser(); Objets.Remove(o); Objets.Add(o); f.ApresChangement(false); };
        var arriere = new MenuItem { Header = L.T("menu.arrierePlan") };
        arriere.Click += (_, _) => { Doc!.Memoriser(); Objets.Remove(o); Objets.Insert(0, o); f.ApresChangement(false); };
        var copier = new MenuItem { Header = L.T("menu.copier") };
        copier.Click += (_, _) => f.CopierSelection();
        // Text objects get an edit entry, placed first in the menu.
        if (o is ObjTexte ot)
        {
            var modifier = new MenuItem { Header = L.T("menu.modifierTexte") };
            modifier.Click += (_, _) => Editer(ot);
            menu.Items.Add(modifier);
        }

        menu.Items.Add(copier);
        menu.Items.Add(premier);
        menu.Items.Add(arriere);
        menu.Items.Add(new Separator());
        menu.Items.Add(supprimer);
        menu.Open(this);
        e.Handled = true;
    }

    /// <summary>
    /// Lettres de la page couvertes par un glissement, ligne par ligne :
    /// chaque ligne traversée est entièrement surlignée, et un geste sur
    /// une seule ligne suit le curseur caractère par caractère.
    /// </summary>
    private List<Rect>? Zones(Point a, Point b)
    {
        var lettres = Doc!.Texte(Index);
        // Both drag ends are snapped to their nearest letter; if either has none, null tells the
        // caller to fall back to a rectangle.
        int i = Proche(lettres, a);
        int j = Proche(lettres, b);
        if (i < 0 || j < 0) return null;
        // Swapping the indices lets a backward drag cover the same letters.
        if (i > j) (i, j) = (j, i);
        return Bandes(lettres, i, j);
    }

    /// <summary>
    /// Lettre la plus proche d’un point : dans une ligne, distance
    /// horizontale seule ; hors toute ligne, ligne verticalement proche.
    /// </summary>
    private static int Proche(List<Lettre> lettres, Point p)
    {
        int meilleur = -1;
        double mieux = double.MaxValue;
        for (int i = 0; i < lettres.Count; i++)
        {
            var l = lettres[i];
            if (l.L <= 0 || l.H <= 0) continue;
            var r = new Rect(l.X, l.Y, l.L, l.H);
            // A point inside a letter (with 1 unit of margin) picks it at once.
            if (r.Inflate(1).Contains(p)) return i;
            double verticale = p.Y < r.Y ? r.Y - p.Y : p.Y > r.Bottom ? p.Y - r.Bottom : 0;
            double horizontale = p.X < r.X ? r.X - p.X : p.X > r.Right ? p.X - r.Right : 0;
            // Vertical distance weighs four times horizontal to favour the same line; only letters
            // within max(H,6) vertically count. Example: 2 units above and 10 left of a letter
            // scores 18.
            double score = verticale * 4 + horizontale;
            if (verticale < Math.Max(l.H, 6) && score < mieux)
            { mieux = score; meilleur = i; }
        }
        // A best score of 30 or more counts as no letter.
        return mieux < 30 ? meilleur : -1;
    }

    /// <summary>
    /// Rectangles de sélection d’un tronçon de lettres : une bande par
    /// ligne, des lignes traversées entières, la première et la dernière
    /// au caractère près.
    /// </summary>
    public static List<Rect> Bandes(List<Lettre> lettres, int i, int j)
    {
        var zones = new List<Rect>();
        Rect? bande = null;
        // The k < Count test bounds j when it runs past the list.
        for (int k = i; k <= j && k < lettres.Count; k++)
        {
            var l = lettres[k];
            // Empty letters and line breaks add no area.
            if (l.L <= 0 || l.H <= 0 || l.C is '\n' or '\r') continue;
            var r = new Rect(l.X, l.Y, l.L, l.H);
            // A letter joins the band when its centre is within half the taller height and it does
            // not start more than 2 units left of the band; a jump back left begins a new band.
            if (bande != null && Math.Abs(r.Center.Y - bande.Value.Center.Y)
                < Math.Max(bande.Value.Height, r.Height) * 0.5 && r.X >= bande.Value.X - 2)
            { bande = bande.Value.Union(r); continue; }
            // Each finished band is padded by 0.5 horizontally and 1 vertically.
            if (bande != null) zones.Add(bande.Value.Inflate(new Thickness(0.5, 1)));
            bande = r;
        }
        if (bande != null) zones.Add(bande.Value.Inflate(new Thickness(0.5, 1)));
        return zones;
    }

    private void NouveauTexte(Point p)
    {
        var t = new ObjTexte
        {
            Position = new Point(p.X, p.Y - f.TailleOutil * 0.6),
            Couleur = f.CouleurOutil,
            Police = f.PoliceOutil, Taille = f.TailleOutil,
            Gras = f.GrasOutil, Italique = f.ItaliqueOutil,
            FondBlanc = f.FondBlancOutil
        };
        // The new object is not in Objets yet; TerminerEdition adds it only if text was typed.
        OuvrirBoite(t, true);
    }

    public void Editer(ObjTexte t) => OuvrirBoite(t, false);

    private void OuvrirBoite(ObjTexte t, bool neuf)
    {
        // Any edit already in progress is committed before a new box opens, so only one box exists
        // per page; it ends as what it was (new or not) before this box says what it is.
        TerminerEdition();
        nouveau = neuf;
        enEdition = t;
        boite = new TextBox
        {
            Text = t.Texte, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily(t.Police),
            FontSize = t.Taille * E,
            FontWeight = t.Gras ? FontWeight.Bold : FontWeight.Normal,
            FontStyle = t.Italique ? FontStyle.Italic : FontStyle.Normal,
            Foreground = new SolidColorBrush(t.Couleur),
            Background = t.FondBlanc
                ? Brushes.White
                : new SolidColorBrush(Color.FromArgb(25, 179, 38, 30)),
            BorderBrush = Themes.PinceauAccent,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(0), MinWidth = 40, MinHeight = 0,
            CaretBrush = new SolidColorBrush(t.Couleur),
            CornerRadius = new CornerRadius(0)
        };
        TextBlock.SetLineHeight(boite, t.Interligne * E);
        // couleurs uniformes, focusé ou pas
        boite.Resources["TextControlBackgroundFocused"] = boite.Background;
        boite.Resources["TextControlBackgroundPointerOver"] = boite.Background;
        boite.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(1);
        boite.Resources["TextControlForegroundFocused"] = boite.Foreground;
        boite.Resources["TextControlForegroundPointerOver"] = boite.Foreground;
        // The -1 offsets account for the 1-pixel border, so the text lines up with Position.
        Canvas.SetLeft(boite, t.Position.X * E - 1);
        Canvas.SetTop(boite, t.Position.Y * E - 1);
        // En tunnel : la boîte, qui accepte Entrée, ajouterait sinon une ligne au lieu de finir.
        boite.AddHandler(KeyDownEvent, (_, e) =>
        {
            // Escape and Ctrl+Enter both commit through TerminerEdition; neither discards typed
            // text.
            if (e.Key == Key.Escape) { e.Handled = true; TerminerEdition(); }
            else if (e.Key == Key.Enter && e.KeyModifiers.HasFlag(KeyModifiers.Control))
            { e.Handled = true; TerminerEdition(); }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // The check is posted so it runs after focus settles; if the box regained focus or is
        // already gone, nothing happens.
        boite.LostFocus += (_, _) => Dispatcher.UIThread.Post(
            () => { if (boite != null && !boite.IsFocused) TerminerEdition(); });
        Children.Add(boite);
        f.Choisir(t, Index, false);
        // The window points at this view while editing; TerminerEdition clears it only if it still
        // does.
        f.EditionTexte = this;
        InvalidateVisual();
        // Focus is posted at input priority, after the box has joined the tree, and all text is
        // selected.
        Dispatcher.UIThread.Post(() => { boite?.Focus(); boite?.SelectAll(); }, DispatcherPriority.Input);
    }

    /// <summary>La boîte suit le zoom (changements de taille et de police).</summary>
    public void RafraichirBoite()
    {
        // Reapplies font, colour and line height at the current zoom; without an open box it does
        // nothing.
        if (boite == null || enEdition == null) return;
        var t = enEdition;
        boite.FontFamily = new FontFamily(t.Police);
        boite.FontSize = t.Taille * E;
        boite.FontWeight = t.Gras ? FontWeight.Bold : FontWeight.Normal;
        boite.FontStyle = t.Italique ? FontStyle.Italic : FontStyle.Normal;
        boite.Foreground = new SolidColorBrush(t.Couleur);
        TextBlock.SetLineHeight(boite, t.Interligne * E);
    }

    public void TerminerEdition()
    {
        if (boite == null) return;
        var t = enEdition!;
        // A null Text counts as empty.
        var txt = boite.Text ?? "";
        Children.Remove(boite);
        // Fields are cleared before the document changes, so a pending LostFocus callback finds
        // boite null and does nothing.
        boite = null; enEdition = null;
        if (f.EditionTexte == this) f.EditionTexte = null;
        // Blank text deletes an existing object and drops a new one; non-blank text adds a new
        // object or updates a changed one; unchanged text takes no snapshot.
        if (txt.Trim().Length == 0)
        {
            if (!nouveau && Objets.Contains(t)) { Doc!.Memoriser(); Objets.Remove(t); f.Choisir(null, -1, true); f.ApresChangement(false); }
        }
        else if (nouveau)
        {
            Doc!.Memoriser(); t.Texte = txt; Objets.Add(t); f.Choisir(t, Index, false); f.ApresChangement(false);
        }
        else if (txt != t.Texte)
        {
            Doc!.Memoriser(); t.Texte = txt; f.ApresChangement(false);
        }
        InvalidateVisual();
        // Keyboard focus returns to the window once the box is gone.
        f.Focus();
    }

    /// <summary>Calque de dessin : fond blanc, image, objets et surlignages.</summary>
    private sealed class Surface : Control
    {
        private readonly VuePage v;
        public Surface(VuePage v) => this.v = v;
        /// <summary>
        /// Rendering goes back to the page's Dessiner; Dimensionner gives the surface the page's
        /// size, so their coordinates match.
        /// </summary>
        public override void Render(DrawingContext g) => v.Dessiner(g);
    }
}
