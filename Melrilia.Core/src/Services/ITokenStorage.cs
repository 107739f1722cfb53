namespace Melrilia.Core.Services;

/// <summary>Where the API token is kept between runs.</summary>
public interface ITokenStorage
{
    bool HasToken { get; }

    string? GetToken();

    void SetToken(string token);

    void RemoveToken();
}
