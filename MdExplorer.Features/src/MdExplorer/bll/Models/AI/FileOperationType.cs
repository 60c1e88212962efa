/*
 * Names five file operations, numbered implicitly 0 to 4 in declaration order.
 */
using MdExplorer.Abstractions.Models;
using System.Diagnostics.CodeAnalysis;

namespace MdExplorer.bll.Models.AI;

public enum FileOperationType
{
    Create,
    Read,
    Update,
    Delete,
    Search
}
