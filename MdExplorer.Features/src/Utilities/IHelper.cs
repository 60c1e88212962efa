/*
 * Declares path helpers and string hashing; the encoding argument defaults to null when omitted.
 */
using MdExplorer.Abstractions.Models;
using System.Net.WebSockets;
using System.Text;

namespace MdExplorer.Features.Utilities;

public interface IHelper
{
    string GetBackPath(RequestInfo requestInfo);
    string NormalizePath(string requestInfo);
    string GetHashString(string value, Encoding encoding = null);
}
