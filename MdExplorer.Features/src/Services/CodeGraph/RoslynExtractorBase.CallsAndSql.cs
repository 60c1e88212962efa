/*
 * Turns Roslyn semantic information into graph edges for one file: property or field handler
 * wiring, method calls with their possible dispatch targets, type arguments of invocations, and
 * table or routine references found in SQL built from string parts. Sql expands known hole values
 * into up to 64 text variants, runs each through EmbeddedSql.Analyze and hands every match to
 * SqlEdge, which registers each external SQL symbol once through _externals before linking it.
 * Call links the caller to the resolved method, then through Dispatched to interface
 * implementations and overrides with inferred confidence.
 */
using System.Text;
using Microsoft.CodeAnalysis;

namespace MdExplorer.Features.Services.CodeGraph;

public abstract partial class RoslynExtractorBase : ICodeExtractor
{
    private sealed partial class FileContext
    {
        public void ControlHandler(SyntaxNode containerNode, string handlerId, int line)
        {
            // The edge goes from the property or field behind containerNode to the handler, and
            // only when that symbol lies inside the perimeter.
            var symbol = _model.GetSymbolInfo(containerNode).Symbol;
            if (symbol is IPropertySymbol or IFieldSymbol && _perimeter.IsInPerimeter(symbol))
            {
                Edge(IdOf(symbol), handlerId, "calls", "inferred", line, null);
            }
        }

        // Ogni buco noto moltiplica le varianti del testo fino a 64; oltre, o se il valore
        // non è noto, il buco resta un segnaposto e la tabella che lo contiene è dinamica.
        private void Sql(string ownerId, SyntaxNode node, IReadOnlyList<StringPart> parts)
        {
            // variants and pieces stay parallel: pieces[i] lists the known values substituted into
            // variants[i], and Guard names the value chosen. Both start with one empty entry.
            var variants = new List<(StringBuilder Text, string? Guard)> { (new StringBuilder(), null) };
            var pieces = new List<List<string>> { new() };
            foreach (var part in parts)
            {
                if (part.Text != null)
                {
                    foreach (var variant in variants)
                    { variant.Text.Append(part.Text); }
                }
                else
                {
                    // A hole that cannot be a string skips flow analysis and counts as dynamic.
                    // When the value set is incomplete, choices adds one for the unknown value:
                    // with 8 variants and 3 known incomplete values, 8 × 4 = 32 variants; with 17
                    // variants, 68 exceeds 64 and the hole stays a placeholder.
                    var values = part.Hole is null || !MayBeString(part.Hole) ? StringValues.Dynamic("not a string") : _flow.Of(part.Hole, _model);
                    var choices = values.Known.Count + (values.IsComplete ? 0 : 1);
                    if (values.Known.Count > 0 && variants.Count * choices <= 64)
                    {
                        var nextVariants = new List<(StringBuilder Text, string? Guard)>();
                        var nextPieces = new List<List<string>>();
                        for (int i = 0; i < variants.Count; i++)
                        {
                            var (text, guard) = variants[i];
                            foreach (var known in values.Known)
                            {
                                // An existing guard is kept, so only the first hole that has a Via
                                // and a real choice names the condition.
                                nextVariants.Add((new StringBuilder(text.ToString()).Append(known), guard ?? (values.Via != null && choices > 1 ? NameGuard(values.Via + " = \"" + known + "\"", values.Known.Count, values, null) : null)));
                                // A single complete value acts like literal text and is not
                                // recorded as a piece.
                                nextPieces.Add(choices > 1 ? pieces[i].Append(known).ToList() : pieces[i]);
                            }
                            if (!values.IsComplete)
                            {
                                // The unknown alternative keeps the variant's text with the
                                // placeholder character instead of a value.
                                nextVariants.Add((new StringBuilder(text.ToString()).Append('\u0001'), guard));
                                nextPieces.Add(pieces[i]);
                            }
                        }
                        variants = nextVariants;
                        pieces = nextPieces;
                    }
                    else
                    {
                        foreach (var variant in variants)
                        { variant.Text.Append('\u0001'); }
                    }
                }
                // Only the first variant's length is checked, and the method then returns without
                // emitting any edge.
                if (variants[0].Text.Length > 20000)
                { return; }
            }
            var line = RoslynExtractorBase.Line(node);
            for (int i = 0; i < variants.Count; i++)
            {
                var (text, guard) = variants[i];
                foreach (var sql in EmbeddedSql.Analyze(text.ToString()))
                {
                    // A static name that contains at least two substituted pieces, trimmed and
                    // compared case-insensitively, was assembled from separate values. For
                    // example, pieces "SALES" and "_ARCHIVE" in SALES_ARCHIVE give two matches, so
                    // the edge becomes ambiguous.
                    var unverified = !sql.Dynamic && pieces[i].Count(k => k.Length > 0 && sql.Name.Contains(k.Trim(), StringComparison.OrdinalIgnoreCase)) >= 2;
                    SqlEdge(ownerId, sql.Name, sql.Access, sql.Dynamic, line,
                        sql.Dynamic ? null : unverified ? (guard == null ? "" : guard + ", ") + "combination of pieces not verified" : guard,
                        unverified ? "ambiguous" : null);
                }
            }
        }

