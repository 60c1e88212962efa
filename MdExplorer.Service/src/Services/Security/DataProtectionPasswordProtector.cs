using Microsoft.AspNetCore.DataProtection;
using MdExplorer.Features.Services.KnowledgeGraph;

namespace MdExplorer.Services.Security;

/// <summary>
/// Concreta <see cref="IPasswordProtector"/> in cima all'ASP.NET Core Data
/// Protection: i valori passano di qui prima del persist e tornano dopo il load,
/// così in chiaro non rimane nulla su disco.
///
/// La purpose-string è stabile e versionata: cambiarla rende illeggibile
/// quello che è stato scritto col valore precedente.
/// </summary>
public class DataProtectionPasswordProtector : IPasswordProtector
{
    public const string Purpose = "MdExplorer.Secrets.PasswordProtector.v1";

    private readonly IDataProtector _protector;

    public DataProtectionPasswordProtector(IDataProtectionProvider provider)
    {
        // One protector is created per instance, bound to Purpose.
        _protector = provider.CreateProtector(Purpose);
    }

    public string? Protect(string? plaintext)
    {
        // Null and empty both map to null, in both directions. An empty password is stored as null
        // and comes back as null, not as an empty string.
        return string.IsNullOrEmpty(plaintext) ? null : _protector.Protect(plaintext);
    }

    public string? Unprotect(string? ciphertext)
    {
        return string.IsNullOrEmpty(ciphertext) ? null : _protector.Unprotect(ciphertext);
    }
}
