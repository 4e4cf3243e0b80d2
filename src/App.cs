using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;

namespace PdfFacile;

/// <summary>L'application : le thème Fluent, les couleurs choisies, puis la fenêtre principale.</summary>
public sealed class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // Les ressources pf.* doivent exister avant que la fenêtre ne s'y lie.
        Themes.Appliquer(Reglages.Actuel.Theme);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime bureau)
        {
            var f = new FenetrePrincipale();
            bureau.MainWindow = f;
            Program.Apres(f);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
