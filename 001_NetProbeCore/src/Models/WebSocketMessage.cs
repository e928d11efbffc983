namespace NetProbe.Core.Models;

public enum WsDirection { Sent, Received }
public enum WsOpcode { Text = 0x1, Binary = 0x2, Close = 0x8, Ping = 0x9, Pong = 0xA }
