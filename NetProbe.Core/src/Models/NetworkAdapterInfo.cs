namespace NetProbe.Core.Models;

public record NetworkAdapterInfo(string Id, string Name, bool IsUp);
