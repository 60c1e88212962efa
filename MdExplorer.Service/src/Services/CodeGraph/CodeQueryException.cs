/*
 * Exception type that carries only a message and adds no members of its own.
 */
using System;

namespace MdExplorer.Services.CodeGraph
{
    public sealed class CodeQueryException : Exception
    {
        public CodeQueryException(string message)
            : base(message)
        {
        }
    }
}
