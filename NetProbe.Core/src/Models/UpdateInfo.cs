namespace NetProbe.Core.Models;

public record UpdateInfo(string Version, string Title, string Detail, string Url);
