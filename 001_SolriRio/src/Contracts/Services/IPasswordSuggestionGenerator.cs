namespace SolriRio.Contracts.Services;

public interface IPasswordSuggestionGenerator
{
    /// <summary>A new random password of <paramref name="length"/> characters.</summary>
    string Generate(int length);
}
