namespace Registration.Flow;

/// <summary>
/// Punctul comun prin care fluxul de inregistrare citeste setarile pluginului.
/// </summary>
public static class RegistrationManager
{
    /// <summary>Setarile pluginului incarcat; setari noi cat timp pluginul nu e incarcat.</summary>
    public static PluginConfiguration Settings => Plugin.Instance?.Configuration ?? new PluginConfiguration();
}
