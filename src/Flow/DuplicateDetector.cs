using System;

namespace Registration.Flow;

/// <summary>
/// Semnal de duplicat: cod, actiune si detaliu.
/// </summary>
public sealed record DuplicateSignal(string Code, string Action, string Detail);

/// <summary>
/// Dovada de identitate a aparatului care face cererea.
/// </summary>
public sealed class DeviceEvidence
{
    public string? Device { get; set; }
    public string? Fingerprint { get; set; }
    public string[] EmbyUsers { get; set; } = [];
}

/// <summary>
/// Un dispozitiv deja cunoscut de server.
/// </summary>
public sealed record ExistingDevice(
    System.Net.IPAddress IpAddress,
    string LastUserName,
    DateTimeOffset DateLastActivity);
