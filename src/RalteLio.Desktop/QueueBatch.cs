/*
 * Holds one persisted queue batch as a JSON record: its identity, creation time, endpoint, frozen
 * transfer policy and entries, all required when deserialized.
 */
using System.Text.Json.Serialization;
using RalteLio.Core;
using RalteLio.Persistence;

namespace RalteLio.Desktop;

public sealed record QueueBatch(
    [property: JsonRequired]
    Guid Id,
    [property: JsonRequired]
    DateTimeOffset CreatedUtc,
    [property: JsonConverter(typeof(QueueSiteProfileConverter))]
    [property: JsonRequired]
    SiteProfile Endpoint,
    [property: JsonRequired]
    TransferPolicyLayer Policy,
    [property: JsonRequired]
    IReadOnlyList<QueueEntry> Entries);
