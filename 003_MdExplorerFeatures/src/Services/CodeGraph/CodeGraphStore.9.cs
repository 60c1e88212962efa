using MdExplorer.Abstractions.Code;

namespace MdExplorer.Features.Services.CodeGraph;

public sealed partial class CodeGraphStore : ICodeGraphStore
{
}
