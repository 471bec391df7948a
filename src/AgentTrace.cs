namespace Welneza.PrintAgent.Core;

/// <summary>The agent's log: one timestamped line a message, on standard error.</summary>
public static class AgentTrace
{
    public static void Write(string message)
    {
        Console.Error.WriteLine($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {message}");
    }
}