        private void SqlEdge(string ownerId, string name, SqlAccess access, bool dynamic, int line, string? guard = null, string? confidence = null)
        {
            if (dynamic)
            { name = "?"; }
            // Every dynamic reference collapses into one "?" node. The name is uppercased, so
            // casing variants of a table or routine share one id, and the prefix keeps a table
            // apart from a routine of the same name.
            var key = dynamic ? "dynamic:?" : (access == SqlAccess.Call ? "symbol:" : "table:") + name.ToUpperInvariant();
            var id = RoslynCSharpExtractor.StableId(SqlLanguage, "external", key);
            if (_externals.Add(id))
            {
                Script.Symbols.Add(new ScriptSymbol { Id = id, Kind = "external", Name = name.Split('.').Last(), QualifiedName = name, Language = SqlLanguage });
            }
            var kind = access switch
            {
                SqlAccess.Write => "writes",
                SqlAccess.Call => "calls",
                _ => "reads",
            };
            // Dynamic edges are ambiguous whatever confidence the caller passed.
            Edge(ownerId, id, kind, dynamic ? "ambiguous" : confidence ?? "inferred", line, guard);
        }

        private string? ConstantString(SyntaxNode? node)
        {
            if (node is null)
            { return null; }
            var value = _model.GetConstantValue(node);
            // Non-string constants yield null, the same as a missing node.
            return value.HasValue ? value.Value as string : null;
        }

        private List<ScriptTypeArgument> TypesOf(InvocationShape shape)
        {
            var result = new List<ScriptTypeArgument>();
            // The position of each TypeNodes entry is its index, so skipping null entries leaves
            // later positions unchanged.
            for (int i = 0; i < (shape.TypeNodes?.Count ?? 0); i++)
            {
                if (shape.TypeNodes![i] is null)
                { continue; }
                var argument = TypeArgument(shape.TypeNodes[i], i);
                if (argument != null)
                { result.Add(argument); }
            }
            for (int i = 0; i < (shape.GenericNodes?.Count ?? 0); i++)
            {
                // Generic arguments are offset by 1000 so their positions cannot collide with
                // TypeNodes indexes.
                var argument = TypeArgument(shape.GenericNodes![i], 1000 + i);
                if (argument != null)
                { result.Add(argument); }
            }
            return result;
        }

        private ScriptTypeArgument? TypeArgument(SyntaxNode typeNode, int position)
        {
            // Type information is the fallback when symbol binding gives no type.
            var type = _model.GetSymbolInfo(typeNode).Symbol as ITypeSymbol ?? _model.GetTypeInfo(typeNode).Type;
            if (type is null || type.TypeKind is TypeKind.Error or TypeKind.TypeParameter)
            { return null; }
            if (type is IArrayTypeSymbol or IPointerTypeSymbol)
            { return null; }
            return new ScriptTypeArgument
            {
                Position = position,
                TypeName = type.OriginalDefinition.ToDisplayString(QualifiedFormat),
                Confidence = type.SpecialType != SpecialType.None ? "platform" : "extracted",
            };
        }

        private void Call(string ownerId, IMethodSymbol m, int line, bool virtualDispatch = false)
        {
            // A reduced extension call maps back to its static definition, and a constructed
            // generic method maps to its original definition.
            var target = m.ReducedFrom ?? m.OriginalDefinition ?? m;
            // Implicitly declared members inside the perimeter produce no edge.
            if (_perimeter.SourceOf(target).IsImplicitlyDeclared && _perimeter.IsInPerimeter(target))
            { return; }
            Edge(ownerId, IdOf(target), "calls", "extracted", line, null);
            foreach (var dispatched in Dispatched(target, virtualDispatch))
            {
                Edge(ownerId, IdOf(dispatched), "calls", "inferred", line, null);
            }
        }

        private IEnumerable<IMethodSymbol> Dispatched(IMethodSymbol target, bool virtualDispatch)
        {
            var result = new List<IMethodSymbol>();
            // For interface members, implementations and their overrides are added whatever
            // virtualDispatch is. Otherwise overrides are added only when virtualDispatch is set.
            if (target.ContainingType is { TypeKind: TypeKind.Interface })
            {
                foreach (var implementation in _perimeter.ImplementationsOf(target).OfType<IMethodSymbol>())
                {
                    result.Add(implementation.OriginalDefinition);
                    result.AddRange(_perimeter.OverridesOf(implementation).Select(o => o.OriginalDefinition));
                }
            }
            else if (virtualDispatch)
            {
                result.AddRange(_perimeter.OverridesOf(target).Select(o => o.OriginalDefinition));
            }
            // Duplicates reached by more than one path are removed by symbol equality.
            return result.Distinct(SymbolEqualityComparer.Default).Cast<IMethodSymbol>();
        }
    }
}
