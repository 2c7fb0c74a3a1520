using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace Registration.Security;

/// <summary>
/// Proof-of-work pentru emiterea tokenului: SHA256("token:solutie") trebuie sa inceapa cu
/// atatia biti zero cat pretinde tokenul. Cost de ~2^bits hash-uri per token.
/// </summary>
public static class ProofOfWork
{
    public static bool Verify(string token, string solution, int bits)
    {
        // A difficulty of zero or less needs no solution.
        if (bits <= 0)
        {
            return true;
        }

        // Only 1 to 20 ASCII digits are accepted, the same form Solve builds from its counter.
        if (string.IsNullOrEmpty(solution) || solution.Length > 20 || !solution.All(char.IsAsciiDigit))
        {
            return false;
        }

        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(token + ":" + solution));
        return LeadingZeroBits(hash) >= bits;
    }

    /// <summary>
    /// Counts zero bits from the top of byte 0: bytes 00 00 1F give 8 + 8 + 3 = 19.
    /// </summary>
    public static int LeadingZeroBits(ReadOnlySpan<byte> hash)
    {
        int zeroBits = 0;

        foreach (byte b in hash)
        {
            if (b == 0)
            {
                zeroBits += 8;
                continue;
            }

            // LeadingZeroCount lucreaza pe uint: se scad cei 24 de biti superiori.
            return zeroBits + BitOperations.LeadingZeroCount(b) - 24;
        }

        return zeroBits;
    }

    internal static string Solve(string token, int bits)
    {
        // Tries 0, 1, 2 and so on, returning the first counter that verifies.
        for (long i = 0; ; i++)
        {
            string solution = i.ToString(CultureInfo.InvariantCulture);
            if (Verify(token, solution, bits))
            {
                return solution;
            }
        }
    }
}
