using System;

namespace Strategy.Client;

/// <summary>Non-blocking text transport used by the Unity client.</summary>
public interface IGameTransport : IDisposable
{
    bool Connected { get; }
    string Error { get; }
    void Connect(string url);
    void Send(string message);
    /// <summary>
    /// Returns false when no message is waiting, so callers can poll without blocking.
    /// </summary>
    bool TryReceive(out string message);
}
