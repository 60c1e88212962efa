namespace MdExplorer.Services.Federation
{
    /// <summary>
    /// Identity of a Cognitive OS user.
    ///
    /// <para>
    /// It carries <see cref="Email"/> (the key used to look up users),
    /// <see cref="OwnerId"/> and <see cref="Impersonated"/> (the flag which
    /// gates a handful of super-user endpoints).
    /// </para>
    /// </summary>
    public sealed record OwnerIdentity(string Email, string OwnerId, bool Impersonated);
}
