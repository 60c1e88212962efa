/*
 * Holds one author's name, email and commit count as a plain mutable record.
 */
using System.Collections.Concurrent;
using Ad.Tools.Dal.Abstractions.Interfaces;

namespace MdExplorer.Services.Git;

public class GitAuthorInfo
{
    public string Name { get; set; }
    public string Email { get; set; }
    public int CommitCount { get; set; }
}
