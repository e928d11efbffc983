/*
 * Severity levels for network events, ordered from Info up to Error.
 */
namespace NetProbe.Core.Models;

public enum NetworkEventLevel { Info, Warning, Error }
