namespace Registration.Storage;

/// <summary>O cerere de cont, asa cum e pastrata.</summary>
public sealed class RegistrationRecord { }

/// <summary>O folosire a codului de acces.</summary>
public sealed class CodeUse { }

/// <summary>Un vizitator blocat dupa coduri gresite.</summary>
public sealed class AccessBlock { }
