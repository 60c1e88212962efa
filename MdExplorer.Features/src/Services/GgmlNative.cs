using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Features.Services;

/// <summary>
/// Loads ggml backends from a specific path by loading ggml and calling
/// ggml_backend_load_all_from_path ourselves.
/// </summary>
internal static class GgmlNative
{
    private static bool _backendsLoaded;
    private static readonly object _lock = new();
    private static ILogger? _logger;

    /// <summary>
    /// Set the logger for diagnostic output.
    /// </summary>
    public static void SetLogger(ILogger? logger) => _logger = logger;

    /// <summary>
    /// Backend directory path to search. If null, falls back to
    /// {BaseDir}/LlamaCppOverride.
    /// </summary>
    private static string? _backendDir;

    /// <summary>
    /// Set the path where ggml backends are located.
    /// Must be called BEFORE EnsureBackendsLoaded().
    /// </summary>
    public static void SetBackendPath(string? path) => _backendDir = path;

    /// <summary>
    /// Ensure backends are loaded. Runs at most once successfully; later calls return immediately.
    /// </summary>
    public static void EnsureBackendsLoaded()
    {
        if (_backendsLoaded) return;
        lock (_lock)
        {
            // A thread that waited on the lock while another finished loading returns here instead
            // of loading twice.
            if (_backendsLoaded) return;

            try
            {
                // A null path from SetBackendPath falls back to LlamaCppOverride under the
                // application's base directory.
                var backendDir = _backendDir
                    ?? Path.Combine(AppContext.BaseDirectory, "LlamaCppOverride");
                if (!Directory.Exists(backendDir))
                {
                    _logger?.LogWarning("[GgmlNative] Backend directory not found: {Dir}. AI features require downloading a backend.", backendDir);
                    // Returning without setting the flag means a call made once a backend has been
                    // downloaded checks the directory again.
                    return;
                }

                // Try to load ggml.dll from known locations.
                IntPtr handle = IntPtr.Zero;

                // 1. Try the default search order via NativeLibrary.TryLoad("ggml")
                if (NativeLibrary.TryLoad("ggml", out handle))
                {
                    _logger?.LogInformation("[GgmlNative] Found ggml via NativeLibrary.TryLoad('ggml')");
                }
                else
                {
                    // 2. Try explicit paths
                    var dllName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "ggml.dll" : "libggml.so";
                    var candidatePath = Path.Combine(backendDir, dllName);
                    if (File.Exists(candidatePath))
                    {
                        handle = NativeLibrary.Load(candidatePath);
                        _logger?.LogInformation("[GgmlNative] Loaded ggml from {Path}", candidatePath);
                    }
                }

                // Zero when neither the default search nor the candidate file produced a library.
                if (handle != IntPtr.Zero)
                {
                    // Load all backends found in the backend directory.
                    if (NativeLibrary.TryGetExport(handle, "ggml_backend_load_all_from_path", out var exportAddr))
                    {
                        _logger?.LogInformation("[GgmlNative] Calling ggml_backend_load_all_from_path({Dir})", backendDir);
                        var fn = Marshal.GetDelegateForFunctionPointer<LoadAllFromPathDelegate>(exportAddr);
                        // The native function takes a UTF-8 string pointer; the copy is freed only
                        // after the call returns.
                        var pathPtr = Marshal.StringToCoTaskMemUTF8(backendDir);
                        try
                        {
                            fn(pathPtr);
                            // The flag is set only after the native call returns, so a throw or a
                            // missing export leaves it false and the next call tries again.
                            _backendsLoaded = true;
                            _logger?.LogInformation("[GgmlNative] Backends loaded successfully from {Dir}", backendDir);
                        }
                        finally
                        {
                            Marshal.FreeCoTaskMem(pathPtr);
                        }
                    }
                    else
                    {
                        // Fallback: try ggml_backend_load_all (path-less)
                        _logger?.LogWarning("[GgmlNative] ggml_backend_load_all_from_path not found, trying ggml_backend_load_all");
                        if (NativeLibrary.TryGetExport(handle, "ggml_backend_load_all", out exportAddr))
                        {
                            // This export takes no directory, so backendDir is not passed.
                            var fn = Marshal.GetDelegateForFunctionPointer<Action>(exportAddr);
                            fn();
                            _backendsLoaded = true;
                        }
                    }
                }
                else
                {
                    _logger?.LogWarning("[GgmlNative] Could not load ggml.dll");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown; the flag stays false.
                _logger?.LogError(ex, "[GgmlNative] Error loading backends");
            }
        }
    }

    private delegate void LoadAllFromPathDelegate(IntPtr dirPath);
}
