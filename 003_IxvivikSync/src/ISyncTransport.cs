namespace Ixvivik.Sync;

/// <summary>
/// Canal hacia la API de sincronización del servidor del registro.
/// </summary>
public interface ISyncTransport
{
    Task PushAsync(PushRequest request, CancellationToken ct);
    /// <summary>
    /// since is the last stored cursor; the returned Cursor becomes the next since.
    /// </summary>
    Task<PullResponse> PullAsync(string deviceId, long since, CancellationToken ct);
}
