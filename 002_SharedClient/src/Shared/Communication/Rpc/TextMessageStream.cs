/*
 * Adapts a text channel to a Stream for a JSON-RPC handler. A read that finds the buffer drained
 * waits for the next text message, stores it as UTF-8 with a newline and hands it out over as many
 * reads as the caller's buffer needs. Writes decode the bytes back to text and send them at once.
 * Length, position and seeking are not supported.
 */
using System.Text;
using Shared.Base.Stream.Interfaces;

namespace Shared.Communication.Rpc;

/// <summary>
/// Shows a text channel as a byte stream, for a JSON-RPC message handler: each message read
/// comes out as its UTF-8 bytes with a line end, and written bytes go out as text.
/// </summary>
internal class TextMessageStream : System.IO.Stream
{
    private readonly ITextMessageCommunication _communication;
    private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
    /// <summary>
    /// _pending and _pendingOffset hold the rest of the current message; when the offset equals the
    /// length, a new message must be read.
    /// </summary>
    private byte[] _pending = [];
    private int _pendingOffset;
    private bool _disposed;

    public TextMessageStream(ITextMessageCommunication communication)
    {
        _communication = communication;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();

    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        if (_pendingOffset == _pending.Length)
        {
            string message;
            try
            {
                // On cancellation, WaitAsync ends only this wait; the channel's read itself goes
                // on.
                message = await _communication.ReadMessageAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (IOException)
            {
                // A lost connection ends the stream.
                return 0;
            }

            // The newline restores the line end the channel stripped; for example, "{}" becomes 3
            // bytes.
            _pending = Encoding.UTF8.GetBytes(message + "\n");
            _pendingOffset = 0;
        }

        // For example, 3 pending bytes and a count of 2 return 2 now and 1 on the next read.
        var length = Math.Min(count, _pending.Length - _pendingOffset);
        Array.Copy(_pending, _pendingOffset, buffer, offset, length);
        _pendingOffset += length;
        return length;
    }

    /// <summary>
    /// Each write is sent as its own text message; the shared decoder holds a character split
    /// between writes until the next one.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count)
    {
        _communication.SendMessage(Decode(buffer, offset, count));
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        return _communication.SendMessageAsync(Decode(buffer, offset, count));
    }

    /// <summary>
    /// There is nothing to flush, because every write is sent immediately.
    /// </summary>
    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        // The JSON-RPC handler's reader and writer each close the stream; the channel is closed once.
        if (disposing && !_disposed)
        {
            _disposed = true;
            _communication.Dispose();
        }

        base.Dispose(disposing);
    }

    private string Decode(byte[] buffer, int offset, int count)
    {
        var chars = new char[_decoder.GetCharCount(buffer, offset, count)];
        _decoder.GetChars(buffer, offset, count, chars, 0);
        return new string(chars);
    }
}
