/*
 * Frame direction, plus opcodes whose values match the WebSocket frame opcode field.
 */
namespace NetProbe.Core.Models;

public enum WsDirection { Sent, Received }
public enum WsOpcode { Continuation = 0x0, Text = 0x1, Binary = 0x2, Close = 0x8, Ping = 0x9, Pong = 0xA }
