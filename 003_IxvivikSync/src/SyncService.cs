using System.Text.Json;
using Ixvivik.Core.Localization;
using Ixvivik.Data;

namespace Ixvivik.Sync;

public enum SyncState { Idle, Syncing, Offline, Error, SignedOut }

public sealed class SyncService
{
    private readonly SyncStore _store;
    private readonly RelationalEngine _engine;
    private readonly RecordRepository _records;
    private readonly ISyncTransport _transport;

    public SyncService(SyncStore store, RelationalEngine engine, RecordRepository records, ISyncTransport transport)
    {
        _store = store;
        _engine = engine;
        _records = records;
        _transport = transport;
    }

    // El estado/tooltip del ícono son compartidos:
    // todos los textos de sincronización pasan por el mismo Loc.T.
    public static string SyncingText => Loc.T("Sincronizando…");

    public event Action<SyncState, string>? StatusChanged;
    public event Action? RemoteChangesApplied;
    public event Action<DateTime?>? PlanReceived;

    /// <summary>
    /// Empuja lo pendiente y jala lo nuevo.
    /// </summary>
    public async Task<bool> RunOnceAsync(CancellationToken ct)
    {
        var account = _store.Connection();
        // Without a stored connection nothing is reported and the state is left untouched.
        if (account is null) return false;

        Report(SyncState.Syncing, SyncingText);

        try
        {
            // El dispositivo de lectura no sube lo que el admin borró (el admin
            // manda) y por eso tampoco le aparece como error.
            if (account.Role == SyncRole.Reader && _store.IsWriterDisabled())
            {
                // Takes the whole outbox, not one batch, so every edit made while writing was
                // disabled is discarded in one pass.
                var dropped = _store.PendingOutbox(max: int.MaxValue);
                // Marked as sent without pushing, which keeps them from being pushed on a later
                // run.
                if (dropped.Count > 0) _store.MarkSent(dropped.Select(e => e.Seq));
            }
            else
            {
                var pending = _store.PendingOutbox();
                if (pending.Count > 0)
                {
                    var changes = pending.Select(ToPush).ToList();
                    await _transport.PushAsync(new PushRequest(account.DeviceId, changes), ct);
                    // Marked only after PushAsync returns, so a failed push leaves them pending
                    // for the next run.
                    _store.MarkSent(pending.Select(e => e.Seq));
                }
            }

            var since = _store.LastPulledSeq();
            var response = await _transport.PullAsync(account.DeviceId, since, ct);

            var applied = response.Changes.Select(ch => new AppliedChange(ch.Entity, ch.Op, ch.CollectionId, ch.RecordId, ch.Payload));
            _engine.ApplyRemoteChanges(applied);
            // Advanced after applying, so a failure while applying keeps the old cursor and the
            // same changes are fetched again.
            _store.AdvancePull(response.Cursor);

            // A missing plan date raises nothing; listeners only hear about dates the server
            // actually sent.
            if (response.PlanUntil is { } plan)
                PlanReceived?.Invoke(plan);

            // Raised only for a non-empty batch, so an idle poll does not make listeners reload.
            if (response.Changes.Count > 0)
                RemoteChangesApplied?.Invoke();

            // Example: a last sync at 14:05 on 3 March shows "Conectado · sincronizado  3 MMM
            // 14:05" with the month in the current culture.
            var message = _store.LastSyncedAt() is { } at
                ? Loc.T("Conectado · sincronizado") + "  " + at.ToString("d MMM HH:mm")
                : Loc.T("Conectado · sincronizado");

            Report(SyncState.Idle, message);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            Report(SyncState.Offline, Loc.T("Sin conexión · se reintentará"));
            return false;
        }
        catch (Exception ex)
        {
            // Un error permanente (p. ej. la cuenta ya no existe en el servidor)
            // no debe confundirse con "sin conexión": no va a resolverse solo.
            Report(SyncState.Error, Loc.T("Error al sincronizar") + ": " + ex.Message);
            return false;
        }
    }

    private void Report(SyncState state, string text) => StatusChanged?.Invoke(state, text);

    private static PushChange ToPush(OutboxEntry entry)
    {
        // The document is disposed on return, so the root is cloned to keep it valid afterwards.
        using var document = JsonDocument.Parse(entry.PayloadJson);
        return new PushChange(entry.Entity, entry.Op, entry.CollectionId, entry.RecordId, document.RootElement.Clone());
    }
}
