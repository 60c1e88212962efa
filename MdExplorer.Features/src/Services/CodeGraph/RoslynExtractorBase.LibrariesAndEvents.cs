using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Features.Services.CodeGraph
{
    // RoslynExtractorBase -- the language-neutral core: Microsoft.CodeAnalysis walking.
    public abstract partial class RoslynExtractorBase
    {
        protected RoslynExtractorBase(ILogger logger) => _logger = logger;

        /// <summary>
        /// Looks for a copy of the assembly <paramref name="assemblyName"/> to borrow. It first searches the
        /// libraries of the other project groups. If none is found there, it searches <paramref name="librariesOnDisk"/>.
        /// When the candidates disagree on the assembly's full name, a single consistent copy in the project's own
        /// <c>bin</c> folder wins. Otherwise the conflict is reported through <paramref name="problem"/>.
        /// </summary>
        /// <param name="fromProject">The project file that holds the chosen copy, or <c>null</c>.</param>
        /// <param name="problem">A message for the user when the candidates conflict, otherwise <c>null</c>.</param>
        private static string BorrowLibrary(string assemblyName, ProjectGroup g, List<ProjectGroup> groups, Lazy<List<string>> librariesOnDisk, out string fromProject, out string problem)
        {
            fromProject = null;
            problem = null;
            // A blank name returns null with both out values null.
            if (string.IsNullOrWhiteSpace(assemblyName))
                return null;

            // Sorting by path makes the choice repeatable: when all copies agree, the copy with
            // the lowest path (ordinal, ignoring case) is returned.
            var candidates = groups.Where(o => o != g)
                .SelectMany(o => o.Project.Libraries.Select(l => (o.Project.File, Path: l, Name: AssemblyNameOf(l))))
                .Where(x => x.Name != null
                            && LibraryBorrowing.IsLibrarySimilar(Path.GetFileName(x.Path), assemblyName)
                            && LibraryBorrowing.IsReferenceLocation(g.Project.File, x.Path))
                .OrderBy(x => x.Path, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Libraries on disk are searched only when no other project group supplies the
            // assembly. Their File is null, so fromProject stays null for them.
            if (candidates.Count == 0 && librariesOnDisk != null)
                candidates = librariesOnDisk.Value
                    .Select(l => (File: (string)null, Path: l, Name: AssemblyNameOf(l)))
                    .Where(x => x.Name != null
                                && LibraryBorrowing.IsLibrarySimilar(Path.GetFileName(x.Path), assemblyName)
                                && LibraryBorrowing.IsReferenceLocation(g.Project.File, x.Path))
                    .OrderBy(x => x.Path, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            if (candidates.Count == 0)
                return null;

            // Copies are counted by full assembly name, not by path. Five files with the same full
            // name are one writer, so there is no conflict.
            var writers = candidates.Select(x => x.Name.FullName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The bin tie-break needs the list on disk. Without it, a conflict always ends in the
            // reported problem.
            if (writers.Count > 1 && librariesOnDisk != null)
            {
                if (g.Project?.File != null)
                {
                    // A single consistent copy in the project's own bin folder settles the conflict.
                    var bin = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(g.Project.File)), "bin") + Path.DirectorySeparatorChar;
                    var ours = librariesOnDisk.Value
                        .Where(l => IsDirectoryMatch(l, bin))
                        .Select(l => (Path: l, Name: AssemblyNameOf(l)))
                        .Where(x => x.Name != null
                                    && LibraryBorrowing.IsLibrarySimilar(Path.GetFileName(x.Path), assemblyName))
                        .OrderBy(x => x.Path, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    // An empty ours counts as zero distinct names, not one, so ours[0] is read
                    // only when at least one copy was found.
                    if (ours.Select(x => x.Name.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1)
                        return ours[0].Path;
                }
            }

            if (writers.Count > 1)
            {
                // The text begins with a space and is in parentheses, so it can be appended to
                // another message.
                problem = UiText.Say($" (ci sono {writers.Count} librerie {assemblyName} diverse fra gli altri progetti: {string.Join("; ", writers)})",
                                     $" (there are {writers.Count} different {assemblyName} libraries among the other projects: {string.Join("; ", writers)})");
                return null;
            }

            fromProject = candidates[0].File;
            return candidates[0].Path;
        }

        private static MetadataReference FileReference(string path)
        {
            // The lock makes the lookup and the insert one step, so two callers cannot both load
            // the same path.
            lock (FileReferences)
            {
                if (FileReferences.TryGetValue(path, out var cached))
                    return cached;

                MetadataReference reference = null;
                try { reference = MetadataReference.CreateFromFile(path); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or BadImageFormatException) { }
                // The null from a failed load is cached as well, so an unreadable or non-assembly
                // file is tried only once and every later call returns null for it.
                return FileReferences[path] = reference;
            }
        }

        /// <summary>The type symbol of a declaration node (class / struct / interface / record / enum).</summary>
        protected virtual INamedTypeSymbol TypeSymbol(SemanticModel model, SyntaxNode typeDeclaration)
            => model.GetDeclaredSymbol(typeDeclaration) as INamedTypeSymbol;

        /// <summary>The syntax node whose full text is a member's WHOLE definition -- its body included.</summary>
        protected virtual SyntaxNode Whole(SyntaxNode memberDeclaration) => memberDeclaration;

        /// <summary>
        /// The events that a method handles, as pairs of an event node and its container node (null when none is named). The default is none.
        /// </summary>
        protected virtual IEnumerable<(SyntaxNode EventMember, SyntaxNode? Container)> HandledEvents(SyntaxNode methodDeclaration)
            => Enumerable.Empty<(SyntaxNode, SyntaxNode?)>();

        /// <summary>The receiver of an event node, or <c>null</c> when none is named.</summary>
        protected virtual string OwnEventReceiver(SyntaxNode eventNode) => null;

        /// <summary>The container node of an event subscription, or <c>null</c> when none can be named.</summary>
        protected virtual SyntaxNode SubscriptionContainer(SyntaxNode eventNode) => null;

        /// <summary>The receiver of a with-style object expression, or <c>null</c> for any other node.</summary>
        protected virtual string WithObject(SyntaxNode node) => null;

        /// <summary>Whether <paramref name="node"/> is a with-style object expression.</summary>
        protected virtual bool IsWithExpression(SyntaxNode node) => false;

        /// <summary>Whether <paramref name="node"/> names a method outside an invocation.</summary>
        protected virtual bool IsMethodNameOutsideInvocation(SyntaxNode node) => false;
    }
}
