/*
 * Builds the main window's menu bar and keyboard handling, and manages the scrolling page views,
 * the zoom and the thumbnails for the open document. Menu items and key presses in Touche lead to
 * the same window actions, with enabled state given as predicates on Doc, Selection and
 * objetCopie. Each top-level menu calls MettreAJourMenus when it opens. Page views are rebuilt
 * from Doc, then loaded or released by Visibles according to their distance from the viewport.
 * Steps that measure positions or set scroll offsets are posted at Background priority so that
 * layout has placed the controls first.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace PdfFacile;

public sealed partial class FenetrePrincipale : Window
{
    // ----- Menus -----

    private Menu ConstruireMenu()
    {
        // Edition is true once any document is open, while Modifiable also requires the document
        // to accept edits, so a read-only file can still be exported, printed or closed.
        bool Edition() => Doc != null;
        bool Modifiable() => Doc?.Modifiable == true;

        // The recent-files submenu is refilled each time it opens, so it shows the current list
        // without rebuilding the whole menu.
        var recents = new MenuItem { Header = L.T("menu.recents") };
        recents.SubmenuOpened += (_, _) =>
        {
            // Clearing first removes both the placeholder added below and the entries from the
            // previous opening.
            recents.Items.Clear();
            var liste = R.Recents;
            if (liste.Count == 0)
            {
                // With an empty list, a single disabled entry is shown so the submenu is not
                // blank.
                recents.Items.Add(new MenuItem { Header = L.T("menu.aucunRecent"), IsEnabled = false });
            }
            else
            {
                foreach (string chemin in liste)
                {
                    var item = new MenuItem { Header = chemin };
                    // Each lambda captures its own chemin because foreach gives a fresh iteration
                    // variable, so each entry opens its own path.
                    item.Click += (_, _) => OuvrirPdf(chemin);
                    recents.Items.Add(item);
                }
            }
        };
        // The placeholder child gives the item a submenu to open, so SubmenuOpened can fire; it is
        // cleared on the first opening.
        recents.Items.Add(new MenuItem { Header = "…" });

        // Touche handles the same key combinations separately, so a shortcut changed here should
        // also be changed there.
        var fichier = Groupe("menu.fichier",
            Item("menu.nouveau", () => NouveauVide(), "Ctrl+N"),
            Item("menu.ouvrir", () => Ouvrir(), "Ctrl+O"),
            recents,
            new Separator(),
            Item("menu.depuisImages", () => DepuisImages()),
            Item("menu.depuisDocument", () => DepuisDocument()),
            Item("menu.assembler", () => Assembler()),
            new Separator(),
            Item("menu.enregistrer", () => Enregistrer(false), "Ctrl+S", Modifiable),
            Item("menu.enregistrerSous", () => Enregistrer(true), "Ctrl+Shift+S", Modifiable),
            Item("menu.separer", () => Separer(), null, Edition),
            Item("menu.exporterImages", () => ExporterImages(), null, Edition),
            Item("menu.exporterTexte", () => ExporterTexte(), null, Edition),
            new Separator(),
            Item("menu.proteger", () => Proteger(), null, Modifiable),
            Item("menu.imprimer", () => Imprimer(), "Ctrl+P", Edition),
            new Separator(),
            Item("menu.fermer", () => FermerDocument(), "Ctrl+W", Edition),
            Item("menu.quitter", Close, null, null));

        // Undo, redo, copy, paste and delete use their own predicates instead of Edition, so they
        // follow the document's history, the current selection and the copied object.
        var edition = Groupe("menu.edition",
            Item("menu.annuler", () => Annuler(), "Ctrl+Z", () => Doc?.PeutAnnuler == true),
            Item("menu.refaire", () => Refaire(), "Ctrl+Y", () => Doc?.PeutRefaire == true),
            new Separator(),
            Item("menu.copier", CopierSelection, "Ctrl+C", () => Selection != null),
            Item("menu.coller", Coller, "Ctrl+V", () => objetCopie != null),
            Item("menu.supprimerObjet", SupprimerSelection, "Delete", () => Selection != null),
            new Separator(),
            Item("menu.rechercher", () => { recherche.Focus(); recherche.SelectAll(); }, "Ctrl+F", Edition),
            Item("menu.copierTexte", () => CopierTextePage(), null, Edition));

        // Commands that change the page structure need Modifiable, while extraction and Go To only
        // need an open document.
        var pages = Groupe("menu.pages",
            Item("menu.tournerDroite", () => TournerPages(true), "Ctrl+R", Modifiable),
            Item("menu.tournerGauche", () => TournerPages(false), "Ctrl+Shift+R", Modifiable),
            new Separator(),
            Item("menu.pageBlanche", PageBlanche, null, Modifiable),
            Item("menu.insererPdf", () => InsererPdf(), null, Modifiable),
            Item("menu.insererImages", () => InsererImages(), null, Modifiable),
            Item("menu.dupliquer", DupliquerPages, null, Modifiable),
            new Separator(),
            Item("menu.monter", () => DeplacerPages(-1), "Alt+Up", Modifiable),
            Item("menu.descendre", () => DeplacerPages(1), "Alt+Down", Modifiable),
            Item("menu.extraire", () => ExtrairePages(), null, Edition),
            Item("menu.supprimerPages", SupprimerPages, null, Modifiable),
            new Separator(),
            Item("menu.allerA", () => AllerA(), "Ctrl+G", Edition));

        // These single-letter gestures match the letters Touche maps when no modifier is held and
        // no text box has focus.
        var outils = Groupe("menu.outils",
            Item("outil.selection", () => ChoisirOutil(Outil.Selection), "V"),
            Item("outil.texte", () => ChoisirOutil(Outil.Texte), "T"),
            Item("outil.surligner", () => ChoisirOutil(Outil.Surligner), "H"),
            Item("outil.dessin", () => ChoisirOutil(Outil.Dessin), "D"),
            Item("outil.rectangle", () => ChoisirOutil(Outil.Rectangle), "R"),
            Item("outil.ellipse", () => ChoisirOutil(Outil.Ellipse), "E"),
            Item("outil.ligne", () => ChoisirOutil(Outil.Ligne), "L"),
            Item("outil.fleche", () => ChoisirOutil(Outil.Fleche), "F"),
            Item("outil.blanc", () => ChoisirOutil(Outil.Blanc), "B"),
            Item("outil.cacher", () => ChoisirOutil(Outil.Cacher), "C"),
            Item("outil.image", () => ChoisirOutil(Outil.Image), "I"),
            Item("outil.signature", () => ChoisirOutil(Outil.Signature), "S"),
            new Separator(),
            Item("menu.nouvelleSignature", () => NouvelleSignature()));

        // Each theme is a radio item whose check state is taken from Themes.Actuel when the menu
        // is built.
        var themes = new MenuItem { Header = L.T("menu.theme") };
        foreach (string code in Themes.Codes)
        {
            var t = new MenuItem
            {
                Header = L.T("theme." + code),
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = Themes.Actuel == code,
            };
            t.Click += (_, _) =>
            {
                R.Theme = code;
                Themes.Appliquer(code);
                R.Enregistrer();
            };
            t.Tag = code;
            themes.Items.Add(t);
        }

        var langue = new MenuItem { Header = L.T("menu.langue") };
        foreach ((string code, string nom) in L.Langues)
        {
            var item = new MenuItem
            {
                Header = nom,
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = L.Code == code,
            };
            // L.Choisir must run before Construire so that the rebuilt window uses the new
            // language, and ChoisirOutil(Outil) then reselects the current tool on the new
            // controls.
            item.Click += (_, _) =>
            {
                R.Langue = code;
                L.Choisir(code);
                Construire();
                ChoisirOutil(Outil);
                R.Enregistrer();
            };
            langue.Items.Add(item);
        }

        // Zoom in and zoom out multiply by 1.2 and by its inverse, so one step each way returns to
        // the start unless clamping intervened, e.g. 1.0 to 1.2 and back to 1.0.
        var affichage = Groupe("menu.affichage",
            Item("menu.zoomPlus", () => Zoomer(1.2), "Ctrl+OemPlus", Edition),
            Item("menu.zoomMoins", () => Zoomer(1 / 1.2), "Ctrl+OemMinus", Edition),
            Item("menu.tailleReelle", () => { modeZoom = "libre"; ChangerZoom(1); }, "Ctrl+D0", Edition),
            Item("menu.largeur", () => ZoomMode("largeur"), null, Edition),
            Item("menu.pageEntiere", () => ZoomMode("page"), null, Edition),
            new Separator(),
            themes,
            langue);

        var aide = Groupe("menu.aide",
            Item("menu.raccourcis", () => Fenetres.Raccourcis(this)),
            Item("menu.site", () => Ouvrir("https://pdf-facile.example")),
            Item("menu.apropos", () => Fenetres.APropos(this)));

        var menu = new Menu();
        // Subscribing on each top-level menu lets item states follow the document and the
        // selection at the moment the menu is shown.
        foreach (var m in new[] { fichier, edition, pages, outils, affichage, aide })
        {
            m.SubmenuOpened += (_, _) => MettreAJourMenus();
            menu.Items.Add(m);
        }
        return menu;
    }

    /// <summary>
    /// UseShellExecute hands the string to the operating system's default handler, so an address
    /// opens in a browser. Any exception is swallowed, so a failed launch does nothing.
    /// </summary>
    private static void Ouvrir(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    // ----- Raccourcis clavier -----

    private void Touche(object? sender, KeyEventArgs e)
    {
        // On macOS the primary shortcut modifier is Meta, elsewhere Control, so cmd stands for the
        // platform's command key.
        bool cmd = e.KeyModifiers.HasFlag(OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control);
        bool maj = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        bool alt = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
        // While a TextBox has focus, undo, redo, copy and paste are left to the text box, and the
        // letter, arrow and navigation handling below is skipped.
        bool saisie = FocusManager?.GetFocusedElement() is TextBox;

        if (cmd)
        {
            // A guard that fails makes its arm not match, so the result falls through to null and
            // the key is not marked handled. Ctrl+R rotates right and Ctrl+Shift+R rotates left.
            // Shift turns Z into redo and S into Save As.
            Action? a = e.Key switch
            {
                Key.O => () => Ouvrir(),
                Key.N => () => NouveauVide(),
                Key.S => () => Enregistrer(maj),
                Key.P when Doc != null => () => Imprimer(),
                Key.W when Doc != null => () => FermerDocument(),
                Key.F when Doc != null => () => { recherche.Focus(); recherche.SelectAll(); },
                Key.G when Doc != null => () => AllerA(),
                Key.R when Doc?.Modifiable == true => () => TournerPages(!maj),
                Key.Z when !saisie => maj ? Refaire : Annuler,
                Key.Y when !saisie => Refaire,
                Key.C when !saisie && Selection != null => CopierSelection,
                Key.V when !saisie && objetCopie != null => Coller,
                Key.OemPlus or Key.Add when Doc != null => () => Zoomer(1.2),
                Key.OemMinus or Key.Subtract when Doc != null => () => Zoomer(1 / 1.2),
                Key.D0 or Key.NumPad0 when Doc != null => () => { modeZoom = "libre"; ChangerZoom(1); },
                _ => null,
            };
            if (a != null)
            {
                e.Handled = true;
                a();
            }
            // Any key held with the command modifier returns here, handled or not, so it never
            // reaches the arrow, navigation or tool-letter logic.
            return;
        }

        if (saisie || Doc == null) return;

        // Pages : Alt+Haut / Alt+Bas
        if (alt && (e.Key == Key.Up || e.Key == Key.Down) && Doc.Modifiable)
        {
            e.Handled = true;
            // Alt+Up moves the chosen pages one place earlier, and Alt+Down moves them one place
            // later.
            DeplacerPages(e.Key == Key.Up ? -1 : 1);
            return;
        }

        // Objet sélectionné
        if (Selection != null && SelectionPage >= 0)
        {
            // Arrow keys nudge the selected object by 1 unit, or by 10 with Shift; for example,
            // Shift+Left gives (dx, dy) = (-10, 0).
            double d = maj ? 10 : 1;
            (double dx, double dy) = e.Key switch
            {
                Key.Left => (-d, 0.0),
                Key.Right => (d, 0.0),
                Key.Up => (0.0, -d),
                Key.Down => (0.0, d),
                _ => (0.0, 0.0),
            };
            if (dx != 0 || dy != 0)
            {
                e.Handled = true;
                MemoriserGroupe("fleches");
                Selection.Deplacer(dx, dy);
                ApresChangement(false);
                return;
            }
            if (e.Key is Key.Delete or Key.Back)
            {
                e.Handled = true;
                SupprimerSelection();
                return;
            }
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // With a selection, Escape clears it and is consumed, so a second Escape is needed
                // to return from another tool to Selection.
                Choisir(null, -1, true);
                return;
            }
            if (e.Key == Key.Enter && Selection is ObjTexte t)
            {
                e.Handled = true;
                // Vue returns null for an index outside the views, in which case no editor is
                // opened.
                Vue(SelectionPage)?.Editer(t);
                return;
            }
        }

        if (e.Key == Key.Escape && Outil != Outil.Selection)
        {
            e.Handled = true;
            ChoisirOutil(Outil.Selection);
            return;
        }
        if (e.Key is Key.PageDown or Key.PageUp)
        {
            e.Handled = true;
            // AllerPage clamps the index, so PageUp on the first page stays on page 0.
            AllerPage(pageActive + (e.Key == Key.PageDown ? 1 : -1));
            return;
        }
        if (e.Key == Key.Home && !alt)
        {
            e.Handled = true;
            AllerPage(0);
            return;
        }
        if (e.Key == Key.End && !alt)
        {
            e.Handled = true;
            AllerPage(Doc.Pages - 1);
            return;
        }

        // Tool letters apply only with no modifier at all, so Shift+R does nothing here, and
        // arrows without a selection also end here unhandled.
        if (e.KeyModifiers == KeyModifiers.None)
        {
            Outil? o = e.Key switch
            {
                Key.V => Outil.Selection,
                Key.T => Outil.Texte,
                Key.H => Outil.Surligner,
                Key.D => Outil.Dessin,
                Key.R => Outil.Rectangle,
                Key.E => Outil.Ellipse,
                Key.L => Outil.Ligne,
                Key.F => Outil.Fleche,
                Key.B => Outil.Blanc,
                Key.C => Outil.Cacher,
                Key.I => Outil.Image,
                Key.S => Outil.Signature,
                _ => null,
            };
            if (o != null)
            {
                e.Handled = true;
                ChoisirOutil(o.Value);
            }
        }
    }

    /// <summary>
    /// Bounds-checked access to the page views that returns null for -1, the index used with no
    /// selection.
    /// </summary>
    private VuePage? Vue(int i) => i >= 0 && i < vues.Count ? vues[i] : null;

    // ----- Pages : widgets -----

    private void ReconstruireVues()
    {
        // Any text edit in progress is ended before its views are discarded, and each view is
        // released before the list is cleared.
        EditionTexte?.TerminerEdition();
        foreach (VuePage v in vues) v.Liberer();
        vues.Clear();
        pagesPanel.Children.Clear();
        if (Doc == null) return;

        // In a fit mode the zoom is recomputed first, so each new view is sized with the fitted
        // value.
        if (modeZoom != "libre") CalculerZoomMode();
        for (int i = 0; i < Doc.Pages; i++)
        {
            var vue = new VuePage(this, i);
            vue.Dimensionner();
            vues.Add(vue);

            pagesPanel.Children.Add(new Border
            {
                Child = vue,
                BoxShadow = new BoxShadows(new BoxShadow
                {
                    Blur = 10,
                    OffsetY = 2,
                    Color = Avalonia.Media.Color.FromArgb(70, 0, 0, 0),
                }),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            });
        }
        // Visibles runs after layout has placed the new views, because it measures their
        // positions.
        Avalonia.Threading.Dispatcher.UIThread.Post(Visibles, Avalonia.Threading.DispatcherPriority.Background);
    }

    private void Visibles()
    {
        if (Doc == null || defile == null) return;
        // Views are loaded from 0.6 viewport heights above to 1.6 below and released beyond 5
        // above or 6 below, and views in between keep their state. With an 800-high viewport, a
        // view loads if its bottom exceeds -480 and its top is under 1280, and is released if its
        // bottom is under -4000 or its top exceeds 4800.
        double haut = defile.Viewport.Height;
        for (int i = 0; i < vues.Count; i++)
        {
            VuePage v = vues[i];
            var en = v.TranslatePoint(new Point(0, 0), defile);
            // TranslatePoint gives null when no transform to defile exists, and such views are
            // skipped.
            if (en == null) continue;
            double top = en.Value.Y;
            if (top + v.Height > -haut * 0.6 && top < haut * 1.6) v.Demander();
            else if (top + v.Height < -haut * 5 || top > haut * 6) v.Liberer();
        }
    }

    private void SuivrePageActive()
    {
        if (Doc == null || vues.Count == 0) return;
        // The active page is the first view whose bottom edge, plus 9, reaches a third of the
        // viewport height; with a 900-high viewport the threshold is 300, so a page whose bottom
        // plus 9 is 280 is passed over.
        double seuil = defile.Viewport.Height / 3;
        for (int i = 0; i < vues.Count; i++)
        {
            var en = vues[i].TranslatePoint(new Point(0, 0), defile);
            if (en == null) continue;
            double bas = en.Value.Y + vues[i].Height + 9;
            if (bas >= seuil)
            {
                if (i != pageActive) { pageActive = i; MettreAJourMinisChoix(); MettreAJourEtat(); }
                return;
            }
        }
    }

    public void PageActive(int i)
    {
        // Returning early on an unchanged index avoids refreshing the thumbnail choice and the
        // status for nothing.
        if (i == pageActive) return;
        pageActive = i;
        MettreAJourMinisChoix();
        MettreAJourEtat();
    }

    private void AllerPage(int i)
    {
        if (Doc == null || vues.Count == 0) return;
        // Des vues tout juste refaites n'ont pas encore leur place : on y revient après la mise en page.
        if (!pagesPanel.IsArrangeValid)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => AllerPage(i), Avalonia.Threading.DispatcherPriority.Background);
            return;
        }
        // Clamping sends requests such as -1 or Pages to the first or last page.
        i = Math.Clamp(i, 0, vues.Count - 1);
        var en = vues[i].TranslatePoint(new Point(0, 0), pagesPanel);
        // The page top is placed 12 units below the viewport top, and the offset never goes below
        // zero.
        if (en != null) defile.Offset = new Vector(defile.Offset.X, Math.Max(0, en.Value.Y - 12));
        pageActive = i;
        MettreAJourMinisChoix();
        MettreAJourEtat();
        // The guard covers a thumbnail list shorter than the list of views.
        if (i < minis.Count) minis[i].BringIntoView();
    }

    // ----- Zoom -----

    private void CalculerZoomMode()
    {
        if (Doc == null || Doc.Pages == 0) return;
        // The available space is the scroller's size minus fixed margins, at least 200. When
        // defile is null, the defaults are 900 by 600.
        double disponibleL = Math.Max(200, (defile?.Bounds.Width ?? 900) - 70);
        double disponibleH = Math.Max(200, (defile?.Bounds.Height ?? 600) - 44);
        int p = Math.Clamp(pageActive, 0, Doc.Pages - 1);
        // Width mode fits the widest of the first 50 pages. For example, 830 available and a
        // widest width of 595 give 595 * 96 / 72 = 793.3, so z = 830 / 793.3 ≈ 1.046, capped at 2.
        double maxW = Enumerable.Range(0, Math.Min(Doc.Pages, 50)).Max(i => Doc.Taille(i).Largeur);
        var (w, h) = Doc.Taille(p);
        // Page mode fits the active page in both directions and keeps the smaller ratio, so the
        // whole page is visible.
        double z = modeZoom == "page"
            ? Math.Min(disponibleL / (w * 96 / 72), disponibleH / (h * 96 / 72))
            : disponibleL / (maxW * 96 / 72);
        if (modeZoom == "largeur") z = Math.Min(z, 2);
        Zoom = Math.Clamp(z, 0.1, 6);
    }

    private void AppliquerModeZoom()
    {
        double avant = Zoom;
        CalculerZoomMode();
        // A change of 0.002 or less is ignored, which avoids a resize and scroll pass for a
        // negligible difference.
        if (Math.Abs(avant - Zoom) > 0.002) RedimensionnerVues(avant);
    }

    private void ZoomMode(string mode)
    {
        modeZoom = mode;
        double avant = Zoom;
        CalculerZoomMode();
        RedimensionnerVues(avant);
        // After the resize, the active page is scrolled into place once layout has settled, so the
        // fitted page lines up with the viewport.
        if (mode == "page")
            Avalonia.Threading.Dispatcher.UIThread.Post(() => AllerPage(pageActive), Avalonia.Threading.DispatcherPriority.Background);
    }

    private void Zoomer(double facteur)
    {
        modeZoom = "libre";
        ChangerZoom(Zoom * facteur);
    }

    private void ChangerZoom(double z)
    {
        double avant = Zoom;
        // The zoom is clamped to 0.1–6; for example, Zoomer(1.2) at 5.5 asks for 6.6 and gets 6.
        Zoom = Math.Clamp(z, 0.1, 6);
        RedimensionnerVues(avant);
    }

    /// <summary>Redimensionne les pages en gardant le centre de la vue fixe et recentre la défilement.</summary>
    private void RedimensionnerVues(double avant)
    {
        if (defile == null) return;
        double cx = defile.Offset.X + defile.Viewport.Width / 2;
        double cy = defile.Offset.Y + defile.Viewport.Height / 2;
        // r scales the old centre point. With a centre at y 1000 and a zoom going from 1 to 1.5, r
        // is 1.5 and the new centre is 1500, so the offset becomes 1500 minus half the viewport
        // height.
        double r = Zoom / avant;
        foreach (VuePage v in vues) v.Dimensionner();
        EditionTexte?.RafraichirBoite();
        MettreAJourEtat();
        // The offset is set after layout has applied the new view sizes, so the enlarged extent
        // exists before it is applied.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            defile.Offset = new Vector(Math.Max(0, cx * r - defile.Viewport.Width / 2),
                Math.Max(0, cy * r - defile.Viewport.Height / 2));
            Visibles();
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    // ----- Miniatures -----

    private void ConstruireMinis()
    {
        minis.Clear();
        imagesMinis.Clear();
        miniPanel.Children.Clear();
        // Only chosen page indices below the page count are kept, and all of them are dropped when
        // no document is open.
        pagesChoisies.RemoveWhere(i => Doc == null || i >= Doc.Pages);
        if (Doc == null) return;
        // miniGeneration records the Generation these thumbnails were built for, and minisFaites
        // is cleared so that no page counts as done.
        miniGeneration = Generation;
        minisFaites.Clear();
        for (int i = 0; i < Doc.Pages; i++)
        {
            var (w, h) = Doc.Taille(i);
            double largeur = 120;
            // Thumbnails are 120 wide with a height that follows the page ratio, capped at 200.
            // Pages taller than 5:3 are fitted to 200 high instead. A 595 × 842 page gives 120 ×
            // 169.8, and a 100 × 400 strip gives 50 × 200.
            double hauteur = Math.Min(200, largeur * h / w);
            if (h / w > 5.0 / 3) { hauteur = 200; largeur = 200 * w / h; }
            var image = new Miniature { Width = largeur, Height = hauteur };
            imagesMinis[i] = image;

            var cadre = new Border
            {
                Child = new StackPanel
                {
                    Children =
                    {
                        new Border { Child = image, Background = Avalonia.Media.Brushes.White,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                            BoxShadow = new BoxShadows(new BoxShadow { Blur = 4, OffsetY = 1,
                                Color = Avalonia.Media.Color.FromArgb(60, 0, 0, 0) }) },
                        Themes.Lier(new TextBlock { Text = (i + 1).ToString(),
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                            FontSize = 12, Margin = new Thickness(0, 4, 0, 0) },
                            TextBlock.ForegroundProperty, "pf.Doux"),
                    },
                },
                Padding = new Thickness(6),
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(2),
                BorderBrush = Avalonia.Media.Brushes.Transparent,
                Background = Avalonia.Media.Brushes.Transparent,
                Tag = i,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            // page copies i because the for-loop variable is shared across iterations, and each
            // handler needs its own index.
            int page = i;
            cadre.PointerPressed += (_, e) => MiniAppui(page, e);
            cadre.PointerMoved += (_, e) => MiniGlisse(e);
            cadre.PointerReleased += (_, e) => MiniRelache(e);
            cadre.ContextMenu = MenuMini();
            minis.Add(cadre);
            miniPanel.Children.Add(cadre);
        }
        MettreAJourMinisChoix();
        // As with the page views, MinisVisibles is deferred until the new thumbnails have been
        // laid out.
        Avalonia.Threading.Dispatcher.UIThread.Post(MinisVisibles, Avalonia.Threading.DispatcherPriority.Background);
    }
}
