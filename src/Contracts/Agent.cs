using System.Text.Json;

namespace Welneza.PrintAgent.Contracts;

/// <summary>The one set of JSON options for everything on the pipe: camelCase names.</summary>
public static class AgentJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>Absent or null params give default.</summary>
    public static T? FromElement<T>(JsonElement? element) =>
        element is { ValueKind: not (JsonValueKind.Undefined or JsonValueKind.Null) } value
            ? value.Deserialize<T>(Options)
            : default;

    public static JsonElement ToElement<T>(T value) => JsonSerializer.SerializeToElement(value, Options);
}

public enum SecretKind
{
    InstallationRefreshToken,
    FirebaseApiKey,
}

public sealed record PingResponse(bool Ok, long Time);

public sealed record ShutdownResponse(bool Ok);

/// <summary>StartedAt in Unix ms; PrinterCount is the count of the last printer listing.</summary>
public sealed record AgentStatusDto(long StartedAt, int PrinterCount, int JobCount, CloudStateNotification Cloud);
