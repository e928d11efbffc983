namespace NetProbe.App.ViewModels;

/// <summary>State of one heat map address: not scanned, waiting for its ping, answered, or silent.</summary>
public enum CellStatus { Unknown, Scanning, Alive, Dead }
