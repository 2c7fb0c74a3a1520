using System;

namespace Registration.Security;

/// <summary>
/// Rezultatul verificarii unui token.
/// </summary>
/// <param name="Error">Null daca tokenul e valid; altfel motivul respingerii.</param>
/// <param name="Issued">Momentul emiterii tokenului.</param>
/// <param name="PowBits">
/// Dificultatea proof-of-work cu care a fost emis tokenul (biti de zerouri in SHA-256); 0 la esec.
/// </param>
public sealed record TokenCheck(string? Error, DateTimeOffset Issued, int PowBits)
{
    /// <summary>
    /// Failures carry default Issued and zero PowBits, so only Error tells success from failure.
    /// </summary>
    public static TokenCheck Fail(string error) => new(error, default, 0);
}
