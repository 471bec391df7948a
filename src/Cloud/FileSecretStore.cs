using System.Text.Json;
using Welneza.PrintAgent.Contracts;

namespace Welneza.PrintAgent.Core.Cloud;

public interface ISecretStore
{
    string? Get(SecretKind kind);
}

/// <summary>
/// Secrets in a JSON file, one property a <see cref="SecretKind"/> name. On Windows the file would be
/// protected; here it is plain. Read on every call, so a new sign-in takes effect at once.
/// </summary>
public sealed class FileSecretStore : ISecretStore
{
    private readonly string _path;

    public FileSecretStore(string path)
    {
        _path = path;
    }

    public string? Get(SecretKind kind)
    {
        if (!File.Exists(_path))
            return null;
        var secrets = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path));
        return secrets is not null && secrets.TryGetValue(kind.ToString(), out var secret) ? secret : null;
    }
}
