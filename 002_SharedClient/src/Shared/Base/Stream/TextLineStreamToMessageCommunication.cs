/*
 * Turns a byte channel into a line-based text channel. Reads decode incoming bytes into a buffer
 * and return the first complete line, keeping whatever follows for the next read. Sends encode the
 * text as UTF-8 with no line end added, so the caller must frame it.
 */
using System.Text;
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream;

/// <summary>
/// Newline-framed UTF-8 text over a byte channel: reads return one line at a time without its
/// line end; sends pass the text on as it is.
/// </summary>
public class TextLineStreamToMessageCommunication : ITextMessageCommunication
{
    private readonly ICommunication _communication;
    /// <summary>
    /// One decoder for all reads keeps a character whole when its bytes are split across two reads.
    /// </summary>
    private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
    private readonly StringBuilder _received = new();
    private readonly SemaphoreSlim _readLock = new(1, 1);

    public TextLineStreamToMessageCommunication(ICommunication communication)
    {
        _communication = communication;
    }

    public async Task<string> ReadMessageAsync()
    {
        // Only one read runs at a time, since reads share the buffer and the decoder.
        await _readLock.WaitAsync().ConfigureAwait(false);
        try
        {
            while (true)
            {
                var text = _received.ToString();
                // For example, a buffer holding "ab\r\ncd" returns "ab" and keeps "cd"; with no
                // line end yet, another chunk is read and appended.
                var end = text.IndexOf('\n');
                if (end >= 0)
                {
                    _received.Remove(0, end + 1);
                    return text[..end].TrimEnd('\r');
                }

                var bytes = await _communication.ReadAsync().ConfigureAwait(false);
                var chars = new char[_decoder.GetCharCount(bytes, 0, bytes.Length)];
                _decoder.GetChars(bytes, 0, bytes.Length, chars, 0);
                _received.Append(chars);
            }
        }
        finally
        {
            _readLock.Release();
        }
    }

    public void SendMessage(string message)
    {
        _communication.Send(Encoding.UTF8.GetBytes(message));
    }

    public Task SendMessageAsync(string message)
    {
        return _communication.SendAsync(Encoding.UTF8.GetBytes(message));
    }

    public void Dispose()
    {
        _communication.Dispose();
    }
}
