namespace MdExplorer.Services.Telegram;

/// <summary>A non-success answer from the Bot API, carrying Telegram's error code and description.</summary>
public sealed class TelegramApiException : Exception
{
    public int ErrorCode { get; }

    public TelegramApiException(string method, int errorCode, string description)
        : base($"Telegram {method}: {errorCode} {description}")
    {
        // The message includes method, code and description; ErrorCode keeps the number for
        // callers.
        ErrorCode = errorCode;
    }
}
