using System.Text;

namespace NetProbe.Capture.Proxy;

/// <summary>
/// Headers are kept in arrival order as a list, so duplicate names survive. The indexer returns the
/// first match ignoring case, or null when none matches.
/// </summary>
internal sealed class HttpHead(string startLine)
{
    public string StartLine { get; set; } = startLine;
    public List<KeyValuePair<string, string>> Headers { get; } = [];

    public string? this[string name] =>
        Headers.FirstOrDefault(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

    public void Remove(string name) =>
        Headers.RemoveAll(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only the first header of that name is split on commas, so "Connection: keep-alive, Upgrade"
    /// matches the token "upgrade".
    /// </summary>
    public bool HasToken(string name, string token) =>
        this[name]?.Split(',').Any(t => t.Trim().Equals(token, StringComparison.OrdinalIgnoreCase)) == true;

    public override string ToString() =>
        StartLine + "\r\n" + string.Concat(Headers.Select(h => $"{h.Key}: {h.Value}\r\n")) + "\r\n";

    /// <summary>
    /// Latin1 maps bytes 0-255 one to one, so headers re-encode to the same bytes ReadLineAsync
    /// decoded.
    /// </summary>
    public byte[] ToBytes() => Encoding.Latin1.GetBytes(ToString());
}

/// <summary>Read-buffered stream that parses HTTP heads and relays bodies; unread bytes stay available to later readers (TLS, tunnels).</summary>
internal sealed class HttpStream(Stream inner) : Stream
{
    private const int MaxLine = 64 * 1024;
    public const int MaxCapture = 1024 * 1024;
    private readonly byte[] _buffer = new byte[16 * 1024];
    private int _pos, _len;

    public async Task<string?> ReadLineAsync(CancellationToken ct)
    {
        var sb = new StringBuilder();
        while (true)
        {
            // End of stream yields null, even if part of a line was already read.
            if (_pos == _len && !await FillAsync(ct)) return null;
            var end = Array.IndexOf(_buffer, (byte)'\n', _pos, _len - _pos);
            var stop = end < 0 ? _len : end;
            // Decoding each chunk separately is sound only because Latin1 is single-byte.
            sb.Append(Encoding.Latin1.GetString(_buffer, _pos, stop - _pos));
            _pos = end < 0 ? _len : end + 1;
            if (end >= 0) return sb.ToString().TrimEnd('\r');
            // The limit is checked only after a chunk with no newline, so a line may pass MaxLine
            // by up to one buffer before this throws.
            if (sb.Length > MaxLine) throw new InvalidDataException("HTTP 行过长");
        }
    }

    public async Task<HttpHead?> ReadHeadAsync(CancellationToken ct)
    {
        string? start;
        // Blank lines before the start line are skipped, such as a CRLF left after a previous
        // body.
        do
        {
            start = await ReadLineAsync(ct);
            if (start is null) return null;
        } while (start.Length == 0);

        var head = new HttpHead(start);
        while (await ReadLineAsync(ct) is { Length: > 0 } line)
        {
            var colon = line.IndexOf(':');
            // Lines with no colon, or starting with one, are dropped. The head ends at the first
            // empty line or at end of stream.
            if (colon > 0) head.Headers.Add(new(line[..colon].Trim(), line[(colon + 1)..].Trim()));
        }
        return head;
    }

    /// <summary>Copies <paramref name="count"/> bytes (-1: until end of stream) to <paramref name="dst"/>, keeping the first MaxCapture in <paramref name="capture"/>.</summary>
    public async Task<long> RelayAsync(Stream dst, long count, MemoryStream capture, CancellationToken ct)
    {
        var buf = new byte[16 * 1024];
        long copied = 0;
        while (count < 0 || copied < count)
        {
            // Capping the read at the remaining count leaves any bytes past the body in the buffer
            // for the next reader.
            var want = count < 0 ? buf.Length : (int)Math.Min(buf.Length, count - copied);
            var n = await ReadAsync(buf.AsMemory(0, want), ct);
            if (n == 0)
            {
                if (count < 0) break;
                // A fixed-length body that ends early is an error; only count -1 accepts end of
                // stream.
                throw new EndOfStreamException();
            }
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
            // Capture stops at MaxCapture. With 1,040,000 bytes held and n = 16,384, only 8,576
            // are kept.
            if (capture.Length < MaxCapture) capture.Write(buf, 0, (int)Math.Min(n, MaxCapture - capture.Length));
            copied += n;
        }
        return copied;
    }

    /// <summary>
    /// Returns the next byte without consuming it, or -1 at end of stream.
    /// </summary>
    public async Task<int> PeekAsync(CancellationToken ct) =>
        _pos < _len || await FillAsync(ct) ? _buffer[_pos] : -1;

    private async Task<bool> FillAsync(CancellationToken ct)
    {
        // Called only when every buffered byte has been consumed, so resetting _pos loses nothing.
        _pos = 0;
        _len = await inner.ReadAsync(_buffer, ct);
        return _len > 0;
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> destination, CancellationToken ct = default)
    {
        if (_pos == _len)
        {
            // A read at least as large as the buffer bypasses it when nothing is buffered.
            if (destination.Length >= _buffer.Length) return await inner.ReadAsync(destination, ct);
            if (!await FillAsync(ct)) return 0;
        }
        var n = Math.Min(destination.Length, _len - _pos);
        _buffer.AsMemory(_pos, n).CopyTo(destination);
        _pos += n;
        return n;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

    public override int Read(byte[] buffer, int offset, int count)
    {
        // The synchronous path never refills. It drains buffered bytes first, then reads inner
        // directly.
        if (_pos == _len) return inner.Read(buffer, offset, count);
        var n = Math.Min(count, _len - _pos);
        Array.Copy(_buffer, _pos, buffer, offset, n);
        _pos += n;
        return n;
    }

    public override ValueTask WriteAsync(ReadOnlyMemory<byte> source, CancellationToken ct = default) => inner.WriteAsync(source, ct);
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) => inner.WriteAsync(buffer, offset, count, ct);
    public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
    public override void Flush() => inner.Flush();
    public override Task FlushAsync(CancellationToken ct) => inner.FlushAsync(ct);

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        // The inner stream is owned and disposed with this one.
        if (disposing) inner.Dispose();
        base.Dispose(disposing);
    }
}
