/*
 * Splits streamed text fragments into lines for the emit callback: a newline ends a line, long
 * buffers break early, and text left in the buffer goes out only when Flush is called.
 */
namespace MdExplorer.Features.Services.Ocr;

using System.Text;

public sealed class ThinkingLines
{
    public const int MaxLine = 160;
    private readonly Action<string> _emit;
    private readonly StringBuilder _buffer = new StringBuilder();

    public ThinkingLines(Action<string> emit)
    {
        _emit = emit;
    }

    public void Add(string fragment)
    {
        var text = fragment ?? string.Empty;
        for (var i = 0; i < text.Length; i++)
        {
            var character = text[i];
            if (character is '\n' or '\r')
            {
                Flush();
                continue;
            }

            _buffer.Append(character);
            // Breaks early: after 80 characters at sentence or clause punctuation, and after 120
            // at any space.
            if ((_buffer.Length >= 80 && character is '.' or '!' or '?' or ':' or ';')
                || (_buffer.Length >= 120 && character == ' '))
            {
                Flush();
            }
        }
    }

    public void Flush()
    {
        // Strips markdown marks at both ends, so "## Plan**" emits "Plan"; an empty result emits
        // nothing.
        var sentence = _buffer.ToString().Trim().Trim('*', '#', ' ');
        _buffer.Clear();
        if (sentence.Length > 0)
        {
            _emit(sentence);
        }
    }
}
