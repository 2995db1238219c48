/*
 * Builds a random password of the requested length, each character drawn uniformly from Alphabet
 * by the cryptographic generator.
 */
using System.Security.Cryptography;
using SolriRio.Contracts.Services;

namespace SolriRio.Services;

public sealed class PasswordSuggestionGenerator : IPasswordSuggestionGenerator
{
    private const string Alphabet =
        "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789!#$%&*+-=?@_";

    public string Generate(int length) => RandomNumberGenerator.GetString(Alphabet, length);
}
