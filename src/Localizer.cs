using System;
using System.Globalization;
using System.Linq;

namespace Registration.Localization;

/// <summary>The plugin's two languages. Helpers take (ro, en) explicitly.</summary>
public static class Localizer
{
    /// <summary>
    /// Null until UseServerCulture runs; ServerLanguage then normalizes null to "en".
    /// </summary>
    private static Func<string?>? _serverCulture;

    /// <summary>Stashed by the plugin's load path: the source of the host's UI culture.</summary>
    /// <param name="culture">Returns the host's UI culture code.</param>
    public static void UseServerCulture(Func<string?> culture) => _serverCulture = culture;

    /// <summary>The host's UI language; English when it cannot be read.</summary>
    public static string ServerLanguage
    {
        get
        {
            // Any exception from the host delegate falls back to English, so picking text never
            // throws here.
            try { return Normalize(_serverCulture?.Invoke()); }
            catch (Exception) { return "en"; }
        }
    }

    /// <summary>The shared literal shape: operator language else English.</summary>
    /// <param name="ro">The Romanian text.</param>
    /// <param name="en">The English text.</param>
    /// <returns>The text for the host's UI language.</returns>
    public static string Pick(string ro, string en) => ServerLanguage == "ro" ? ro : en;

    /// <summary>The plugin's own name.</summary>
    public static string Product => Pick("Înregistrare", "Registration");

    /// <summary>Collapses any culture to the plugin's vocabulary ("ro" binds; everything else is English).</summary>
    /// <param name="culture">A culture code or null.</param>
    /// <returns>"ro" or "en".</returns>
    public static string Normalize(string? culture)
        => culture != null && culture.TrimStart().StartsWith("ro", StringComparison.OrdinalIgnoreCase)
            ? "ro"
            : "en";

    /// <summary>
    /// The first acceptable language of an RFC 9110 Accept-Language list:
    /// comma-separated, q-weighted, the highest q wins, ties take the earlier
    /// entry; "*", q=0 and languages other than ro and en are excluded. Malformed segments are skipped
    /// silently. An absent or all-zero header yields the host's own language.
    /// </summary>
    /// <param name="acceptLanguage">The header value, possibly null.</param>
    /// <returns>"ro" or "en".</returns>
    public static string VisitorLanguage(string? acceptLanguage)
    {
        if (string.IsNullOrWhiteSpace(acceptLanguage))
        {
            return ServerLanguage;
        }

        // When nothing survives the filter, FirstOrDefault returns the default tuple, whose Tag is
        // null. The pattern fails, so "*, fr;q=0" yields the host language.
        return acceptLanguage.Split(',')
            .Select((part, index) =>
            {
                // Split always yields at least one element, so bits[0] exists even for an empty
                // segment, which the filter then drops.
                string[] bits = part.Split(';');
                double q = 1.0;
                foreach (string raw in bits.Skip(1))
                {
                    string param = raw.Trim();
                    // Invariant culture lets "0.8" parse under any host locale. An unparsable q
                    // keeps the prior weight, and a later q= overrides an earlier one.
                    if (param.StartsWith("q=", StringComparison.OrdinalIgnoreCase)
                        && double.TryParse(param[2..], NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
                    {
                        q = parsed;
                    }
                }

                // Index settles equal-q ties in header order: "en, ro" gives en, while "en;q=0.8,
                // ro" gives ro at 1.0.
                return (Tag: bits[0].Trim(), Q: q, Index: index);
            })
            .Where(x => x.Tag.Length > 0 && x.Tag != "*" && x.Q > 0)
            // Only the plugin's two languages count, so "fr, ro;q=0.8" gives ro.
            .Where(x => Normalize(x.Tag) == "ro" || x.Tag.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.Q)
            .ThenBy(x => x.Index)
            .FirstOrDefault().Tag is { } first
                ? Normalize(first)
                : ServerLanguage;
    }

    /// <summary>
    /// The visitor's preferred-language text, judged from the Accept-Language
    /// request header.
    /// </summary>
    /// <param name="acceptLanguage">The request's Accept-Language value, possibly null.</param>
    /// <param name="ro">The Romanian text.</param>
    /// <param name="en">The English text.</param>
    /// <returns>The text for the visitor's preferred language.</returns>
    public static string ForVisitor(string? acceptLanguage, string ro, string en)
        => VisitorLanguage(acceptLanguage) == "ro" ? ro : en;
}
