/*
 * Gives the outcome of an edit made through rendered text and, separately, why it was refused;
 * every value is pinned explicitly.
 */
using MdExplorer.Abstractions.Models;

namespace MdExplorer.Features.Services.SourceMapping;

public enum RenderedTextEditStatus
{
    Applied = 0,
    NoChange = 1,
    Refused = 2
}

public enum RenderedTextRefusal
{
    None = 0,
    BlockNotFound = 1,
    UnsupportedContent = 2,
    RenderedTextMismatch = 3,
    LineBreakNotAllowed = 4,
    ProtectedContentTouched = 5,
    FormattingNotAllowed = 6,
    EditTooLarge = 7,
    VerificationFailed = 8,
    BlockDeletionNotAllowed = 9
}
