/*
 * Records for schema check results: a mismatch at a path and line, and a group with its
 * mismatches.
 */
namespace MdExplorer.Features.Configuration;

using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

public sealed record SchemaMismatch(string Path, int Line, SchemaMismatchKind Kind, string Detail = null);

public sealed record SwitchedOffGroup(
    string Path,
    string? ItemKey,
    IReadOnlyList<SchemaMismatch> Mismatches);
