namespace PdfFacile;

// Accès pour l'essai : EssaiInterne appartient à la fenêtre principale, l'essai l'exerce
// sans passer par les menus.
public static class EssaiFenetre
{
    /// <summary>
    /// Returns the string produced by the window's internal test run for the given folder.
    /// </summary>
    public static Task<string> Lancer(FenetrePrincipale f, string dossier) => f.EssaiInterne(dossier);
}
