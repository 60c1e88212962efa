/*
 * Extracts non-image links from markdown text or a file, rewrites link text inside a file, and
 * builds the replacement link for a moved file. GetLinksFromFile reads the file and passes its
 * text to GetLinksFromMarkdown.
 */
using MdExplorer.Abstractions.Models;
using MdExplorer.Features.ActionLinkModifiers.Interfaces;
using MdExplorer.Features.Refactoring;
using MdExplorer.Features.Refactoring.Work.Models;

namespace MdExplorer.Features.ActionLinkModifiers;

public class WorkLinkFromMarkdown : IWorkLink
{
    public LinkDetail[] GetLinksFromMarkdown(string markdown)
    {
        return MarkdownLinks.Read(markdown)
            .Where(l => !l.IsImage)
            .Select(l => new LinkDetail
            {
                LinkedCommand = l.Command,
                FullPath = l.Target,
                HTMLTitle = l.Suffix.StartsWith("#") ? l.Suffix : string.Empty
            }).ToArray();
    }

    public LinkDetail[] GetLinksFromFile(string filepath)
    {
        var content = string.Empty;
        try
        {
            // These sharing flags let the read succeed while another process has the file open for
            // writing or deleting.
            using (var fs = File.Open(filepath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var sr = new StreamReader(fs))
            {
                content = sr.ReadToEnd();
            }
        }
        catch (Exception)
        {
            // If we cannot read the file we simply have no outgoing links,
            // rather than propagating an exception into link building
            return [];
        }

        return GetLinksFromMarkdown(content);
    }

    public void SetLinkIntoFile(string filepath, string oldLink, string newLink)
    {
        var text = File.ReadAllText(filepath);

        // Replace rewrites every occurrence of oldLink in the file, not only the first.
        text = text.Replace(oldLink, newLink);

        File.WriteAllText(filepath, text);
    }
    public string Relink(RelinkInfo relinkInfo)
    {
        string oldFile = relinkInfo.OldRelativePath;
        string newfile = Path.Combine(relinkInfo.NewRelativePath, relinkInfo.NewFileName);
        // For example, with NewRelativePath "docs" and NewFileName "a.md" on Windows, "docs\a.md"
        // becomes "/docs/a.md".
        newfile = "/" + newfile.Replace(Path.DirectorySeparatorChar, '/');
        string newLink = relinkInfo.LinkedCommand.Replace(oldFile, newfile);

        return newLink;
    }

};
