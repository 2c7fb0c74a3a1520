using System.Net;
using System.Text.RegularExpressions;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Branding;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Registration.Localization;

namespace Registration.Branding;

/// <summary>
/// Linkul de cont nou de pe ecranul de autentificare al serverului: se scrie in campul
/// LoginDisclaimer din optiunile de Branding ale serverului, ca fragment HTML,
/// intre marcajele de mai jos.
/// </summary>
public static partial class LoginLink
{
    public const string Start = "<!-- registration:start -->";
    public const string End = "<!-- registration:end -->";

    [GeneratedRegex(@"\n?" + Start + @".*?" + End + @"\n?", RegexOptions.Singleline)]
    private static partial Regex Block();

    /// <summary>
    /// Adresa paginii de inscriere: adresa publica din setari, ori, daca lipseste,
    /// ruta relativa a paginii pe adresa curenta.
    /// </summary>
    public static string PageUrl(PluginConfiguration settings, HttpRequest? request)
    {
        string? configured = settings.PublicUrl?.Trim().TrimEnd('/');
        if (!string.IsNullOrEmpty(configured))
        {
            return configured + "/Registration/Page";
        }

        return request is null
            ? "/Registration/Page"
            : $"{request.Scheme}://{request.Host}{request.PathBase}/Registration/Page";
    }

    /// <summary>
    /// Fragmentul HTML dintre marcaje, in engleza sau in romana: linkul catre
    /// pagina de inscriere, codul QR si o nota pentru televizoare.
    /// </summary>
    public static string Html(PluginConfiguration settings, bool english)
    {
        string url = PageUrl(settings, null);
        string origin = url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? url[..url.LastIndexOf("/Registration/Page", StringComparison.Ordinal)]
            : string.Empty;
        string lang = english ? "en" : "ro";
        (string intro, string buttonText, string note) = english
            ? ("Don't have an account?", "Create an account",
                "On a TV: scan the code with your phone, create the account there and type the Quick Connect code shown by the TV.")
            : ("Nu ai cont?", "Creează cont nou",
                "Pe televizor: scanează codul cu telefonul, creează contul acolo și scrie codul Quick Connect afișat de televizor.");

        return
            Start + "\n" +
            "<div class=\"registrationLogin\" style=\"text-align:center;margin:1.2em auto 0;max-width:30em\">" +
            $"<div>{WebUtility.HtmlEncode(intro)}</div>" +
            $"<p><a href=\"{WebUtility.HtmlEncode($"{url}?lang={lang}")}\" style=\"display:inline-block;padding:.7em 1.4em;border-radius:.3em;font-weight:600\">{WebUtility.HtmlEncode(buttonText)}</a></p>" +
            $"<img src=\"{WebUtility.HtmlEncode($"{origin}/Registration/Qr")}\" alt=\"\" width=\"132\" height=\"132\" style=\"background:#fff;padding:6px;border-radius:6px\">" +
            $"<div style=\"font-size:.85em;opacity:.8;margin-top:.5em\">{WebUtility.HtmlEncode(note)}</div>" +
            "</div>\n" +
            End;
    }

    /// <summary>
    /// Adauga ori scoate blocul din textul de pe ecranul de conectare, pastrand
    /// restul textului; intoarce true doar daca ceva s-a schimbat.
    /// </summary>
    public static bool Apply(IConfigurationManager config, bool show, PluginConfiguration settings, bool english, ILogger logger)
    {
        try
        {
            BrandingOptions branding = config.GetConfiguration<BrandingOptions>("branding");
            string current = branding.LoginDisclaimer ?? string.Empty;
            string stripped = Block().Replace(current, string.Empty).TrimEnd();
            string updated = show
                ? (stripped.Length > 0 ? stripped + "\n\n" : string.Empty) + Html(settings, english)
                : stripped;
            if (updated == current)
            {
                return false;
            }

            branding.LoginDisclaimer = updated.Length == 0 ? null : updated;
            config.SaveConfiguration("branding", branding);
            logger.LogInformation("Inregistrare: linkul de pe ecranul de conectare {0}", show ? Localizer.Pick("afișat", "shown") : Localizer.Pick("scos", "removed"));
            return true;
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Inregistrare: textul de conectare (Branding) nu a putut fi actualizat");
            return false;
        }
    }
}
