using Welneza.PrintAgent.Contracts;

namespace Welneza.PrintAgent.Core.Cloud;

/// <summary>Where the cloud is: the API's base URL and the Realtime Database's root URL.</summary>
public sealed record CloudConfig(string ServerBaseUrl, string DatabaseUrl);

/// <summary>The signed-in shop and this agent's id in it.</summary>
public sealed record CloudSession(string ShopId, string AgentId);

/// <summary>
/// The cloud side's shared state: config, session and the secrets behind the sign-in.
/// </summary>
public sealed class AgentCloudContext
{
    private readonly ISecretStore _secrets;
    private CloudConfig? _config;
    private CloudSession? _session;

    public AgentCloudContext(ISecretStore secrets, CloudConfig? config = null, CloudSession? session = null)
    {
        _secrets = secrets;
        _config = config;
        _session = session;
    }

    /// <summary>Raised when Config or Session is replaced.</summary>
    public event Action? Changed;

    /// <summary>Raised when a session is installed.</summary>
    public event Action? SessionRenewed;

    public CloudConfig? Config
    {
        get => Volatile.Read(ref _config);
        set
        {
            Volatile.Write(ref _config, value);
            Changed?.Invoke();
        }
    }

    public CloudSession? Session
    {
        get => Volatile.Read(ref _session);
        set
        {
            Volatile.Write(ref _session, value);
            Changed?.Invoke();
            if (value is not null)
                SessionRenewed?.Invoke();
        }
    }

    /// <summary>Reads a secret; a missing one means the PC must be signed in again.</summary>
    public string NeedSecret(SecretKind kind) =>
        _secrets.Get(kind) is { Length: > 0 } secret
            ? secret
            : throw new TokenInvalidException($"The {kind} secret is missing: sign in again.");
}
