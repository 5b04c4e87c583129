using System.Text.Json;

namespace Ixvivik.Sync;

/// <summary>
/// Cambio local pendiente, en forma de cable. El
/// <c>payload</c> es JSON tal cual lo devuelve la API de lectura del servidor del
/// registro: el servidor sabe los campos, este cliente no.
/// </summary>
public sealed record PushChange(string Entity, string Op, string CollectionId, string RecordId, JsonElement Payload);

/// <summary>
/// DeviceId is the one from the signed-in account, sent with every batch.
/// </summary>
public sealed record PushRequest(string DeviceId, IReadOnlyList<PushChange> Changes);

/// <summary>
/// Seq orders remote changes; the response Cursor, not these values, is what gets stored as the
/// next starting point.
/// </summary>
public sealed record RemoteChange(long Seq, string Entity, string Op, string CollectionId, string RecordId, JsonElement Payload);

/// <param name="PlanUntil">Si el servidor lo reporta y es posterior a
/// <c>PlanChangeStore.LastReadPlan()</c>, este equipo es de lectura y debe
/// adoptarlo — el mismo mecanismo que ya usa para arranque y recarga.</param>
public sealed record PullResponse(long Cursor, IReadOnlyList<RemoteChange> Changes, DateTime? PlanUntil = null);
