using System.Text.Json;

namespace Welneza.PrintAgent.Ipc;

/// <summary>One local RPC method, found by its name.</summary>
public interface IRpcHandler
{
    string Method { get; }

    Task<JsonElement> HandleAsync(JsonElement? @params, RpcContext context, CancellationToken cancellationToken);
}

/// <summary>The calling connection, as the pipe server numbers it.</summary>
public sealed record RpcContext(long ConnectionId);

/// <summary>A JSON-RPC error that goes back to the caller with its code.</summary>
public sealed class RpcException : Exception
{
    public const int InvalidParamsCode = -32602;

    /// <summary>Application code: no job with that id.</summary>
    public const int JobNotFoundCode = -32001;

    public RpcException(int code, string message) : base(message)
    {
        Code = code;
    }

    public int Code { get; }

    public static RpcException InvalidParams(string message) => new(InvalidParamsCode, message);

    public static RpcException JobNotFound(string id) => new(JobNotFoundCode, "job not found: " + id);
}
