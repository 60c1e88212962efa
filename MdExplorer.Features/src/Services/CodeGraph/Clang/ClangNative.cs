using System.Reflection;
using System.Runtime.InteropServices;

namespace MdExplorer.Features.Services.CodeGraph.Clang;

/// <summary>
/// Points ClangSharp's P/Invoke at the Clang this machine has, instead of at a
/// native package the nupkg shipped.
/// </summary>
/// <remarks>
/// ClangSharp.Interop declares <c>DllImport("libclang")</c> and
/// <c>DllImport("libClangSharp")</c> and resolves nothing until the first call.
/// That is the whole hook: <c>ClangSharp.Interop.clang.ResolveLibrary</c> is the
/// runtime's <see cref="DllImportResolver"/>, and only those two names are
/// answered here.
/// </remarks>
public static class ClangNative
{
    private static readonly object Gate = new();
    private static ClangToolchainStore _store;

    /// <summary>
    /// Route ClangSharp's loads to <paramref name="store"/>.
    /// </summary>
    /// <remarks>
    /// Idempotent. The first call registers; later calls only change which folder
    /// is consulted, which is what a toolchain installed during the session needs.
    /// </remarks>
    public static void Use(ClangToolchainStore store)
    {
        lock (Gate)
        {
            // The handler is attached only once. A second subscription would make every lookup run
            // twice.
            var first = _store == null;
            _store = store;
            if (first) ClangSharp.Interop.clang.ResolveLibrary += Resolve;
        }
    }

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // The store is read once, so a concurrent Use cannot switch stores between choosing the
        // name and building the path.
        var store = _store;
        if (store == null) return IntPtr.Zero;

        string path;
        // Both the "lib"-prefixed and the bare names are answered, case-insensitively.
        if (string.Equals(name, "libclang", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "clang", StringComparison.OrdinalIgnoreCase))
            path = store.LibClangPath;
        else if (string.Equals(name, "libClangSharp", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "ClangSharp", StringComparison.OrdinalIgnoreCase))
            path = store.LibClangSharpPath;
        else
            return IntPtr.Zero; // not ours: let the runtime apply its own default search

        // When the toolchain is incomplete, defer rather than load nothing: the
        // runtime's default search then gets the chance it would normally have.
        if (path == null || !File.Exists(path)) return IntPtr.Zero;

        // Load throws if the file exists but cannot be loaded, for example when it is built for
        // another architecture.
        return NativeLibrary.Load(path);
    }
}
