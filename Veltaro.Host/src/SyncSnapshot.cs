/*
 * Result of a transport call: document, version string, not-modified flag.
 */
namespace Veltaro.Host;

public sealed record SyncSnapshot(SyncDocument Document, string Version = "0", bool NotModified = false);
