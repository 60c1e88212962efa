/*
 * Defines a private mutable holder, nested in the job service, for one file's outcome: two
 * counters, a loaded flag, optional message strings and a string list.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.CodeGraph;
using MdExplorer.Utilities;
using Microsoft.Extensions.Logging;
using MdExplorer.Abstractions.Services;

namespace MdExplorer.Services.CodeGraph;

public sealed partial class CodeDocJobService : ICodeDocJobService
{
 private sealed class FileResult
 {
 public int Described;
 public int Rejected;
 public bool Loaded;
 public string? Error;
        public string? LoadError;
        public string? FirstRejected;
        public string? TooLong;
 /// <summary>
 /// Starts as an empty list, not null, so it can be appended to without a check.
 /// </summary>
 public List<string> Undescribed = [];
 }
}
