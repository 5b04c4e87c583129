// Stand-in for the registry's sync server, which can't be had here: one in-memory object that
// serves ISyncTransport for any number of devices. It keeps every pushed change in order, with a
// sequence number and the device that pushed it, and answers a pull with what the other devices
// pushed after `since`. It reports no plan date (unpaid) unless a test sets PlanUntil itself.
namespace Ixvivik.Sync.Stubs;

public sealed class InMemorySyncServer : ISyncTransport
{
    private readonly List<(RemoteChange Change, string DeviceId)> _log = [];

    /// <summary>The plan date sent with every pull; null unless a test's own call sets it.</summary>
    public DateTime? PlanUntil { get; set; }

    public Task PushAsync(PushRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (_log)
            foreach (var c in request.Changes)
                _log.Add((new RemoteChange(_log.Count + 1, c.Entity, c.Op, c.CollectionId, c.RecordId, c.Payload), request.DeviceId));
        return Task.CompletedTask;
    }

    public Task<PullResponse> PullAsync(string deviceId, long since, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (_log)
        {
            var changes = _log.Where(e => e.Change.Seq > since && e.DeviceId != deviceId).Select(e => e.Change).ToList();
            return Task.FromResult(new PullResponse(_log.Count, changes, PlanUntil));
        }
    }
}
