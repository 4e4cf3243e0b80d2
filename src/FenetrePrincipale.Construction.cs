/*
 * Builds the main window in code and carries its page commands: extracting, deleting and jumping
 * to pages of the open document. The constructor sets the window's size and icon, then calls
 * Construire, which assembles a DockPanel of menu, toolbar, status bar and a central panel holding
 * both the home view and the workspace. Construire can run again on a live window: it first
 * empties the registries of tool buttons and menus, and rebuilds page views and thumbnails when a
 * document is open. Toolbar buttons are vector icons tied to theme keys, and Douce gives each one
 * its own brushes. State shared with the rest of the class includes Doc, Zoom, Outil and
 * Selection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

namespace PdfFacile;

// La fenêtre principale, construite en code.
public sealed partial class FenetrePrincipale : Window
{
    /// <summary>
    /// Extraction des seules pages ciblées en un document neuf, sur le disque.
    /// Rien n'est refermé : le document reste ouvert.
    /// </summary>
    private async Task ExtrairePages()
    {
        if (Doc is null) return;
        var cibles = PagesCiblees();
        // The label names one page, or the first and last entries of the target list joined by a
        // dash, both shifted to 1-based: targets [4] give "5", targets [1,2,3] give "2-4".
        var libelle = cibles.Count == 1 ? $"{cibles[0] + 1}" : $"{cibles[0] + 1}-{cibles[^1] + 1}";
        // The suggested file name combines the base name, the localized word for pages and the
        // label; a null result means the save dialog was cancelled, and nothing is written.
        var chemin = await ChoisirEnregistrement(L.T("choix.extraire"),
            $"{NomBase} - {L.T("doc.pages")} {libelle}.pdf", "pdf", TypePdf);
        if (chemin is null) return;
        try
        {
            var doc = Doc;   // non nul : capturé avant la fermeture
            // FinalPages runs on the thread pool so the window stays responsive while the new
            // document is built; the bytes are written only once it completes.
            var octets = await Task.Run(() => doc.FinalPages(cibles));
            await File.WriteAllBytesAsync(chemin, octets);
            Message(L.F("statut.extrait", cibles.Count, System.IO.Path.GetFileName(chemin)), 5);
        }
        catch (Exception e)
        {
            // Any failure, whether building the pages or writing the file, ends here as a dialog;
            // the open document is left as it was.
            await Dialogue.Info(this, L.T("erreur.ecriture") + "\n\n" + e.Message);
        }
    }

    /// <summary>
    /// Retire les pages ciblées. Le reste de l'ordre est conservé. Pas le document
    /// entier : refuser est la bonne manière d'indiquer qu'il n'y aurait plus rien.
    /// </summary>
    private void SupprimerPages()
    {
        if (Doc is null) return;
        var cibles = PagesCiblees();
        // Deleting every page is refused with a dialog that is not awaited: with a 3-page document
        // and 3 targets, nothing changes.
        if (cibles.Count >= Doc.Pages)
        {
            _ = Dialogue.Info(this, L.T("info.unePage"));
            return;
        }
        // The kept indices stay in their original order: with 5 pages and targets {1,3}, reste is
        // [0,2,4].
        var reste = Enumerable.Range(0, Doc.Pages).Where(i => !cibles.Contains(i)).ToList();
        // Passing only the kept indices to Reordonner is how the targets are removed; the change
        // goes through ChangerPages.
        ChangerPages(() => Doc.Reordonner(reste));
        // Chosen page indices refer to the old numbering, so they are dropped before the
        // thumbnails are refreshed.
        pagesChoisies.Clear();
        MettreAJourMinisChoix();
        Message(L.F("statut.pagesSupprimees", cibles.Count), 5);
    }

    private async Task AllerA()
    {
        if (Doc is null) return;
        // The prompt is prefilled with the current page in 1-based form; a cancelled or
        // non-numeric answer fails TryParse and nothing happens, otherwise the number is turned
        // back to 0-based.
        var n = await Dialogue.Saisie(this, L.F("question.allerA", Doc.Pages), (pageActive + 1).ToString());
        if (int.TryParse(n, out var p)) AllerPage(p - 1);
    }

    /// <summary>
    /// Null while no document is open; the page commands above return early in that case, and
    /// MontrerEspace uses it to choose between the home view and the workspace.
    /// </summary>
    public DocumentPdf? Doc { get; private set; }
    public int Generation { get; private set; }

    /// <summary>
    /// 1 means 100%; through Echelle, zoom 1 gives 96/72 ≈ 1.333 screen pixels per point, so a
    /// 595-point page width shows about 793 pixels wide.
    /// </summary>
    public double Zoom { get; private set; } = 1;

    // Taille d'affichage d'une page souhaitée par le zoom, en pixels d'écran : les
    // points du document sont en pouces à 72, l'écran en a 96.
    public double Echelle => Zoom * 96.0 / 72.0;

    public Outil Outil { get; private set; }

    // L'objet sélectionné.
    public Objet? Selection { get; private set; }

    /// <summary>
    /// Starts at -1, before any object has been selected.
    /// </summary>
    public int SelectionPage { get; private set; } = -1;

    public VuePage? EditionTexte
    {
        get;
        set;
    }

    // -- Construction --

    private static Reglages R => Reglages.Actuel;

    public FenetrePrincipale()
    {
        Title = "PDF Facile";
        Width = 1280;
        Height = 820;
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        try
        {
            Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://PdfFacile/logo.png")));
        }
        catch
        {
            // ressource manquante au déploiement : pas d'icône, l'application vit quand même
        }

        // The background follows the theme key pf.Fond instead of a fixed colour.
        Themes.Lier(this, BackgroundProperty, "pf.Fond");

        Construire();

        DragDrop.SetAllowDrop(this, true);
        // Every drag is accepted as a copy whatever it carries; sorting happens only on drop.
        AddHandler(DragDrop.DragOverEvent, (_, e) => e.DragEffects = DragDropEffects.Copy);
        AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            // Only items with a local path are kept; if none remain, the drop opens nothing.
            var chemins = e.Data.GetFiles()?.Select(f => f.TryGetLocalPath()).Where(p => p is not null).ToList();
            if (chemins?.Count > 0) await OuvrirFichiers(chemins!);
        });

        // Les raccourcis passent en tunnel : la fenêtre les voit avant la zone de
        // recherche.
        AddHandler(KeyDownEvent, Touche, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Clearing boutonsOutils and menusActifs first keeps a rebuild from mixing new buttons with
    /// those of the previous build.
    /// </summary>
    private void Construire()
    {
        boutonsOutils.Clear();
        menusActifs.Clear();

        // Top docks stack in the order added, menu above toolbar, the status bar takes the bottom,
        // and the last child, centre, fills what remains.
        var racine = new DockPanel();

        menu = ConstruireMenu();
        Themes.Lier(menu, BackgroundProperty, "pf.Barre");
        DockPanel.SetDock(menu, Dock.Top);
        racine.Children.Add(menu);

        var barre = ConstruireBarre();
        DockPanel.SetDock(barre, Dock.Top);
        racine.Children.Add(barre);

        var statut = ConstruireStatut();
        DockPanel.SetDock(statut, Dock.Bottom);
        racine.Children.Add(statut);

        // Home and workspace share one Panel and overlap; only their visibility, set by
        // MontrerEspace, decides which one shows.
        centre = new Panel();
        accueil = ConstruireAccueil();
        espace = ConstruireEspace();
        centre.Children.Add(accueil);
        centre.Children.Add(espace);
        racine.Children.Add(centre);

        Content = racine;
        if (Doc is not null)
        {
            ReconstruireVues();
            ConstruireMinis();
        }

        // MontrerEspace needs accueil and espace, which exist only at this point; the side panel
        // and state refresh follow.
        MontrerEspace();
        ConstruirePanneau();
        MettreAJourEtat();
    }

    private void MontrerEspace()
    {
        // Exactly one of the two views is visible, chosen by whether a document is open.
        accueil!.IsVisible = Doc is null;
        espace!.IsVisible = Doc is not null;
    }

    /// <summary>
    /// Icône vectorielle d'un tracé : rien de rasterisé, la couleur suit l'encre du
    /// thème et le trait reste net en toutes tailles.
    /// </summary>
    private static Control Icone(string data, bool contour = false, double taille = 20)
    {
        // The data string is parsed as path geometry, and Stretch.Uniform scales it into a taille
        // by taille square whatever its own coordinates.
        var p = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(data), Width = taille, Height = taille, Stretch = Stretch.Uniform,
        };
        // Outline icons are stroked with round caps and joins and get no fill; the others are
        // filled with the ink colour.
        if (contour) { Themes.Lier(p, Shape.StrokeProperty, "pf.Encre"); p.StrokeThickness = 1.8; p.StrokeLineCap = PenLineCap.Round; p.StrokeJoin = PenLineJoin.Round; }
        else Themes.Lier(p, Shape.FillProperty, "pf.Encre");
        return p;
    }

    /// <summary>Icône au-dessus du terme : le bouton garde le vocabulaire du terrain, l'image en plus.</summary>
    private static StackPanel Contenu(string icone, string texte, bool contour = false) => new()
    {
        Spacing = 3, HorizontalAlignment = HorizontalAlignment.Center,
        Children =
        {
            new Border { Child = Icone(icone, contour), HorizontalAlignment = HorizontalAlignment.Center },
            Themes.Lier(new TextBlock { Text = texte, FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center },
                TextBlock.ForegroundProperty, "pf.Encre"),
        },
    };

    private Button BoutonBarre(string icone, string texte, string bulle, Action action, bool contour = false)
    {
        Button b = new()
        {
            Content = Contenu(icone, texte, contour),
            Background = Brushes.Transparent, Padding = new Thickness(8, 5),
            MinWidth = 62, CornerRadius = new CornerRadius(6),
        };
        // Pas l'état désactivé du thème : il teinte le bouton d'un reflet et assèche
        // son texte, alors que 0,45 lui laisse sa lisibilité et ne change rien quand
        // la commande vaut à nouveau.
        Douce(b);
        ToolTip.SetTip(b, bulle);
        // The action runs on each click; callers that start async work discard the returned task
        // in their lambda.
        b.Click += (_, _) => action();
        return b;
    }

    /// <summary>Bouton à deux états pour un outil : le choix se voit.</summary>
    private ToggleButton BoutonOutil(Outil o, string icone, string texte, string bulle, bool contour = false)
    {
        ToggleButton b = new()
        {
            Content = Contenu(icone, texte, contour),
            Background = Brushes.Transparent,
            Padding = new Thickness(8, 5),
            MinWidth = 62,
            CornerRadius = new CornerRadius(6),
        };
        Douce(b);
        ToolTip.SetTip(b, bulle);
        b.Click += (_, _) => ChoisirOutil(o);
        // Keyed by tool, so a later button for the same tool replaces the earlier entry.
        boutonsOutils[o] = b;
        return b;
    }

    /// <summary>Style commun des boutons de la barre : transparent, douce quand inactif, teinte quand sélectionné.</summary>
    private static void Douce(Control b)
    {
        static void Mettre(Control b, string cle, IBrush pinceau)
        {
            // Written into the control's own Resources, these keys override the theme's defaults
            // for this button only.
            b.Resources[cle] = pinceau;
        }
        static ISolidColorBrush T(Color c) => new SolidColorBrush(c);
        var primaire = Themes.Accent;
        Mettre(b, "ButtonBackgroundDisabled", Brushes.Transparent);
        Mettre(b, "ButtonBorderBrushDisabled", Brushes.Transparent);
        // The checked background uses the accent colour at alpha 45 of 255 (about 18%), deepening
        // to 70 on hover and 95 when pressed, with a border at 160.
        Mettre(b, "ToggleButtonBackgroundChecked", T(Color.FromArgb(45, primaire.R, primaire.G, primaire.B)));
        Mettre(b, "ToggleButtonBackgroundCheckedPointerOver", T(Color.FromArgb(70, primaire.R, primaire.G, primaire.B)));
        Mettre(b, "ToggleButtonBackgroundCheckedPressed", T(Color.FromArgb(95, primaire.R, primaire.G, primaire.B)));
        Mettre(b, "ToggleButtonBorderBrushChecked", T(Color.FromArgb(160, primaire.R, primaire.G, primaire.B)));
        Mettre(b, "ToggleButtonBorderBrushCheckedPointerOver", T(Color.FromArgb(160, primaire.R, primaire.G, primaire.B)));
        // Dynamiques plutôt que la couleur résolue à la construction : une bascule
        // changerait le dictionnaire du bouton, pas son pinceau figé.
        Mettre(b, "ToggleButtonForegroundChecked", Themes.Pinceau("pf.Encre"));
        Mettre(b, "ToggleButtonForegroundCheckedPointerOver", Themes.Pinceau("pf.Encre"));
        b.Opacity = 1;

        b.PropertyChanged += (_, e) =>
        {
            if (e.Property != InputElement.IsEnabledProperty) return;
            // A disabled button is only faded to 0.45 opacity and regains 1 when enabled again.
            b.Opacity = b.IsEnabled ? 1 : 0.45;
        };
    }

    /// <summary>
    /// A 1-pixel vertical divider in the theme's rule colour.
    /// </summary>
    private static Control Separateur() => Themes.Lier(new Border
    {
        Width = 1, Margin = new Thickness(6, 8), VerticalAlignment = VerticalAlignment.Stretch,
    }, Border.BackgroundProperty, "pf.Filet");

    /// <summary>
    /// Barre de pictos : manipulations du document en tête, puis l'éventail des
    /// outils d'annotation et l'outil Sélection qui les applique à l'objet retenu.
    /// </summary>
    private Control ConstruireBarre()
    {
        // A WrapPanel lets the buttons move to a second row when the window is too narrow for
        // them.
        var barre = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        barre.Children.Add(BoutonBarre(
            "M10,4 H4 C2.9,4 2,4.9 2,6 V18 C2,19.1 2.9,20 4,20 H20 C21.1,20 22,19.1 22,18 V8 C22,6.9 21.1,6 20,6 H12 Z",
            L.T("barre.ouvrir"), L.T("bulle.ouvrir"), () => Ouvrir()));
        // The save task is discarded so the click handler stays synchronous.
        barre.Children.Add(BoutonBarre(
            "M17,3 H5 C3.9,3 3,3.9 3,5 V19 C3,20.1 3.9,21 5,21 H19 C20.1,21 21,20.1 21,19 V7 Z M12,19 C10.3,19 9,17.7 9,16 C9,14.3 10.3,13 12,13 C13.7,13 15,14.3 15,16 C15,17.7 13.7,19 12,19 Z M15,9 H5 V5 H15 Z",
            L.T("barre.enregistrer"), L.T("bulle.enregistrer"), () => _ = Enregistrer(false)));
        barre.Children.Add(Separateur());

        barre.Children.Add(BoutonOutil(Outil.Selection,
            "M5,2 L5,19 L9.2,15.2 L12,21.5 L14.6,20.4 L11.9,14.2 L17.5,14.2 Z",
            L.T("outil.selection"), L.T("bulle.selection")));

        barre.Children.Add(BoutonOutil(Outil.Texte,
            "M5,4 H19 V7.5 H17 V6 H13.2 V18 H15 V20 H9 V18 H10.8 V6 H7 V7.5 H5 Z",
            L.T("outil.texte"), L.T("bulle.texte")));

        barre.Children.Add(BoutonOutil(Outil.Surligner,
            "M15.2,3.1 L20.9,8.8 L11.7,18 L6,18 L6,12.3 Z M3,20 H21 V22 H3 Z",
            L.T("outil.surligner"), L.T("bulle.surligner")));
        barre.Children.Add(BoutonOutil(Outil.Dessin,
            "M3,17.25 V21 H6.75 L17.81,9.94 L14.06,6.19 Z M20.71,7.04 C21.1,6.65 21.1,6.02 20.71,5.63 L18.37,3.29 C17.98,2.9 17.35,2.9 16.96,3.29 L15.13,5.12 L18.88,8.87 Z",
            L.T("outil.dessin"), L.T("bulle.dessin")));
        // Quatre formes pour un seul bouton : le clic ouvre la liste, le choix
        // retenu reste l'outil appliqué tant qu'on n'en prend pas une autre.
        boutonFormes = new ToggleButton
        {
            Content = Contenu("M3,10 H12 V21 H3 Z M17,3 C19.2,3 21,4.8 21,7 C21,9.2 19.2,11 17,11 C14.8,11 13,9.2 13,7 C13,4.8 14.8,3 17,3 Z", L.T("outil.formes")),
            Background = Brushes.Transparent, Padding = new Thickness(8, 5),
            MinWidth = 62, CornerRadius = new CornerRadius(6),
        };
        Douce(boutonFormes);
        ToolTip.SetTip(boutonFormes, L.T("bulle.formes"));
        // Choosing an entry in this list sets the shape tool through ChoisirOutil.
        var listeFormes = new MenuFlyout();
        (Outil, string, string)[] choix =
        [
            (Outil.Rectangle, "M4,6 H20 V18 H4 Z", "outil.rectangle"),
            (Outil.Ellipse, "M12,6 C16.4,6 20,8.7 20,12 C20,15.3 16.4,18 12,18 C7.6,18 4,15.3 4,12 C4,8.7 7.6,6 12,6 Z", "outil.ellipse"),
            (Outil.Ligne, "M4,20 L20,4", "outil.ligne"),
            (Outil.Fleche, "M4,20 L18,6 M10,5 H19 V14", "outil.fleche"),
        ];
        foreach (var (o, icone, cle) in choix)
        {
            MenuItem f = new() { Header = L.T(cle), Icon = Icone(icone, contour: true, taille: 16) };
            f.Click += (_, _) => ChoisirOutil(o);
            listeFormes.Items.Add(f);
        }
        boutonFormes.Click += (_, _) =>
        {
            // The toggle flips itself on click; resetting IsChecked from EstForme keeps it showing
            // whether the current tool is a shape, not how often it was clicked.
            boutonFormes.IsChecked = EstForme(Outil);
            listeFormes.ShowAt(boutonFormes);
        };
        barre.Children.Add(boutonFormes);
        barre.Children.Add(BoutonOutil(Outil.Blanc,
            "M16.24,3.56 L21.19,8.5 C21.97,9.29 21.97,10.55 21.19,11.34 L12,20.53 C10.44,22.09 7.91,22.09 6.34,20.53 L2.81,17 C2.03,16.21 2.03,14.95 2.81,14.16 L13.41,3.56 C14.2,2.78 15.46,2.78 16.24,3.56 Z M4.22,15.58 L7.76,19.11 C8.54,19.9 9.8,19.9 10.59,19.11 L14.12,15.58 L9.17,10.63 Z",
            L.T("outil.blanc"), L.T("bulle.blanc")));
        barre.Children.Add(BoutonOutil(Outil.Cacher,
            "M3,5 H21 V9 H3 Z M3,11 H13 V15 H3 Z M3,17 H17 V21 H3 Z",
            L.T("outil.cacher"), L.T("bulle.cacher")));
        barre.Children.Add(BoutonOutil(Outil.Image,
            "M21,19 V5 C21,3.9 20.1,3 19,3 H5 C3.9,3 3,3.9 3,5 V19 C3,20.1 3.9,21 5,21 H19 C20.1,21 21,20.1 21,19 Z M8.5,13.5 L11,16.5 L14.5,12 L19,18 H5 Z",
            L.T("outil.image"), L.T("bulle.image")));
        barre.Children.Add(BoutonOutil(Outil.Signature,
            "M2,16 C5,8 7,6 8,10 C9,14 8,18 10,16 C12,14 13,8 15,10 C16.5,11.5 16,15 18,14 C19,13.5 20,12 22,12 M2,21 H22",
            L.T("outil.signature"), L.T("bulle.signature"), contour: true));

        barre.Children.Add(Separateur());
        // Undo and redo buttons are stored in fields so other code in the class can reach them
        // after construction.
        boutonAnnuler = BoutonBarre(
            "M12.5,8 C9.85,8 7.45,9 5.6,10.6 L2,7 V16 H11 L7.38,12.38 C8.77,11.22 10.54,10.5 12.5,10.5 C16.04,10.5 19.05,12.81 20.1,16 L22.47,15.22 C21.08,11.03 17.15,8 12.5,8 Z",
            L.T("barre.annuler"), L.T("bulle.annuler"), Annuler);
        boutonRefaire = BoutonBarre(
            "M18.4,10.6 C16.55,9 14.15,8 11.5,8 C6.85,8 2.92,11.03 1.54,15.22 L3.9,16 C4.95,12.81 7.95,10.5 11.5,10.5 C13.45,10.5 15.23,11.22 16.62,12.38 L13,16 H22 V7 Z",
            L.T("barre.refaire"), L.T("bulle.refaire"), Refaire);
        barre.Children.Add(boutonAnnuler);
        barre.Children.Add(boutonRefaire);

        // Recherche à droite de la barre d'outils.
        recherche = new TextBox { Width = 210, Watermark = L.T("recherche.indice"), VerticalAlignment = VerticalAlignment.Center };
        recherche.InnerLeftContent = new Border
        {
            Margin = new Thickness(8, 0, 0, 0),
            Child = Icone("M15.5,14 H14.71 L14.43,13.73 C15.41,12.59 16,11.11 16,9.5 C16,5.91 13.09,3 9.5,3 C5.91,3 3,5.91 3,9.5 C3,13.09 5.91,16 9.5,16 C11.11,16 12.59,15.41 13.73,14.43 L14,14.71 V15.5 L19,20.49 L20.49,19 Z M9.5,14 C7.01,14 5,11.99 5,9.5 C5,7.01 7.01,5 9.5,5 C11.99,5 14,7.01 14,9.5 C14,11.99 11.99,14 9.5,14 Z",
                taille: 16),
        };
        recherche.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // Enter searches forward and Shift+Enter backward (direction -1); marking the key
                // handled keeps it from travelling further.
                Chercher(recherche.Text!, e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Escape empties the box, resets the search with direction 0, and gives focus back
                // to the window.
                recherche.Text = "";
                Chercher("", 0);
                Focus();
            }
        };
        // Any emptying of the box resets the search; typed text searches only when Enter is
        // pressed.
        recherche.TextChanged += (_, _) =>
        {
            if (string.IsNullOrEmpty(recherche.Text))
                Chercher("", 0);
        };

        // "*,Auto" gives the toolbar all remaining width and keeps the 210-wide search box at the
        // right edge.
        var volet = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(6, 4, 10, 4),
        };
        volet.Children.Add(barre);
        Grid.SetColumn(recherche, 1);
        volet.Children.Add(recherche);

        var bord = new Border { Child = volet, BorderThickness = new Thickness(0, 0, 0, 1) };
        // Lier returns its control, so both theme keys are bound in one chained call.
        Themes.Lier(Themes.Lier(bord, Border.BackgroundProperty, "pf.Barre"), Border.BorderBrushProperty, "pf.Filet");
        return bord;
    }
}
