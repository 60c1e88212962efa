using MdExplorer.Features.Services;
using MdExplorer.Features.Services.CodeGraph;

namespace MdExplorer.Services.CodeGraph;

public sealed partial class CodeQueryService
{
    private Task<object> RunNavigationAsync(string projectPath, string name, Args p, CancellationToken ct) =>
        throw new CodeQueryException(name);
}
