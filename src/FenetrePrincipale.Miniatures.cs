using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace PdfFacile;

/// <summary>Fenêtre principale : miniatures et réglages du panneau d'outil.</summary>
public sealed partial class FenetrePrincipale : Window
{
    // ============================== miniatures ==============================

    private void MinisVisibles()
    {
        if (Doc == null || minisEnCours) { return; }
        // Done indices belong to one generation; after a document change every thumbnail has to be
        // rendered again.
        if (miniGeneration != Generation) { minisFaites.Clear(); miniGeneration = Generation; }
        double hauteur = miniDefile.Viewport.Height;
        List<int> aFaire = new();
        for (int i = 0; i < minis.Count; i++)
        {
            if (minisFaites.Contains(i)) { continue; }
            var haut = minis[i].TranslatePoint(new Point(0, 0), miniDefile);
            if (haut == null) { continue; }
            // Marge large : une hauteur visible au-dessus et au-dessous de la zone affichée.
            if (haut.Value.Y > -hauteur && haut.Value.Y < hauteur * 2) { aFaire.Add(i); }
        }
        if (aFaire.Count == 0) { return; }

        minisEnCours = true;
        // The document, generation and scale are captured on the UI thread so the worker never
        // reads the window's fields.
        DocumentPdf doc = Doc; int gen = Generation; double echelle = RenderScaling;
        // Tailles réelles à l'écran, lues côté interface avant de passer au rendu.
        List<(int i, int w, int h)> tailles = aFaire.Select(i =>
            (i, (int)(imagesMinis[i].Width * echelle), (int)(imagesMinis[i].Height * echelle))).ToList();
        _ = Task.Run(() =>
        {
            foreach (var (i, w, h) in tailles)
            {
                // A newer generation means the document changed since the sizes were read, so the
                // remaining renders are dropped rather than drawn against the wrong pages.
                if (gen != Generation) { break; }
                byte[] px;
                try { px = doc.Rendu.Dessiner(i, Math.Max(1, w), Math.Max(1, h)); }
                catch { continue; }
                Dispatcher.UIThread.Post(() =>
                {
                    // The generation is checked again here because it can change between the
                    // render and this posted callback; the index must also still have an image
                    // after the strip is rebuilt.
                    if (gen != Generation || !imagesMinis.TryGetValue(i, out Miniature? m)) { return; }
                    // La miniature est un aperçu : 96 dpi suffisent.
                    var bmp = new WriteableBitmap(new PixelSize(Math.Max(1, w), Math.Max(1, h)),
                        new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
                    using (ILockedFramebuffer f = bmp.Lock())
                    {
                        // The copy is capped at the locked buffer size (row stride times height),
                        // so a render buffer longer than the bitmap cannot overrun it.
                        Marshal.Copy(px, 0, f.Address, Math.Min(px.Length, f.RowBytes * Math.Max(1, h)));
                    }
                    // The previous bitmap is disposed before the new one replaces it, so
                    // re-rendering a page does not keep the old pixels alive.
                    m.Image?.Dispose();
                    m.Image = bmp;
                    m.InvalidateVisual();
                    minisFaites.Add(i);
                });
            }
            // This is posted at background priority after every page callback has been queued, so
            // the busy flag is cleared only after the batch's bitmaps are in place. Calling again
            // then picks up pages that scrolled into view meanwhile; a batch with nothing to do
            // stops the loop.
            Dispatcher.UIThread.Post(() =>
            {
                minisEnCours = false;
                if (gen != Generation) { MinisVisibles(); return; }   // autre génération : refaire
                MinisVisibles();   // les pages restantes
            }, DispatcherPriority.Background);
        });
    }

    /// <summary>Les miniatures montrent les pages choisies (bordure) et la page active (fond).</summary>
    private void MettreAJourMinisChoix()
    {
        // Une teinte de l'accent, lisible dans les trois thèmes.
        var actif = new SolidColorBrush(Color.FromArgb(40, Themes.Accent.R, Themes.Accent.G, Themes.Accent.B));
        for (int i = 0; i < minis.Count; i++)
        {
            minis[i].BorderBrush = pagesChoisies.Contains(i) ? Themes.PinceauAccent : Brushes.Transparent;
            minis[i].Background = i == pageActive ? actif : Brushes.Transparent;
        }
    }

    // ============================ menus miniatures ============================

    private void MiniAppui(int i, PointerPressedEventArgs e)
    {
        PointerPoint point = e.GetCurrentPoint(minis[i]);
        bool cmd = e.KeyModifiers.HasFlag(OperatingSystem.IsMacOS()
            ? KeyModifiers.Meta : KeyModifiers.Control);
        if (point.Properties.IsRightButtonPressed)
        {
            // Clic droit : si la page n'est pas dans la sélection, elle la remplace ;
            // sinon on travaille sur toute la sélection, comme tout le reste de l'app.
            if (!pagesChoisies.Contains(i)) { pagesChoisies.Clear(); pagesChoisies.Add(i); }
            pageActive = i;
            MettreAJourMinisChoix();
            return;   // le menu s'ouvre via MenuMini, qui lit la sélection
        }
        if (!point.Properties.IsLeftButtonPressed) { return; }

        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) && pagesChoisies.Count > 0)
        {
            // Plage : du début de sélection (ou de la page active) jusqu'ici.
            int debut = pagesChoisies.Contains(pageActive) ? pageActive : pagesChoisies.Min();
            for (int p = Math.Min(debut, i); p <= Math.Max(debut, i); p++) { pagesChoisies.Add(p); }
        }
        else if (cmd)
        {
            // Remove returns false when the page was not selected, so one line toggles it either
            // way.
            if (!pagesChoisies.Remove(i)) { pagesChoisies.Add(i); }
        }
        else if (!pagesChoisies.Contains(i))
        {
            // Sans modificateur, un clic sur une page déjà choisie GARDE la sélection :
            // c'est ce qui permet de glisser un paquet de pages d'un coup.
            pagesChoisies.Clear();
            pagesChoisies.Add(i);
        }

