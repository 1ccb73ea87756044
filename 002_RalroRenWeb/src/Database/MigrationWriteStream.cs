namespace RalroRen.Web.Database;

/// <summary>
/// A forward-only wrapper that limits how many bytes a backup or migration writes to its file.
/// Disposing it leaves the file open, so the caller can still read its position and close it.
/// </summary>
internal sealed class MigrationWriteStream(Stream inner, long limit) : Stream
{
    public long Bytes { get; private set; }
    private void Count(int count)
    {
        // The write is refused before it reaches the file once it would pass the limit.
        if (Bytes + count > limit)
            throw new ApiException(413, "backup_size_limit", "Plik kopii przekroczył dopuszczalny rozmiar. Nie zapisano niepełnego pliku.");
        Bytes += count;
    }
    public override void Write(byte[] buffer, int offset, int count) { Count(count); inner.Write(buffer, offset, count); }
    public override void Write(ReadOnlySpan<byte> buffer) { Count(buffer.Length); inner.Write(buffer); }
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct)
    {
        Count(count); return inner.WriteAsync(buffer, offset, count, ct);
    }
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
    {
        Count(buffer.Length); return inner.WriteAsync(buffer, ct);
    }
    public override void Flush() => inner.Flush();
    public override Task FlushAsync(CancellationToken ct) => inner.FlushAsync(ct);
    public override bool CanRead => false; public override bool CanSeek => false; public override bool CanWrite => true;
    public override long Length => Bytes; public override long Position { get => Bytes; set => throw new NotSupportedException(); }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
