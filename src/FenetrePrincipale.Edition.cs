/*
 * Editing side of the main window: tool and selection changes, undo and redo, page-level changes,
 * the status bar, an internal copy and paste, placing signatures and images, file and folder
 * pickers, and a scripted self-check. Object edits share one order: Doc.Memoriser takes an undo
 * snapshot, Doc.Objets for a page is changed, and ApresChangement refreshes the screen.
 * ApresChangement(true) rebuilds views, thumbnails, form fields and search results after
 * page-level changes. ApresChangement(false) only repaints the existing page views. Annuler and
 * Refaire choose between the two by checking whether Doc.Pdf was replaced. MettreAJourEtat then
 * syncs the title, the counters and the undo buttons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace PdfFacile;

public sealed partial class FenetrePrincipale : Window
{
    /// <summary>
    /// Object held by Copier and Coller; both store a fresh Copie, so later edits to the pasted
    /// object never reach it.
    /// </summary>
    private Objet? objetCopie;
    /// <summary>
    /// Flag for accepting the window close; it is declared here and not read in this part of the
    /// class.
    /// </summary>
    private bool fermetureAcceptee;
    /// <summary>
    /// Group name and time of the last undo snapshot taken by MemoriserGroupe.
    /// </summary>
    private string? groupeMemo;
    private DateTime groupeHeure;
    /// <summary>
    /// Status text that takes priority over the normal status until its timer clears it; null or
    /// empty means none.
    /// </summary>
    private string? messageTemporaire;
    private string? nomPropose;
    private bool avertiCaches;

    // Dispositions, pages et sélection
    private string modeZoom = "page";
    /// <summary>
    /// Zero-based index of the current page, shown as pageActive + 1 in the status bar and kept
    /// inside the page range by ApresChangement.
    /// </summary>
    private int pageActive;
    /// <summary>
    /// Zero-based indexes of the pages that the page commands act on.
    /// </summary>
    private readonly HashSet<int> pagesChoisies = new();

    private Panel centre = null!;
    private Panel accueil = null!;
    private DockPanel espace = null!;
    private ScrollViewer defile = null!, miniDefile = null!;
    private StackPanel pagesPanel = null!, miniPanel = null!, panneau = null!;
    private Border panneauBord = null!;

    /// <summary>
    /// One page view and one thumbnail border per page; the self-check expects their counts to
    /// match Doc.Pages.
    /// </summary>
    private readonly List<VuePage> vues = new();
    private readonly List<Border> minis = new();

    private TextBlock statutPage = null!, statutMessage = null!, zoomTexte = null!;
    private TextBox recherche = null!;
    private readonly Dictionary<Outil, ToggleButton> boutonsOutils = new();
    private ToggleButton? boutonFormes;
    private Button? boutonAnnuler, boutonRefaire;
    private Menu menu = null!;
    /// <summary>
    /// Menu items paired with a predicate for their enabled state.
    /// </summary>
    private readonly List<(MenuItem Item, Func<bool> Actif)> menusActifs = new();

    // Logo
    private static Bitmap? logo;

    // Miniatures
    private int miniGeneration;
    /// <summary>
    /// Thumbnail images keyed by page index.
    /// </summary>
    private readonly Dictionary<int, Miniature> imagesMinis = new();

    // Glisser-déposer des miniatures
    private int glisseDepuis = -1;
    /// <summary>
    /// -1 here means no thumbnail drag is in progress.
    /// </summary>
    private int glisseVers = -1;
    private Point glisseDepart;
    private bool glisse;
    private readonly HashSet<int> minisFaites = new();
    private bool minisEnCours;

    // Formulaire
    private readonly List<PdfOutils.Champ> champs = new();
    /// <summary>
    /// Form field rectangles per page index; when a page is clicked, these are tested to find the
    /// field under the pointer.
    /// </summary>
    private readonly Dictionary<int, List<(PdfOutils.Champ Champ, Rect Zone)>> zonesChamps = new();
    private readonly Dictionary<string, Control> controlesChamps = new();
    private int generationZones;
    private IDisposable? champEnAttente;

    // Recherche
    private string rechercheActuelle = "";
    /// <summary>
    /// Search hits grouped by page; trouveActuel indexes the current hit, and -1 means there is
    /// none.
    /// </summary>
    private readonly List<(int Page, List<Rect> Zones)> trouves = new();
    private int trouveActuel = -1;

    // ------------------------------------------------------------------
    //   Actions reprises des menus (et vérifiées par la démonstration)
    // ------------------------------------------------------------------

    /// <summary>Lance le parcours d'essai vérifié pas à pas et retourne son compte rendu.</summary>
    internal async Task<string> EssaiInterne(string dossier)
    {
        // Runs the whole editing workflow on generated PDFs, saves PNG captures into dossier, and
        // returns one OK or FAUTE line per check, then a summary line.
        Directory.CreateDirectory(dossier);
        var rapport = new StringBuilder();
        var fautes = 0;

        // Adds a line to the report and counts each failed check, so the last line can give the
        // total.
        void Verifier(bool ok, string quoi)
        {
            rapport.AppendLine((ok ? "OK     " : "FAUTE  ") + quoi);
            if (!ok) fautes++;
        }

        void Capture(string nom)
        {
            // Renders the whole window at its current size into a PNG; the Math.Max keeps each
            // side at least 1 pixel when the window has not been laid out yet.
            var taille = new PixelSize(Math.Max(1, (int)Bounds.Width), Math.Max(1, (int)Bounds.Height));
            using var image = new RenderTargetBitmap(taille);
            image.Render(this);
            image.Save(Path.Combine(dossier, nom + ".png"));
        }

        // The fixed delays give the asynchronous page and thumbnail work time to finish before the
        // next checks and captures.
        static Task Attendre(int ms) => Task.Delay(ms);

        Capture("01-accueil");
        var source = Path.Combine(dossier, "source.pdf");
        File.WriteAllBytes(source, Program.SourceEssai());
        Verifier(await OuvrirFichiers(new List<string> { source }), "Ouvrir source.pdf");
        await Attendre(1500);
        // The generated source is expected to have three pages, each with one view and one
        // thumbnail.
        Verifier(Doc?.Pages == 3 && vues.Count == 3 && minis.Count == 3, $"3 pages, 3 vues, 3 miniatures ({vues.Count}, {minis.Count})");
        Capture("02-ouvert");
        // Page-level search: three hits are expected, and index 1 then has to become the current
        // hit.
        Chercher("QUEBEC", 0, true);
        Verifier(trouves.Count == 3, $"Rechercher « QUEBEC » : {trouves.Count} résultats");
        Chercher("QUEBEC", 1, true);
        Verifier(trouveActuel == 1, "Résultat suivant");
        await Attendre(600);
        Capture("03-recherche");
        // A query containing an emoji must give zero hits, and the empty query on the next line
        // clears the search.
        Chercher("QUEBEC 😀", 0, true);
        Verifier(trouves.Count == 0, "Rechercher un texte avec un emoji");
        Chercher("", 0, true);

        // One snapshot is taken before the five sample objects are added to page 0.
        Doc!.Memoriser();
        var texte = new ObjTexte { Position = new Point(72, 420), Texte = "Texte ajouté\nsur deux lignes", Taille = 18, Couleur = Color.Parse("#1F4FD1"), Gras = true };
        Doc.Objets[0].Add(texte);
        Doc.Objets[0].Add(new ObjSurligneur { Zones = VuePage.Bandes(Doc.Texte(0), 0, 15) });
        Doc.Objets[0].Add(new ObjForme { Sorte = Forme.Fleche, A = new Point(300, 500), B = new Point(420, 450), Couleur = Color.Parse("#D32F2F"), Epaisseur = 3 });
        Doc.Objets[0].Add(new ObjForme { Sorte = Forme.Ellipse, A = new Point(60, 280), B = new Point(280, 320), Couleur = Color.Parse("#188038"), Epaisseur = 2 });
        Doc.Objets[0].Add(new ObjTrait { EstSignature = true, Couleur = Color.Parse("#14286E"), Epaisseur = 1.6, Traits = new() { new() { new(350, 600), new(370, 570), new(385, 610), new(400, 575), new(420, 605), new(450, 590) } } });
        ApresChangement(false);
        // Selects each object in turn; its properties panel must have at least three children.
        foreach (var o in Doc.Objets[0])
        {
            Choisir(o, 0);
            Verifier(panneau.Children.Count >= 3, $"Panneau pour {o.GetType().Name} : {panneau.Children.Count} éléments");
        }
        // Un texte neuf encore en saisie est gardé quand on passe à la modification d'un autre.
        ChoisirOutil(Outil.Texte);
        var vue = vues[0];
        // Simulates a left mouse press at page point (300, 150), scaled by Echelle and converted
        // to window coordinates, while the Texte tool is active, then types into the TextBox this
        // opens in the view.
        vue.RaiseEvent(new PointerPressedEventArgs(vue, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), this,
            vue.TranslatePoint(new Point(300 * Echelle, 150 * Echelle), this) ?? default, 0,
            new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));
        var boiteNeuve = vue.Children.OfType<TextBox>().FirstOrDefault();
        if (boiteNeuve != null) boiteNeuve.Text = "Texte neuf";
        // Switching to edit an existing text has to keep the unfinished new text; the Annuler that
        // follows removes it again.
        vue.Editer(texte);
        vue.TerminerEdition();
        Verifier(Doc.Objets[0].OfType<ObjTexte>().Any(o => o.Texte == "Texte neuf"), "Texte neuf gardé en modifiant un autre texte");
        Annuler();
        ChoisirOutil(Outil.Selection);
        Choisir(texte, 0);
        await Attendre(600);
        Capture("04-ajouts");

        // The first NumericUpDown in the panel is taken to be the font size control.
        var reglageTaille = panneau.Children.OfType<NumericUpDown>().FirstOrDefault();
        Verifier(reglageTaille != null, "Réglage de la taille du texte");
        if (reglageTaille != null)
        {
            // Two quick value changes, 18 to 24 to 30; the next check expects a single Annuler to
            // return to 18.
            reglageTaille.Value = 24;
            reglageTaille.Value = 30;
        }
        Verifier(texte.Taille == 30, "Taille du texte changée");
        Annuler();
        Verifier(Doc.Objets[0].OfType<ObjTexte>().First().Taille == 18, "Un seul Annuler remet la taille d'avant");
        Refaire();

        pagesChoisies.Clear();
        pageActive = 0;
        // Rotates page 0 only, since pagesChoisies is empty and pageActive is 0; the size must
        // swap from 612 × 792 to 792 × 612.
        TournerPages(true);
        var (largeur, hauteur) = Doc.Taille(0);
        Verifier(largeur == 792 && hauteur == 612, "Tourner la page 1");
        var tourne = Doc.Objets[0].OfType<ObjTexte>().First();
        // The text was at Y = 420 on a page 792 high, so after rotation its X is expected near 792
        // − 420 − its height, within 30 points.
        Verifier(Math.Abs(tourne.Position.X - (372 - tourne.Cadre.Height)) < 30, $"Le texte ajouté suit la page tournée ({tourne.Position})");
        Annuler();
        (largeur, hauteur) = Doc.Taille(0);
        Verifier(largeur == 612 && hauteur == 792, "Annuler la rotation");
        // Four page changes follow (duplicate, move up, delete, blank page); the four Annuler
        // calls must restore the original three pages, with "page 3" text on index 2.
        pagesChoisies.Add(1);
        DupliquerPages();
        Verifier(Doc.Pages == 4, "Dupliquer la page 2");
        pagesChoisies.Clear();
        pagesChoisies.Add(3);
        DeplacerPages(-1);
        // Moving page index 3 up by one must move its selection to index 2.
        Verifier(Doc.Pages == 4 && pagesChoisies.Contains(2), "Monter la dernière page");
        pagesChoisies.Clear();
        pagesChoisies.Add(2);
        SupprimerPages();
        Verifier(Doc.Pages == 3, "Supprimer une page");
        PageBlanche();
        Verifier(Doc.Pages == 4, "Page blanche");
        Annuler();
        Annuler();
        Annuler();
        Annuler();
        Verifier(Doc.Pages == 3 && PdfiumDoc.Chaine(Doc.Texte(2)).Contains("page 3"), "Tout annulé : 3 pages dans l'ordre");
        await Attendre(1000);
        Verifier(minis.Count == 3 && vues.Count == 3, "Miniatures et vues refaites");

        Themes.Appliquer("bleu");
        ChoisirOutil(Outil.Texte);
        await Attendre(800);
        Capture("05-bleu-nuit");
        Themes.Appliquer("sombre");
        ChoisirOutil(Outil.Surligner);
        await Attendre(500);
        Capture("06-sombre");
        Themes.Appliquer("clair");
        ChoisirOutil(Outil.Selection);

        // Saves to a new path, then reopens the bytes with Pdfium to confirm the added text was
        // written.
        var sortie = Path.Combine(dossier, "enregistre.pdf");
        Doc.Chemin = sortie;
        avertiCaches = true;
        Verifier(await Enregistrer(false) && File.Exists(sortie), "Enregistrer");
        Verifier(!Doc.Modifie, "Plus de changements à enregistrer");
        using (var relu = PdfiumDoc.Ouvrir(File.ReadAllBytes(sortie), null, out _))
            Verifier(relu.Pages == 3 && PdfiumDoc.Chaine(relu.Texte(0)).Contains("Texte ajouté"), "Le PDF enregistré contient le texte ajouté");

        var formulaire = Path.Combine(dossier, "formulaire.pdf");
        File.WriteAllBytes(formulaire, Program.FormulaireEssai());
        Verifier(await OuvrirFichiers(new List<string> { formulaire }), "Ouvrir le formulaire");
        await Attendre(1200);
        // The generated form must produce two fields, each with a panel control and a zone on page
        // 0.
        Verifier(champs.Count == 2 && controlesChamps.Count == 2, $"Champs dans le panneau : {controlesChamps.Count}");
        Verifier(ZonesChamps(0).Count() == 2, "Zones des champs sur la page");
        if (controlesChamps.TryGetValue("nom", out var controle) && controle is TextBox champNom)
        {
            // Focus moves back to the window after typing, so the text field's value is committed
            // before it is read back.
            champNom.Focus();
            champNom.Text = "Zoé-Hélène Gagné";
            await Attendre(200);
            Focus();
            await Attendre(400);
        }
        var zones = ZonesChamps(0).ToList();
        // The narrowest field zone is clicked; the check below expects this to tick the "accord"
        // check box.
        if (zones.Count > 0) ChampClique(0, zones.OrderBy(x => x.Width).First().Center);
        await Attendre(800);
        var remplis = PdfOutils.Champs(Doc!.Pdf);
        Verifier(remplis.FirstOrDefault(x => x.Nom == "nom")?.Valeur == "Zoé-Hélène Gagné", "Champ de texte rempli");
        Verifier(remplis.FirstOrDefault(x => x.Nom == "accord")?.Coche ?? false, "Case cochée en cliquant sur la page");
        Capture("07-formulaire");
        // Une case en lecture seule ne change pas d'un clic sur la page.
        var accord = champs.FirstOrDefault(x => x.Nom == "accord");
        if (accord != null && zones.Count > 0)
        {
            // Marks the check box read-only and rebuilds the panel; a second click must then leave
            // it ticked.
            accord.LectureSeule = true;
            ConstruirePanneau();
            ChampClique(0, zones.OrderBy(x => x.Width).First().Center);
            Verifier(accord.Coche && controlesChamps["accord"] is CheckBox { IsChecked: true }, "Case en lecture seule laissée telle quelle");
        }

        // Clears the modified flag, then rebuilds the window once in English and once in French
        // for the last capture.
        Doc.Modifie = false;
        L.Choisir("en");
        Construire();
        await Attendre(800);
        Capture("08-anglais");
        L.Choisir("fr");
        Construire();
        await Attendre(300);
        rapport.AppendLine(fautes == 0 ? "TOUT EST BON" : $"{fautes} FAUTE(S)");
        return rapport.ToString();
    }

    /// <summary>Ajoute des exemples au document courant pour la démonstration.</summary>
    internal void Demo()
    {
        // Adds the same sample objects as the self-check to page 0, without an undo snapshot, then
        // selects the first one and moves the search to its second hit.
        if (Doc == null) return;
        Doc.Objets[0].Add(new ObjTexte { Position = new Point(72, 420), Texte = "Texte ajouté\nsur deux lignes", Taille = 18, Couleur = Color.Parse("#1F4FD1"), Gras = true });
        Doc.Objets[0].Add(new ObjSurligneur { Zones = VuePage.Bandes(Doc.Texte(0), 0, 15) });
        Doc.Objets[0].Add(new ObjForme { Sorte = Forme.Fleche, A = new Point(300, 500), B = new Point(420, 450), Couleur = Color.Parse("#D32F2F"), Epaisseur = 3 });
        Doc.Objets[0].Add(new ObjForme { Sorte = Forme.Ellipse, A = new Point(60, 270), B = new Point(280, 315), Couleur = Color.Parse("#188038"), Epaisseur = 2 });
        Doc.Objets[0].Add(new ObjTrait { EstSignature = true, Couleur = Color.Parse("#14286E"), Epaisseur = 1.6, Traits = new() { new() { new(350, 600), new(370, 570), new(385, 610), new(400, 575), new(420, 605), new(450, 590) } } });
        Choisir(Doc.Objets[0][0], 0);
        Chercher("QUEBEC", 0, true);
        Chercher("QUEBEC", 1, true);
        ApresChangement(false);
    }

    /// <summary>
    /// Finishes any open text edit, then switches tools: it updates the toggle buttons, rebuilds
    /// the panel and repaints every view.
    /// </summary>
    public void ChoisirOutil(Outil o)
    {
        EditionTexte?.TerminerEdition();

        // The signature tool needs a stored signature, so the drawing dialog opens first.
        // NouvelleSignature calls back here once a signature exists, so this branch is not taken
        // twice.
        if (o == Outil.Signature && R.Signature == null && Doc != null)
        {
            _ = NouvelleSignature(puisOutil: true);
            return;
        }
        Outil = o;
        // Any tool other than Selection drops the current selection.
        if (o != Outil.Selection) Choisir(null, -1, false);

        foreach (var (outil, bouton) in boutonsOutils) bouton.IsChecked = outil == o;
        if (boutonFormes != null) boutonFormes.IsChecked = EstForme(o);
        ConstruirePanneau();
        foreach (var v in vues) v.InvalidateVisual();
    }

    private static bool EstForme(Outil o) => o is Outil.Ligne or Outil.Fleche or Outil.Rectangle or Outil.Ellipse;

    /// <summary>
    /// Sets the selected object and its page (-1 when there is none). The panel is rebuilt only
    /// when the selection changes or panneauAussi is true, but all views are always repainted.
    /// </summary>
    public void Choisir(Objet? o, int page, bool panneauAussi = true)
    {
        var change = !ReferenceEquals(o, Selection);
        Selection = o;
        SelectionPage = o == null ? -1 : page;
        if (change || panneauAussi) ConstruirePanneau();
        foreach (var v in vues) v.InvalidateVisual();
    }

    /// <summary>
    /// With pagesAussi true, it increments Generation, clears the selection and rebuilds everything
    /// that depends on the page list, including a rerun of the current search. Otherwise it only
    /// repaints the views.
    /// </summary>
    public void ApresChangement(bool pagesAussi)
    {
        if (pagesAussi)
        {
            Generation++;
            Selection = null;
            SelectionPage = -1;
            ReconstruireVues();
            ConstruireMinis();
            ChargerChamps();
            Chercher(rechercheActuelle, 0, false);
            // Keeps the active page in range: with 4 pages and page 3 active, deleting one gives 3
            // pages and clamps it to 2. An empty document gives Max(0, -1) = 0.
            pageActive = Math.Clamp(pageActive, 0, Math.Max(0, Doc!.Pages - 1));
            ConstruirePanneau();
        }
        else foreach (var v in vues) v.InvalidateVisual();
        MettreAJourEtat();
    }

    // ------------------------------------------------------------------
    //   Pages : tourner, dupliquer, déplacer, supprimer, page blanche
    // ------------------------------------------------------------------

    private void ChangerPages(Action action)
    {
        // Shared wrapper for page commands. It refuses read-only documents, finishes text editing,
        // and shows any exception in a dialog. ApresChangement(true) runs even when the action
        // failed.
        if (Doc == null) return;
        if (!Doc.Modifiable) { MessageLectureSeule(); return; }
        EditionTexte?.TerminerEdition();
        try { action(); }
        catch (Exception ex) { Dialogue.Info(this, L.T("erreur.pages") + "\n\n" + ex.Message); }
        ApresChangement(true);
    }

    /// <summary>Mémorise l'état une seule fois pour un geste continu.</summary>
    private void MemoriserGroupe(string groupe)
    {
        // Takes a snapshot only when the group changes or more than 1.2 s have passed since the
        // last call. Each call within the window pushes the window forward, so calls at 0, 1.0 and
        // 2.0 s for one group give a single snapshot.
        if (groupe == groupeMemo && (DateTime.Now - groupeHeure).TotalSeconds < 1.2)
        {
            groupeHeure = DateTime.Now;
            return;
        }
        Doc!.Memoriser();
        groupeMemo = groupe;
        groupeHeure = DateTime.Now;
    }

    private void MettreAJourEtat()
    {
        // Returns early while the status bar controls have not been built yet.
        if (statutPage == null) return;
        Title = Doc == null ? "PDF Facile" : $"{(Doc.Modifie ? "• " : "")}{Doc.Nom} – PDF Facile";
        statutPage.Text = Doc == null ? "" : L.F("statut.page", pageActive + 1, Doc.Pages);
        zoomTexte.Text = $"{Math.Round(Zoom * 100)} %";
        if (boutonAnnuler != null)
        {
            boutonAnnuler.IsEnabled = Doc?.PeutAnnuler ?? false;
            boutonRefaire!.IsEnabled = Doc?.PeutRefaire ?? false;
        }
        // Priority for the status text: a temporary message, then the read-only notice, then the
        // protected notice when a password is set, else empty. With no document the comparison on
        // the null length is false.
        if (Doc != null && !Doc.Modifiable && string.IsNullOrEmpty(messageTemporaire))
            statutMessage.Text = L.T("statut.lectureSeule");
        else if (string.IsNullOrEmpty(messageTemporaire))
            statutMessage.Text = Doc?.MotDePasse.Length > 0 ? L.T("statut.protege") : "";
    }

    private void Message(string texte, int secondes = 5)
    {
        messageTemporaire = texte;
        statutMessage.Text = texte;
        // When the timer fires, it clears the message only if it is still the one shown, so a
        // newer message keeps its own duration.
        DispatcherTimer.RunOnce(() => { if (messageTemporaire == texte) { messageTemporaire = null; MettreAJourEtat(); } },
            TimeSpan.FromSeconds(secondes));
    }

    public void MessageLectureSeule()
    {
        Dialogue.Info(this, L.T("lectureSeule") + (Doc?.ErreurModif != null ? $"\n\n({Doc.ErreurModif})" : ""));
    }

    private void Annuler()
    {
        EditionTexte?.TerminerEdition();
        if (Doc == null) return;
        // If undo replaced the Pdf object itself, the pages changed and a full rebuild is needed;
        // otherwise a repaint is enough. The selection is cleared either way.
        var avant = Doc.Pdf;
        if (!Doc.Annuler()) { return; }
        Choisir(null, -1);
        ApresChangement(avant != Doc.Pdf);
    }
    private void Refaire()
    {
        EditionTexte?.TerminerEdition();
        if (Doc == null) return;
        var avant = Doc.Pdf;
        if (!Doc.Refaire()) { return; }
        Choisir(null, -1);
        ApresChangement(avant != Doc.Pdf);
    }
    public void SupprimerSelection()
    {
        // Requires a selected object on a valid page, and takes a snapshot before removing it so
        // the removal can be undone.
        if (Selection == null || SelectionPage < 0 || Doc == null) return;
        Doc.Memoriser();
        Doc.Objets[SelectionPage].Remove(Selection!);
        Choisir(null, -1);
        ApresChangement(false);
    }
    public void CopierSelection()
    {
        if (Selection == null) return;
        objetCopie = Selection.Copie();
        Message(L.T("statut.copie"), 3);
    }
    private void Coller()
    {
        // Pastes onto the active page. It shifts the copy by 12 points when pasting onto the
        // selection's page or when the copy goes past the page edge. If the copy still overflows,
        // it is moved so its top-left corner sits at (20, 20).
        if (objetCopie == null || Doc == null || !Doc.Modifiable || Doc.Pages == 0) return;
        var o = objetCopie.Copie();
        var page = Math.Clamp(pageActive, 0, Doc.Pages - 1);
        var (lp, hp) = Doc.Taille(page);
        // Copie identique : déplacement prudent
        if (page == SelectionPage || o.Cadre.Right > lp || o.Cadre.Bottom > hp) o.Deplacer(12, 12);
        // Example on a 612-wide page: a box at X = 600 with width 50 ends at 650, and still ends
        // at 662 after the shift, so it moves to X = 20.
        if (o.Cadre.Right > lp || o.Cadre.Bottom > hp) o.Deplacer(-o.Cadre.X + 20, -o.Cadre.Y + 20);
        Doc.Memoriser();
        Doc.Objets[page].Add(o);
        if (Outil != Outil.Selection) ChoisirOutil(Outil.Selection);
        Choisir(o, page);
        // Stores a copy of the pasted object, so the next paste starts from the shifted position
        // and each paste is offset from the one before.
        objetCopie = o.Copie();
        ApresChangement(false);
    }

    public async Task PoserSignature(int page, Point p)
    {
        // With no stored signature, the dialog opens first; if it is cancelled, nothing is placed.
        if (R.Signature == null && !await NouvelleSignature(puisOutil: false)) return;
        var traits = R.Signature!;
        const double Largeur = 160;
        // Signature points are stored normalised to 0..1 and scaled into a 160 × 61.5 box (160 ×
        // RatioSignature) centred on the click. For example point (0, 0) lands at (p.X − 80, p.Y −
        // 30.8), point (1, 1) at (p.X + 80, p.Y + 30.8).
        var hauteur = Largeur * Fenetres.RatioSignature;
        var o = new ObjTrait
        {
            Couleur = Color.Parse(R.CouleurSignature),
            Epaisseur = 1.6,
            EstSignature = true,
            Traits = traits.Select(t => t.Select(pt => new Point(
                p.X - Largeur / 2 + pt[0] * Largeur, p.Y - hauteur / 2 + pt[1] * hauteur)).ToList()).ToList()
        };
        Doc!.Memoriser();
        Doc.Objets[page].Add(o);
        ChoisirOutil(Outil.Selection);
        Choisir(o, page);
        ApresChangement(false);
    }

    /// <summary>Outil Image : une image choisie, posée au centre du clic, ses proportions gardées.</summary>
    public async Task PoserImage(int page, Point p)
    {
        // Only the first chosen file is used, and nothing happens if the choice is cancelled or no
        // document is open.
        var chemins = await Choisir(L.T("choix.image"), false, TypesImages);
        if (chemins.Count == 0 || Doc == null) return;
        ObjImage o;
        try
        {
            var octets = ImagePourPdf(chemins[0]);
            using var bmp = new Bitmap(new MemoryStream(octets));
            // Un point par pixel, au plus 200 points de côté.
            double l = bmp.PixelSize.Width, h = bmp.PixelSize.Height;
            // Scale factor: an 800 × 400 image gives e = 0.25, so a 200 × 100 box centred on the
            // click, while a 100 × 50 image keeps e = 1.
            double e = Math.Min(1, 200 / Math.Max(l, h));
            o = new ObjImage { Octets = octets, Zone = new Rect(p.X - l * e / 2, p.Y - h * e / 2, l * e, h * e) };
        }
        catch (Exception ex)
        {
            // Any failure while reading or decoding the image is shown in a dialog, and nothing is
            // added.
            await Dialogue.Info(this, L.T("erreur.image") + "\n\n" + ex.Message);
            return;
        }
        Doc.Memoriser();
        Doc.Objets[page].Add(o);
        ChoisirOutil(Outil.Selection);
        Choisir(o, page);
        ApresChangement(false);
    }

    /// <summary>Ouvre la fenêtre de signature ; retourne si une signature a été tracée.</summary>
    private async Task<bool> NouvelleSignature(bool puisOutil = false)
    {
        // Returns false if the dialog is cancelled. Otherwise it stores the strokes and colour in
        // R and saves them, then either switches to the signature tool or rebuilds the panel.
        var signature = await Fenetres.Signature(this);
        if (signature == null) return false;
        R.Signature = signature.Value.Traits;
        R.CouleurSignature = signature.Value.Couleur;
        R.Enregistrer();
        if (puisOutil)
        {
            // The tool is reset first so that ChoisirOutil(Signature) does a full switch;
            // R.Signature is now set, so the dialog does not open again.
            Outil = Outil.Selection;
            ChoisirOutil(Outil.Signature);
        }
        else ConstruirePanneau();
        return true;
    }

    // ------------------------------------------------------------------
    //   Fichiers
    // ------------------------------------------------------------------

    private async Task<IStorageFolder?> Dossier(string? chemin)
    {
        // Returns null when the path is empty, missing, or cannot be resolved, so the picker falls
        // back to its own default location.
        try { return string.IsNullOrEmpty(chemin) || !Directory.Exists(chemin) ? null : await StorageProvider.TryGetFolderFromPathAsync(chemin); }
        catch { return null; }
    }

    private async Task<List<string>> Choisir(string titre, bool plusieurs, params FilePickerFileType[] types)
    {
        var r = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = titre, AllowMultiple = plusieurs, FileTypeFilter = types,
            SuggestedStartLocation = await Dossier(R.DossierOuvrir)
        });
        // Keeps only entries that resolve to a local path, and stores the folder of the first one
        // as the next starting folder.
        var chemins = r.Select(x => x.TryGetLocalPath()).Where(x => x != null).Cast<string>().ToList();
        if (chemins.Count > 0) { R.DossierOuvrir = Path.GetDirectoryName(chemins[0]); R.Enregistrer(); }
        return chemins;
    }

    /// <summary>Choisit un fichier à enregistrer.</summary>
    private async Task<string?> ChoisirEnregistrement(string titre, string nom, string extension, FilePickerFileType type)
    {
        // Starts in the current document's folder if it has a path, otherwise in the last folder
        // used for opening.
        var dossier = Doc?.Chemin != null ? Path.GetDirectoryName(Doc.Chemin) : R.DossierOuvrir;
        var r = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = titre, SuggestedFileName = nom, DefaultExtension = extension,
            FileTypeChoices = new[] { type }, ShowOverwritePrompt = true,
            SuggestedStartLocation = await Dossier(dossier)
        });
        var chemin = r?.TryGetLocalPath();
        // Adds the extension when the chosen name has none, so "rapport" becomes "rapport.pdf"
        // when extension is "pdf".
        if (chemin != null && !Path.HasExtension(chemin)) chemin += "." + extension;
        return chemin;
    }

    private async Task<string?> ChoisirDossier(string titre)
    {
        var r = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = titre, SuggestedStartLocation = await Dossier(Doc?.Chemin != null ? Path.GetDirectoryName(Doc.Chemin) : R.DossierOuvrir) });
        // Returns the local path of the first chosen folder, or null if the choice is cancelled.
        return r.Count > 0 ? r[0].TryGetLocalPath() : null;
    }

    private async Task<bool> Ouvrir()
    {
        // Returns false when the choice is cancelled; otherwise it returns the result of
        // OuvrirFichiers.
        var chemins = await Choisir(L.T("choix.ouvrir"), false, TypePdf, TypesImages, TypesDocuments);
        return chemins.Count > 0 && await OuvrirFichiers(chemins);
    }
}
