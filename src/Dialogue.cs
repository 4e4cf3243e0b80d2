/*
 * Builds the application's modal dialogs with Avalonia. Fenetre makes a fixed-width window whose
 * height follows its content, closes on Escape and reports each opening to Ouverte. Choix and
 * Saisie fill that window, await ShowDialog, and return a local that a button handler set before
 * closing. Closing by Escape or the title bar leaves that local at its start value: -1 for Choix,
 * null for Saisie.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace PdfFacile;

/// <summary>Boîtes de dialogue modales.</summary>
public static class Dialogue
{
    /// <summary>
    /// Si non null, appelé avec chaque dialogue à son ouverture.
    /// Sert à l'essai en un clic, qui veut enregistrer les captures des dialogues, sans
    /// que l'utilisateur ait à les refermer un par un.
    /// </summary>
    public static Action<Window>? Ouverte;

    public static Window Fenetre(Window? parent, double largeur, string titre = "PDF Facile")
    {
        var f = new Window
        {
            Title = titre,
            Width = largeur,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Icon = parent?.Icon                 // l'icône de l'application, sur les fenêtres
        };                                       // suivantes aussi
        Themes.Lier(f, Window.BackgroundProperty, "pf.Fond");
        // Escape closes without going through any button handler, so the caller gets the "nothing
        // chosen" value.
        f.KeyDown += (_, e) => { if (e.Key == Key.Escape) f.Close(); };
        // The hook runs on Opened, once the window is shown, so a capture sees it with its content
        // laid out.
        f.Opened += (_, _) => Ouverte?.Invoke(f);
        return f;
    }

    public static Button Bouton(string texte, bool principal = false)
    {
        var b = new Button { Content = texte, MinWidth = 96, HorizontalContentAlignment = HorizontalAlignment.Center, Padding = new Thickness(14, 6) };
        if (principal)
        {
            b.Background = Themes.PinceauAccent;
            b.Foreground = Brushes.White;
            // IsDefault lets Enter click the primary button.
            b.IsDefault = true;
        }
        return b;
    }

    static TextBlock Texte(string t) => Themes.Lier(new TextBlock { Text = t, TextWrapping = TextWrapping.Wrap, FontSize = 14 },
        TextBlock.ForegroundProperty, "pf.Encre");

    public static Task Info(Window? parent, string texte) => Choix(parent, texte, L.T("bouton.ok"));

    /// <summary>
    /// True only for index 0 ("oui"); "non" (1) and a dismissal (-1) both give false.
    /// </summary>
    public static async Task<bool> Question(Window? parent, string texte) =>
        await Choix(parent, texte, L.T("bouton.oui"), L.T("bouton.non")) == 0;

    /// <summary>Boutons rangés à droite, le premier (principal) à l'extérieur.</summary>
    public static async Task<int> Choix(Window? parent, string texte, params string[] boutons)
    {
        var f = Fenetre(parent, 480);
        var choix = -1;
        var rangee = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Margin = new Thickness(0, 18, 0, 0) };
        // Buttons are added from last to first, so boutons[0] ends up rightmost. With (oui, non)
        // the row reads "non  oui".
        for (var i = boutons.Length - 1; i >= 0; i--)
        {
            // The for variable i is shared by every iteration, so each handler needs its own copy
            // j to report the right index.
            var j = i;
            var b = Bouton(boutons[i], i == 0);
            b.Click += (_, _) => { choix = j; f.Close(); };
            rangee.Children.Add(b);
        }
        f.Content = new StackPanel { Margin = new Thickness(24, 20), Children = { Texte(texte), rangee } };
        // The click handler sets choix before Close, so the value is ready when the await resumes.
        await f.ShowDialog(parent);
        return choix;
    }

    /// <param name="confirmer">Demande la saisie deux fois (choix du mot de passe).</param>
    public static async Task<string?> Saisie(Window? parent, string question, string valeur = "",
        bool cache = false, bool confirmer = false)
    {
        var f = Fenetre(parent, 440);
        string? resultat = null;
        // With cache false, PasswordChar is '\0' and the text shows in clear.
        var boite = new TextBox { Text = valeur, PasswordChar = cache ? '•' : default, Margin = new Thickness(0, 10, 0, 0) };
        var boite2 = new TextBox { PasswordChar = '•', Margin = new Thickness(0, 8, 0, 0), Watermark = L.T("mdp.encore"), IsVisible = confirmer };
        var erreur = new TextBlock { Text = L.T("mdp.pareil"), Foreground = Themes.PinceauAccent, IsVisible = false, Margin = new Thickness(0, 6, 0, 0) };
        var ok = Bouton(L.T("bouton.ok"), true);
        var annuler = Bouton(L.T("bouton.annuler"));
        ok.Click += (_, _) =>
        {
            // A null Text counts as "", and on a mismatch the window stays open with the error
            // shown.
            if (confirmer && (boite.Text ?? "") != (boite2.Text ?? "")) { erreur.IsVisible = true; return; }
            // An empty entry returns "", which the caller can tell apart from null (cancelled).
            resultat = boite.Text ?? "";
            f.Close();
        };
        annuler.Click += (_, _) => f.Close();
        f.Content = new StackPanel
        {
            Margin = new Thickness(24, 20),
            Children =
            {
                Texte(question), boite, boite2, erreur,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8, Margin = new Thickness(0, 18, 0, 0), Children = { annuler, ok }
                }
            }
        };
        f.Opened += (_, _) =>
        {
            boite.Focus();
            // Selecting the preset value lets the user replace it by simply typing.
            boite.SelectAll();
        };
        await f.ShowDialog(parent);
        return resultat;
    }
}
