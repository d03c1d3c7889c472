namespace AlneRio.Core.Logging;

using System.Text.Json;

/// <summary>
/// One record parsed back from a persisted NDJSON run log, so callers never need to know
/// the on-disk line format.
/// </summary>
/// <param name="Kind">The record's type tag as written by the file format.</param>
/// <param name="Timestamp">The record's own timestamp, when its type carries one.</param>
/// <param name="Payload">The record's raw JSON value.</param>
public sealed record RunLogRecord(string Kind, DateTimeOffset? Timestamp, JsonElement Payload);
