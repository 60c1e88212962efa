using System;
using System.IO;
using System.Linq;

namespace MdExplorer.Features.Utilities
{
  public static class FreeFileName
  {
    /// <summary>The first <c>name-2</c>, <c>name-3</c>… nobody at the destination uses — copying or converting a document never overwrites what already sits there.</summary>
    public static string For(string folder, string name, string extension) =>
      Path.Combine(folder, ForAll(folder, name, extension) + extension);

    /// <summary>The first <c>name-2</c>, <c>name-3</c>… under which <c>name</c> and every one of the named suffixes are free at once — what a copy needs (the document file and its attachment folder), unlike converting, where a colliding file and a colliding attachment folder are different suffixes.</summary>
    public static string ForAll(string folder, string name, params string[] suffixes) =>
      First(name, candidate => suffixes.All(s => !Taken(Path.Combine(folder, candidate + s))));

    /// <summary>The first <c>report-2</c>, <c>report-3</c>… under which the document and every attachment the conversion will create — its folder and its numbered attachment markdowns repagination adds later — are all free at once, so two imports of the same file (or this one and an earlier one) never interleave their pages.</summary>
    public static string ForConvertedDocument(string documentFolder, string baseName)
    {
      var assets = Path.Combine(documentFolder, "assets");
      // Entries is re-read for every candidate. Name matching with .attach and .md is
      // case-insensitive, while Taken follows the file system.
      return First(baseName, name =>
        !Taken(Path.Combine(documentFolder, name + ".md"))
        && !Entries(documentFolder).Any(e => e.StartsWith(name + ".attach", StringComparison.OrdinalIgnoreCase) && e.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
        && !Taken(Path.Combine(assets, name + "_img"))
        && !Entries(assets).Any(e => e.StartsWith(name + ".attach", StringComparison.OrdinalIgnoreCase) && e.EndsWith("_img", StringComparison.OrdinalIgnoreCase)));
    }

    static string First(string name, Func<string, bool> free)
    {
      // The bare name is tried first, and numbering starts at 2, never 1. The loop has no upper
      // bound and returns only when free accepts a candidate.
      if (free(name)) return name;
      for (int n = 2; ; n++)
        if (free(name + "-" + n)) return name + "-" + n;
    }

    /// <summary>
    /// A directory counts as taken too, because a suffix may name an attachment folder.
    /// </summary>
    static bool Taken(string path) => File.Exists(path) || Directory.Exists(path);

    static string[] Entries(string folder) =>
      Directory.Exists(folder) ? Directory.EnumerateFileSystemEntries(folder).Select(Path.GetFileName).ToArray() : Array.Empty<string>();
  }
}
