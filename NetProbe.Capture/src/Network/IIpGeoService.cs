namespace NetProbe.Capture.Network;

public interface IIpGeoService
{
    bool IsAvailable { get; }
    string Lookup(string ip);
}
