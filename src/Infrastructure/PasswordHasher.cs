/*
 * Hashes and verifies user passwords with PBKDF2 (HMAC-SHA256, a random 16-byte salt per hash) and
 * holds the password policy that user creation, password change and admin reset share.
 */
using System.Security.Cryptography;

namespace IxreNor.Infrastructure;

/// <summary>Outcome of a password policy check; Error holds the Arabic reason when invalid.</summary>
public sealed record PasswordPolicyResult(bool IsValid, string? Error);

/// <summary>Password hashing and policy.</summary>
public static class PasswordHasher
{
    private const int SaltSize = 16;
    private const int HashSize = 32;
    private const int Iterations = 100_000;

    /// <summary>Derives a new salt and hash for the password.</summary>
    public static void HashPassword(string password, out byte[] salt, out byte[] hash)
    {
        salt = RandomNumberGenerator.GetBytes(SaltSize);
        hash = Derive(password ?? string.Empty, salt);
    }

    /// <summary>True when the password derives the stored hash under the stored salt.</summary>
    public static bool VerifyPassword(string password, byte[] salt, byte[] hash)
    {
        if (salt == null || hash == null || salt.Length == 0 || hash.Length == 0)
            return false;
        return CryptographicOperations.FixedTimeEquals(Derive(password ?? string.Empty, salt), hash);
    }

    /// <summary>
    /// The policy the user screens state: required, at least 4 characters, no spaces.
    /// </summary>
    public static PasswordPolicyResult ValidatePolicy(string? password)
    {
        if (string.IsNullOrEmpty(password)) return new(false, "كلمة المرور مطلوبة.");
        if (password.Length < 4) return new(false, "كلمة المرور يجب أن لا تقل عن 4 أحرف.");
        if (password.Contains(' ')) return new(false, "كلمة المرور يجب أن لا تحتوي على مسافات.");
        return new(true, null);
    }

    private static byte[] Derive(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashSize);
}
