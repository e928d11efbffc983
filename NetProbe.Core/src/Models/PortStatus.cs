/*
 * Result of probing a port: open, closed, or no answer in time.
 */
namespace NetProbe.Core.Models;

public enum PortStatus { Open, Closed, Timeout }
