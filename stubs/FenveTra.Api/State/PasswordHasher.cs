// Stand-in for the FenveTra API (not the product's server): PBKDF2 password hashing.
using System.Security.Cryptography;

namespace FenveTra.Api.State;

public static class PasswordHasher
{
    public const int MinimumLength = 12;
    private const int Iterations = 100_000;
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    /// <summary>Checked against when the e-mail is unknown, so that such a failure costs the same time.</summary>
    public static readonly PasswordHash Unknown = Hash(Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)));

    public static PasswordHash Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        return new PasswordHash
        {
            Salt = Convert.ToBase64String(salt),
            Hash = Convert.ToBase64String(Derive(password, salt, Iterations, HashBytes)),
            Iterations = Iterations,
        };
    }

    public static bool Verify(string? password, PasswordHash stored)
    {
        if (string.IsNullOrEmpty(password)) return false;
        var expected = Convert.FromBase64String(stored.Hash);
        var actual = Derive(password, Convert.FromBase64String(stored.Salt), stored.Iterations, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    private static byte[] Derive(string password, byte[] salt, int iterations, int length) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, length);
}