        // Glissement : si la souris bouge ensuite (>8 px), on déplace la sélection.
        glisseDepuis = i;
        glisseDepart = e.GetPosition(miniPanel);
        glisse = false;
        // Capturing the pointer keeps move and release events coming to this thumbnail even once
        // the cursor leaves it during a drag.
        e.Pointer.Capture(minis[i]);
        AllerPage(i);
        e.Handled = true;
    }

    /// <summary>Indique où tomberait la page si on relâchait maintenant.</summary>
    private void MiniGlisse(PointerEventArgs e)
    {
        // Dragging is ignored when nothing was pressed or the document cannot be modified, so no
        // drop marker appears.
        if (glisseDepuis < 0 || Doc == null || !Doc.Modifiable) { return; }
        Point p = e.GetPosition(miniPanel);
        // Until the pointer has moved 8 pixels vertically, a press stays a plain click; once a
        // drag starts the threshold no longer applies.
        if (!glisse && Math.Abs(p.Y - glisseDepart.Y) < 8) { return; }
        glisse = true;
        // Position = première miniature dont le milieu est sous la souris ; en fin de liste, après tout.
        int vers = minis.Count;
        for (int i = 0; i < minis.Count; i++)
        {
            Rect r = minis[i].Bounds;
            if (p.Y < r.Y + r.Height / 2) { vers = i; break; }
        }
        glisseVers = vers;
        MettreAJourMinisChoix();   // la trace d'avant s'efface
        for (int i = 0; i < minis.Count; i++)
        {
            // UNE trace nette : en haut de la miniature visée, et en bas de la dernière
            // si on tombe en dernière position.
            minis[i].BorderThickness = i == vers
                ? new Thickness(2, 4, 2, 2)
                : (i == minis.Count - 1 && vers == minis.Count ? new Thickness(2, 2, 2, 4) : new Thickness(2));
        }
        for (int i = 0; i < minis.Count; i++)
        if (i == vers || vers == minis.Count && i == minis.Count - 1)
            { minis[i].BorderBrush = Themes.PinceauAccent; }   // liée au thème : c'est la trace
        // Défilement auto près des bords de la barre défilante.
        Point dansDefile = e.GetPosition(miniDefile);
        if (dansDefile.Y < 30) { miniDefile.Offset = new Vector(0, Math.Max(0, miniDefile.Offset.Y - 12)); }
        else if (dansDefile.Y > miniDefile.Bounds.Height - 30)
        {
            // No upper clamp is applied here; the offset moves down 12 pixels per move event near
            // the bottom edge.
            miniDefile.Offset = new Vector(0, miniDefile.Offset.Y + 12);
        }
    }

    private void MiniRelache(PointerReleasedEventArgs e)
    {
        e.Pointer.Capture(null);
        int depuis = glisseDepuis, vers = glisseVers;
        bool bouge = glisse;
        // Drag state is reset before any early return, so a cancelled or plain click leaves no
        // stale source or target.
        glisseDepuis = -1; glisseVers = -1; glisse = false;
        foreach (Border b in minis) { b.BorderThickness = new Thickness(2); }
        MettreAJourMinisChoix();
        // A release without real movement, or without a computed target, changes nothing.
        if (!bouge || depuis < 0 || vers < 0) { return; }

        // Pages déplacées : toute la sélection si la page glissée en fait partie, sinon elle seule.
        List<int> bouges = pagesChoisies.Contains(depuis)
            ? pagesChoisies.OrderBy(x => x).ToList() : new List<int> { depuis };
        List<int> reste = Enumerable.Range(0, Doc!.Pages).Where(x => !bouges.Contains(x)).ToList();
        // Each moved page that sat before the target slot frees one place in the list without the
        // moved pages, so the slot shifts back by that count. Example: moving pages 1 and 2 to
        // slot 5 gives 5 - 2 = 3, and the order becomes 0,3,4,1,2,5.
        int insertion = vers - bouges.Count(x => x < vers);
        reste.InsertRange(Math.Clamp(insertion, 0, reste.Count), bouges);
        // Dropping the pages back where they already were leaves the document untouched and adds
        // no change.
        if (reste.SequenceEqual(Enumerable.Range(0, Doc.Pages))) { return; }
        ChangerPages(() => Doc!.Reordonner(reste));
        pagesChoisies.Clear();
        // After the reorder the moved pages are contiguous from the insertion point, so the
        // selection is rebuilt there.
        for (int i = 0; i < bouges.Count; i++) { pagesChoisies.Add(insertion + i); }
        MettreAJourMinisChoix();
        AllerPage(insertion);
    }

    /// <summary>Menu d'une miniature : travaille sur la sélection (comme les clics dessus
    /// ont construit cette sélection — clic droit inclus).</summary>
    private ContextMenu MenuMini()
    {
        // Agit sur la miniature cliquée si elle n'est pas dans la sélection.
        var c = new ContextMenu();
        foreach (object o in new object[]
        {
            Item("menu.tournerDroite", () => TournerPages(true), null, () => Doc != null),
            Item("menu.tournerGauche", () => TournerPages(false), null, () => Doc != null),
            new Separator(),
            Item("menu.pageBlancheApres", PageBlanche, null, () => Doc != null),
            Item("menu.insererPdf", () => InsererPdf(), null, () => Doc != null),
            Item("menu.dupliquer", DupliquerPages, null, () => Doc != null),
            Item("menu.extraire", () => ExtrairePages(), null, null),
            new Separator(),
            Item("menu.supprimerPages", SupprimerPages, null, () => Doc != null),
        })
        { c.Items.Add(o); }
        c.Opening += (_, _) =>
        {
            // If the active page is outside the selection when the menu opens, the selection is
            // reduced to that page so the commands act on what was clicked.
            if (!pagesChoisies.Contains(pageActive))
            {
                pagesChoisies.Clear(); pagesChoisies.Add(pageActive);
                MettreAJourMinisChoix();
            }
        };
        return c;
    }

    // ============================ panneau d'outil ============================

    /// <summary>Famille de réglages d'un outil. Dessin et formes ont chacun les leurs
    /// (la bande de formes est fine, celle d'un trait de stylo n'a pas lieu de s'y caler).</summary>
    private enum Famille { Aucune, Texte, Dessin, Surligneur, Forme }

    private static Famille FamilleDe(Outil o) => o switch
    {
        Outil.Texte => Famille.Texte,
        Outil.Dessin => Famille.Dessin,
        Outil.Surligner => Famille.Surligneur,
        Outil.Rectangle or Outil.Ellipse or Outil.Ligne or Outil.Fleche => Famille.Forme,
        _ => Famille.Aucune,
    };

    /// <summary>
    /// Signature strokes and check or cross marks map to no family, so tool settings do not apply
    /// to them.
    /// </summary>
    private static Famille FamilleDe(Objet o) => o switch
    {
        ObjTexte => Famille.Texte,
        ObjTrait { EstSignature: false } => Famille.Dessin,
        ObjSurligneur => Famille.Surligneur,
        ObjForme { Sorte: not (Forme.Coche or Forme.Croix) } => Famille.Forme,
        _ => Famille.Aucune,
    };

    /// <summary>Couleur de l'outil actif, selon sa famille.</summary>
    public Avalonia.Media.Color CouleurOutil => FamilleDe(Outil) switch
    {
        Famille.Texte => Avalonia.Media.Color.Parse(R.CouleurTexte),
        Famille.Dessin => Avalonia.Media.Color.Parse(R.CouleurDessin),
        Famille.Surligneur => Avalonia.Media.Color.Parse(R.CouleurSurligneur),
        _ => Avalonia.Media.Color.Parse(R.CouleurForme),
    };

    /// <summary>
    /// Only the drawing family has its own thickness; every other family uses the shape thickness.
    /// </summary>
    public double EpaisseurOutil => FamilleDe(Outil) == Famille.Dessin ? R.EpaisseurDessin : R.EpaisseurForme;
    public bool PleinOutil { get; private set; }
    public string PoliceOutil => R.Police;
    public double TailleOutil => R.TailleTexte;
    public bool GrasOutil { get; private set; }
    public bool ItaliqueOutil { get; private set; }
    public bool FondBlancOutil { get; private set; }

    // ---- petite boîte de réglages ----

    private static TextBlock Titre(string t) => Themes.Lier(new TextBlock
        { Text = t, FontSize = 15, FontWeight = FontWeight.SemiBold }, TextBlock.ForegroundProperty, "pf.Encre");

    private static TextBlock Etiquette(string t) => Themes.Lier(
        new TextBlock { Text = t, FontSize = 12.5, Margin = new Thickness(0, 4, 0, 0) },
        TextBlock.ForegroundProperty, "pf.Doux");

    private static TextBlock Aide(string t) => Themes.Lier(new TextBlock
        { Text = t, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, LineHeight = 18 }, TextBlock.ForegroundProperty, "pf.Doux");

    /// <summary>Applique un réglage à l'élément sélectionné (ou à l'outil s'il n'y en a pas).</summary>
    private void Regler(string groupe, Action<Objet> objet, Action outil)
    {
        if (Selection != null && Doc != null)
        {
            // The group key includes the selected object's hash, so repeated changes to the same
            // object merge while another object starts a new group.
            MemoriserGroupe(groupe + Selection!.GetHashCode());
            objet(Selection!);                                    // mutation visuelle directe
            EditionTexte?.RafraichirBoite();
            // Only the views are redrawn; the memorised group above gathers the changes into one
            // undo step.
            ApresChangement(false);
        }
        // The tool default is updated and saved even when an object was edited, so the next object
        // uses the same setting.
        outil();
        R.Enregistrer();
        // Le texte en cours d'édition suit aussi le réglage.
        ObjTexte? brouillon = EditionTexte?.EnEdition;
        // The text being edited is not necessarily the selection, so it receives the setting as
        // well.
        if (brouillon != null) { objet(brouillon); EditionTexte!.RafraichirBoite(); }
    }

    /// <summary>Un réglage de texte : le texte choisi, l'outil et le texte en cours d'écriture.</summary>
    private void RegleTexte(Action<ObjTexte> texte, Action outil) =>
        Regler("texte", o => { if (o is ObjTexte t) texte(t); }, outil);

    /// <summary>Vrai quand mettre le fond blanc change ce texte (il ne l'a pas encore) ; rien n'est touché.</summary>
    private static bool SansFondBlanc(ObjTexte t) => !t.FondBlanc;

    private Control Palette(string[] couleurs, Color actuelle, Action<Color> choisir)
    {
        var grille = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (string c in couleurs)
        {
            Color col = Color.Parse(c);
            // Only RGB is compared; a colour differing only in alpha still shows as the active
            // swatch.
            bool actif = col.R == actuelle.R && col.G == actuelle.G && col.B == actuelle.B;
            var b = new Button
            {
                Width = 30, Height = 30, Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(0), CornerRadius = new CornerRadius(15),
                Background = new SolidColorBrush(col),
                BorderThickness = new Thickness(actif ? 3 : 1),
                BorderBrush = actif ? Themes.PinceauAccent
                    : new SolidColorBrush(Color.FromArgb(90, 128, 128, 128)),
            };
            ToolTip.SetTip(b, c);
            // The panel is rebuilt after a choice so the highlighted swatch follows the new
            // colour.
            b.Click += (_, _) => { choisir(col); ConstruirePanneau(); };
            grille.Children.Add(b);
        }
        return grille;
    }

    private Slider Curseur(double min, double max, double valeur, Action<double> changer)
    {
        // Snapping to 0.5 ticks keeps every reported value a multiple of 0.5 from the minimum.
        var s = new Slider { Minimum = min, Maximum = max, Value = valeur, SmallChange = 0.5, LargeChange = 2, TickFrequency = 0.5, IsSnapToTickEnabled = true };
        s.ValueChanged += (_, e) => changer(e.NewValue);
        return s;
    }
}
