using System;
using System.Collections.Generic;

namespace Registration.Secrets;

/// <summary>
/// Camp de secret al unui obiect config: citirea valorii si scrierea (golirea) ei in config.
/// </summary>
public sealed record SecretField<TConfig>(string Name, Func<TConfig, string?> Read, Action<TConfig, string> Write);

public static class SecretIntake
{
    /// <summary>
    /// Trece secretele completate sau bifate pt. stergere din config in store si le goleste in config.
    /// Returneaza: daca a schimbat ceva in store, si numele secretelor din store, separate prin virgula.
    /// </summary>
    public static (bool Changed, string Names) Absorb<TConfig>(TConfig config, SecretStore store, IEnumerable<SecretField<TConfig>> fields, string? clear)
    {
        bool changed = false;
        // Comma-separated names, trimmed, empty pieces dropped; matching below is case-sensitive.
        var clearing = (clear ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (SecretField<TConfig> field in fields)
        {
            // A non-blank entry wins over a clear request for the same name and is stored trimmed.
            string? filled = field.Read(config)?.Trim();
            if (!string.IsNullOrEmpty(filled))
            {
                store.Set(field.Name, filled);
                // The plain value is blanked in config so that only the store keeps it.
                field.Write(config, string.Empty);
                changed = true;
            }
            else if (clearing.Contains(field.Name, StringComparer.Ordinal))
            {
                store.Set(field.Name, null);
                changed = true;
            }

            // un camp null devine string gol in config.
            if (field.Read(config) is null)
            {
                field.Write(config, string.Empty);
            }
        }

        // The list comes from the store, so it includes secrets set earlier, not only this call's.
        return (changed, string.Join(",", store.Names()));
    }
}
