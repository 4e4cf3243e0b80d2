using System.Diagnostics;

namespace PdfFacile;

/// <summary>L'impression : le PDF final passe par le lecteur de l'utilisateur, qui sait imprimer.</summary>
public static class Impression
{
    /// <summary>
    /// Vrai : l'impression a été confiée à l'imprimante par défaut.
    /// Faux : le PDF est ouvert dans un lecteur, ou rien n'a pu être lancé.
    /// </summary>
    public static bool Lancer(string chemin)
    {
        // Any failure to start a process, on any platform, ends up as false rather than an
        // exception.
        try
        {
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    // The "print" verb is tried first; only when it starts without throwing does
                    // the method report that printing was handed off.
                    Process.Start(new ProcessStartInfo(chemin) { UseShellExecute = true, Verb = "print" });
                    return true;
                }
                catch
                {
                    // When the print verb fails, the file is only opened in its default viewer, so
                    // the caller learns the user must print by hand.
                    Process.Start(new ProcessStartInfo(chemin) { UseShellExecute = true });
                    return false;
                }
            }
            if (OperatingSystem.IsMacOS())
            {
                Process.Start("open", ["-a", "Preview", chemin]);
                return false;
            }
            Process.Start("xdg-open", [chemin]);
            return false;
        }
        catch
        {
            return false;
        }
    }
}
