namespace NetProbe.Core.Models;

/// <summary>ポートスキャンで使用する手法。</summary>
public enum ScanMethod { Connect, Syn }
