/*
 * Builds the main window's status bar, its working area (thumbnail column, right-hand panel and
 * scrolling page view) and the home screen with its action cards and recent files, plus helpers
 * that build menus. The controls created here are kept in fields such as statutMessage, zoomTexte,
 * miniDefile and defile, which scroll, resize and wheel handlers wire to Visibles, MinisVisibles,
 * SuivrePageActive and Zoomer. Every colour goes through Themes.Lier with a "pf." key, and its
 * result is used as the control itself. Item records each menu entry that has a condition in
 * menusActifs, and MettreAJourMenus re-evaluates those conditions, so it has to be called again
 * whenever the state they read changes.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace PdfFacile
{
    public sealed partial class FenetrePrincipale : Window
    {
        /// <summary>Barre de statut. Un seul libellé de message : les erreurs y sont montrées à voix basse
        /// au lieu de monopoliser le Titre ou le panneau de droite.</summary>
        private Control ConstruireStatut()
        {
            // Local factory for the small status-bar buttons: a transparent button with a tooltip
            // whose click runs the given action. Being static, it captures nothing itself, and
            // instance state reaches it only through the lambdas passed in.
            static Button Petit(string t, string bulle, Action action)
            {
                var b = new Button { Content = t, Padding = new Thickness(10, 1), Background = Brushes.Transparent,
                    VerticalAlignment = VerticalAlignment.Center };
                ToolTip.SetTip(b, bulle); b.Click += (_, _) => action(); return b;
            }
            // The three text blocks are kept in fields so that other methods can change the page,
            // message and zoom text after the bar is built.
            statutPage = Themes.Lier(new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0) }, TextBlock.ForegroundProperty, "pf.Doux");
            // The message sits in the star column, so ellipsis trimming shortens a long message
            // instead of pushing the zoom controls off the bar.
            statutMessage = Themes.Lier(new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0), TextTrimming = TextTrimming.CharacterEllipsis }, TextBlock.ForegroundProperty, "pf.Doux");
            // A fixed width keeps the −/+ buttons from shifting when the zoom text changes length.
            zoomTexte = Themes.Lier(new TextBlock { VerticalAlignment = VerticalAlignment.Center, Width = 52, TextAlignment = TextAlignment.Center }, TextBlock.ForegroundProperty, "pf.Encre");
            var z = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
            z.Children.Add(Petit(L.T("zoom.largeur"), L.T("bulle.largeur"), () => ZoomMode("largeur")));
            z.Children.Add(Petit(L.T("zoom.page"), L.T("bulle.pageEntiere"), () => ZoomMode("page")));
            // The two factors are reciprocals, 1/1.2 ≈ 0.833 and 1.2.
            z.Children.Add(Petit("−", L.T("menu.zoomMoins"), () => Zoomer(1 / 1.2)));
            z.Children.Add(zoomTexte);
            z.Children.Add(Petit("+", L.T("menu.zoomPlus"), () => Zoomer(1.2)));

            // Auto,*,Auto: page label on the left, message taking all the remaining width, zoom
            // controls on the right.
            var grille = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Height = 32 };
            grille.Children.Add(statutPage);
            Grid.SetColumn(statutMessage, 1); grille.Children.Add(statutMessage);
            Grid.SetColumn(z, 2); grille.Children.Add(z);
            // Only the top edge gets a border line, separating the bar from the content above it.
            return Themes.Lier(Themes.Lier(new Border { Child = grille, BorderThickness = new Thickness(0, 1, 0, 0) },
                Border.BackgroundProperty, "pf.Barre"), Border.BorderBrushProperty, "pf.Filet");
        }

        /// <summary>
        /// The order of insertion matters: both side panels are docked first, and the page view is
        /// added last so that it fills whatever space remains between them.
        /// </summary>
        private DockPanel ConstruireEspace()
        {
            var dp = new DockPanel();

            // Les miniatures à gauche, comme dans tous les lecteurs : sans cela, le seul moyen de se déplacer
            // dans un document de quarante pages est de défiler.
            miniPanel = new StackPanel { Spacing = 10, Margin = new Thickness(10, 12) };
            // Horizontal scrolling is turned off, so thumbnails must fit the 168-pixel column.
            miniDefile = new ScrollViewer { Content = miniPanel, Width = 168, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
            // Thumbnails are loaded only as they come into view, so scrolling this column triggers
            // MinisVisibles.
            miniDefile.ScrollChanged += (_, _) => MinisVisibles();   // chargement à la demande au défilement
            var miniBord = Themes.Lier(Themes.Lier(new Border { Child = miniDefile, BorderThickness = new Thickness(0, 0, 1, 0) },
                Border.BackgroundProperty, "pf.Panneau"), Border.BorderBrushProperty, "pf.Filet");
            DockPanel.SetDock(miniBord, Dock.Left);
            dp.Children.Add(miniBord);

            panneau = new StackPanel { Spacing = 10, Margin = new Thickness(14, 14) };
            panneauBord = Themes.Lier(Themes.Lier(new Border { Width = 264, BorderThickness = new Thickness(1, 0, 0, 0),
                Child = new ScrollViewer { Content = panneau, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled } },
                Border.BackgroundProperty, "pf.Panneau"), Border.BorderBrushProperty, "pf.Filet");
            DockPanel.SetDock(panneauBord, Dock.Right);
            dp.Children.Add(panneauBord);

            pagesPanel = new StackPanel { Spacing = 18, Margin = new Thickness(24, 20), HorizontalAlignment = HorizontalAlignment.Center };
            defile = new ScrollViewer { Content = pagesPanel,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Focusable = true };
            Themes.Lier(defile, Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, "pf.Bureau");
            // Each scroll of the page view refreshes the visible pages and the active page.
            defile.ScrollChanged += (_, _) => { Visibles(); SuivrePageActive(); };
            // On resize, any mode other than "libre" (the buttons set "largeur" or "page") is
            // applied again, so fit-to-width and whole-page follow the window size, while a free
            // zoom keeps its factor.
            defile.SizeChanged += (_, _) => { if (modeZoom != "libre") AppliquerModeZoom(); Visibles(); };
            // Registered for the tunnelling phase so the handler sees Ctrl+wheel before the
            // ScrollViewer does; marking it handled stops the view from also scrolling. A wheel
            // step up (Delta.Y > 0) zooms in by 1.1, a step down by 1/1.1.
            defile.AddHandler(InputElement.PointerWheelChangedEvent, (_, e) =>
            {
                if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
                e.Handled = true; Zoomer(e.Delta.Y > 0 ? 1.1 : 1 / 1.1);
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            dp.Children.Add(defile);
            return dp;
        }

        /// <summary>
        /// Lays out six action cards in a two-column, three-row grid, with the logo and title above
        /// them and the recent files below.
        /// </summary>
        private Panel ConstruireAccueil()
        {
            // Logo d'abord, actions ensuite, récents en dernier : c'est ce qui arrive par le haut de l'écran.
            var grille = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                HorizontalAlignment = HorizontalAlignment.Center };
            // Adds a card to the grid and places it in the given column and row.
            void Placer(Control carte, int colonne, int ligne)
            {
                grille.Children.Add(carte); Grid.SetColumn(carte, colonne); Grid.SetRow(carte, ligne);
            }

            // Each card gets an icon path, a localized title and detail, its action and a flag;
            // only the sixth card passes true.
            Placer(Carte("M10,4 H4 C2.9,4 2,4.9 2,6 V18 C2,19.1 2.9,20 4,20 H20 C21.1,20 22,19.1 22,18 V8 C22,6.9 21.1,6 20,6 H12 Z",
                L.T("accueil.ouvrir"), L.T("accueil.ouvrir.detail"), () => Ouvrir(), false), 0, 0);
            Placer(Carte("M5,4 H19 V7.5 H17 V6 H13.2 V18 H15 V20 H9 V18 H10.8 V6 H7 V7.5 H5 Z",
                L.T("accueil.nouveau"), L.T("accueil.nouveau.detail"), () => NouveauVide(), false), 1, 0);
            Placer(Carte("M21,19 V5 C21,3.9 20.1,3 19,3 H5 C3.9,3 3,3.9 3,5 V19 C3,20.1 3.9,21 5,21 H19 C20.1,21 21,20.1 21,19 Z M8.5,13.5 L11,16.5 L14.5,12 L19,18 H5 Z",
                L.T("accueil.images"), L.T("accueil.images.detail"), () => DepuisImages(), false), 0, 1);
            Placer(Carte("M17,3 H5 C3.9,3 3,3.9 3,5 V19 C3,20.1 3.9,21 5,21 H19 C20.1,21 21,20.1 21,19 V7 Z M12,19 C10.3,19 9,17.7 9,16 C9,14.3 10.3,13 12,13 C13.7,13 15,14.3 15,16 C15,17.7 13.7,19 12,19 Z M15,9 H5 V5 H15 Z",
                L.T("accueil.document"), L.T("accueil.document.detail"), () => DepuisDocument(), false), 1, 1);
            Placer(Carte("M3,10 H12 V21 H3 Z M17,3 C19.2,3 21,4.8 21,7 C21,9.2 19.2,11 17,11 C14.8,11 13,9.2 13,7 C13,4.8 14.8,3 17,3 Z",
                L.T("accueil.assembler"), L.T("accueil.assembler.detail"), () => Assembler(), false), 0, 2);
            // This card's action only shows an information dialog with the "accueil.bientot" text.
            Placer(Carte("M2,16 C5,8 7,6 8,10 C9,14 8,18 10,16 C12,14 13,8 15,10 C16.5,11.5 16,15 18,14 C19,13.5 20,12 22,12 M2,21 H22",
                L.T("accueil.signer"), L.T("accueil.signer.detail"), () => Dialogue.Info(this, L.T("accueil.bientot")), true), 1, 2);

            var recents = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0), MinWidth = 600 };
            // Recent paths whose file no longer exists are skipped before the first six are taken.
            // With none left, even the heading is omitted and the panel stays empty.
            var liste = R.Recents.Where(File.Exists).Take(6).ToList();
            if (liste.Count > 0)
            {
                recents.Children.Add(Themes.Lier(new TextBlock { Text = L.T("accueil.recents"), FontWeight = FontWeight.SemiBold,
                    Margin = new Thickness(8, 0, 0, 6) }, TextBlock.ForegroundProperty, "pf.Doux"));
                foreach (var f in liste)
                {
                    var b = new Button { Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 5) };
                    var ligne = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                    ligne.Children.Add(Themes.Lier(new TextBlock { Text = Path.GetFileName(f), FontWeight = FontWeight.SemiBold }, TextBlock.ForegroundProperty, "pf.Encre"));
                    ligne.Children.Add(Themes.Lier(new TextBlock { Text = Path.GetDirectoryName(f), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 420 }, TextBlock.ForegroundProperty, "pf.Doux"));
                    b.Content = ligne;
                    // f is a fresh variable on each foreach iteration, so each button opens its
                    // own path. Any exception from the open is caught inside the handler, so it
                    // does not propagate out of the async click.
                    b.Click += async (_, _) => { try { await OuvrirPdf(f); } catch { } };
                    recents.Children.Add(b);
                }
            }

            var accueilContenu = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 6, Margin = new Thickness(20) };
            accueilContenu.Children.Add(new Image { Source = Logo(), Width = 72, Height = 72, HorizontalAlignment = HorizontalAlignment.Center });
            accueilContenu.Children.Add(Themes.Lier(new TextBlock { Text = "PDF Facile", FontSize = 30, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center }, TextBlock.ForegroundProperty, "pf.Encre"));
            accueilContenu.Children.Add(Themes.Lier(new TextBlock { Text = L.T("accueil.sous"), FontSize = 15,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 16) }, TextBlock.ForegroundProperty, "pf.Doux"));
            accueilContenu.Children.Add(grille);
            accueilContenu.Children.Add(Themes.Lier(new TextBlock { Text = L.T("accueil.glisser"), FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) }, TextBlock.ForegroundProperty, "pf.Doux"));
            accueilContenu.Children.Add(recents);

            // The ScrollViewer lets the home content scroll when the window is smaller than it.
            return Themes.Lier(new Panel { Children = { new ScrollViewer { Content = accueilContenu } } }, Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, "pf.Fond");
        }

        private static Bitmap Logo()
        {
            // The bitmap is cached in the static field logo after the first successful load. If
            // loading throws, null is returned and nothing is cached, so the next call tries
            // again.
            try { return logo ??= new Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri("avares://PdfFacile/logo.png"), null)); }
            catch { return null; }
        }

        /// <summary>
        /// Builds a menu entry from a localization key. A shortcut written with Ctrl is shown with
        /// Cmd on macOS, e.g. "Ctrl+O" becomes "Cmd+O". KeyGesture.Parse throws on a string it
        /// cannot read.
        /// </summary>
        private MenuItem Item(string cle, Action action, string raccourci = null, Func<bool> actif = null)
        {
            var m = new MenuItem { Header = L.T(cle) };
            if (raccourci != null)
                m.InputGesture = KeyGesture.Parse(OperatingSystem.IsMacOS() ? raccourci.Replace("Ctrl", "Cmd") : raccourci);
            m.Click += (_, _) => action();
            // Only entries given a condition are registered, and entries without one are never
            // disabled by MettreAJourMenus.
            if (actif != null) menusActifs.Add((m, actif));
            return m;
        }

        /// <summary>Chaque commande retenue avec sa condition devient active ou non, selon l'état du moment.</summary>
        private void MettreAJourMenus()
        {
            // Every registered condition is called again on each pass, in the order the entries
            // were created.
            foreach (var (item, actif) in menusActifs) item.IsEnabled = actif();
        }

        /// <summary>
        /// Because it takes plain objects, a group can mix menu entries and any other item that
        /// MenuItem.Items accepts, added in the order given.
        /// </summary>
        private static MenuItem Groupe(string cle, params object[] items)
        {
            var m = new MenuItem { Header = L.T(cle) };
            foreach (var i in items) m.Items.Add(i);
            return m;
        }
    }
}
