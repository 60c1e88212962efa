/*
 * Runs a one-off Java check after the host has started and turns the result into an in-memory
 * startup notice. StartAsync only registers a callback on ApplicationStarted. That callback starts
 * RunSafelyAsync on the thread pool, which calls Run and logs either the outcome or the exception.
 * Run opens a scoped user-settings session and transaction, has JavaHealth check Java against
 * MinimumJavaMajor through a SessionJavaSettingsStore on that session, commits, and then
 * publishes. Publish clears the three Java notice kinds in the shared StartupNotices and sets at
 * most one new one.
 */
using Ad.Tools.Dal.Abstractions.Interfaces;
using MdExplorer.Abstractions.DB;
using MdExplorer.Features.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MdExplorer.Services.Java;

/// <summary>
/// All'avvio verifica che Java ci sia davvero, e ciò che ha trovato diventa
/// un avviso nel catalogo.
///
/// <para>
/// <b>In fondo all'avvio, non dentro.</b> Il controllo parte quando
/// l'applicazione è avviata, su un <c>Task.Run</c> a parte: non ritarda
/// l'avvio, e se fallisce il processo resta in piedi.
/// </para>
/// </summary>
public sealed class JavaHealthService : IHostedService
{
    /// <summary>
    /// Versione principale minima di Java richiesta.
    /// </summary>
    public const int MinimumJavaMajor = 21;

    /// <summary>
    /// Run resolves the DAL factory from a new scope on each call instead of holding one for the
    /// service's lifetime.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly Microsoft.Extensions.Hosting.IHostApplicationLifetime _lifetime;
    private readonly IJavaLocator _locator;
    private readonly StartupNotices _notices;
    private readonly Microsoft.Extensions.Logging.ILogger<JavaHealthService> _logger;

    public JavaHealthService(
        IServiceProvider services,
        Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime,
        IJavaLocator locator,
        StartupNotices notices,
        Microsoft.Extensions.Logging.ILogger<JavaHealthService> logger)
    {
        _services = services;
        _lifetime = lifetime;
        _locator = locator;
        _notices = notices;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // ApplicationStarted: dopo l'avvio di tutti gli IHostedService.
        _lifetime.ApplicationStarted.Register(() => {
            // The task is discarded, but no failure reaches the host because RunSafelyAsync
            // catches everything; the string is only a label for the log lines.
            _ = Task.Run(() => RunSafelyAsync("avvio"));
        });

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
        => Task.CompletedTask;

    public JavaHealthReport Run()
    {
        // Scope, session and transaction are disposed in reverse order when Run returns. If Check
        // throws, Commit is skipped and the transaction is disposed uncommitted.
        using var scope = _services.CreateScope();
        var dalFactory = scope.ServiceProvider.GetRequiredService<IDALFactory<IUserSettingsDB>>();

        using var session = dalFactory.OpenSession();
        using var tx = session.BeginTransaction();

        // The store writes through this same session, so any setting the check writes joins this
        // transaction and is kept only by the Commit below.
        var report = new JavaHealth(_locator, new SessionJavaSettingsStore(session))
            .Check(MinimumJavaMajor);

        tx.Commit();

        // Publishing comes after the commit, so if Commit throws no notice is published.
        Publish(report);

        return report;
    }

    private async Task RunSafelyAsync(string when)
    {
        // The method returns to Task.Run at this point, and the synchronous Run continues as a
        // continuation.
        await Task.Yield();

        try
        {
            var report = Run();
            _logger.LogInformation(
                "[JavaHealth] ({When}) esito {Outcome}: usa {Path}",
                when, report.Outcome, report.EffectivePath ?? "(nessuno)");
        }
        catch (Exception ex)
        {
            // Il processo sta in piedi anche se il controllo fallisce.
            _logger.LogError(ex, "[JavaHealth] ({When}) controllo fallito", when);
        }
    }

    private void Publish(JavaHealthReport r)
    {
        // These parameters are shared by every notice kind. Missing paths and problems become
        // empty strings and missing majors become "?"; for example, a null ConfiguredMajor gives
        // oldMajor "?" while 17 gives "17".
        var values = new Dictionary<string, string>
        {
            ["old"] = r.ConfiguredPath ?? string.Empty,
            ["oldMajor"] = r.ConfiguredMajor?.ToString() ?? "?",
            ["problem"] = r.ConfiguredProblem ?? string.Empty,
            ["problemKind"] = r.ConfiguredProblemKind ?? string.Empty,
            ["new"] = r.BestPath ?? string.Empty,
            ["newMajor"] = r.BestMajor?.ToString() ?? "?",
            ["min"] = r.MinimumMajor.ToString(),
        };

        // Ogni verdetto è l'ultimo sincero: un cartello rimasto dal
        // passaggio precedente non deve sopravvivere al rientro nel verde.
        foreach (var kind in new[]{
                     "java-replaced",
                     "java-user-path-not-suitable",
                     "java-missing" })
        {
            // Clearing first means an Ok outcome leaves no Java notice, and each other listed
            // outcome leaves exactly one.
            _notices.ClearKind(kind);
        }

        // An outcome not listed here leaves all three Java notices cleared and is not logged by
        // this method.
        switch (r.Outcome)
        {
            // The log reports ConfiguredMajor and ConfiguredPath, so for Ok the configured Java is
            // the one in use.
            case JavaHealthOutcome.Ok:
                // Silenzioso nel catalogo: si dice solo nel log.
                _logger.LogInformation(
                    "[JavaHealth] Java {Major} in {Path}: va bene (minimo {Min})",
                    r.ConfiguredMajor, r.ConfiguredPath, r.MinimumMajor);
                break;

            // The stored path was written by automatic discovery, so the better Java found on the
            // machine takes its place.
            case JavaHealthOutcome.SelfHealed:
                _logger.LogWarning(
                    "[JavaHealth] 'JavaPath' = '{Old}' ({Problem}): sostituito con " +
                    "Java {New} in '{NewPath}'. Lo aveva scritto la scoperta " +
                    "automatica, non l'utente.",
                    r.ConfiguredPath, r.ConfiguredProblem, r.BestMajor, r.BestPath);
                // Each notice gets a fresh Id, which is the key used to dismiss it. Set stores by
                // Kind, so a repeated run replaces the notice instead of adding another.
                _notices.Set(new StartupNotice
                {
                    Id = System.Guid.NewGuid().ToString("N"),
                    Level = "info",
                    Kind = "java-replaced",
                    Params = values,
                    At = System.DateTime.UtcNow,
                });
                break;

            // A user-set path is left as it is; only a warning reports the better Java that was
            // found.
            case JavaHealthOutcome.UserConfigured:
                _logger.LogWarning(
                    "[JavaHealth] 'JavaPath' = '{Old}' ({Problem}) è stato impostato " +
                    "dall'utente: non lo tocco. Sul computer c'è Java {New} in '{NewPath}'.",
                    r.ConfiguredPath, r.ConfiguredProblem, r.BestMajor, r.BestPath);
                _notices.Set(new StartupNotice
                {
                    Id = System.Guid.NewGuid().ToString("N"),
                    Level = "warning",
                    Kind = "java-user-path-not-suitable",
                    Params = values,
                    At = System.DateTime.UtcNow,
                });
                break;

            // Neither the configured path nor any discovered Java meets the minimum, so the notice
            // level is error.
            case JavaHealthOutcome.Missing:
                _logger.LogError(
                    "[JavaHealth] nessun Java {Min} sul computer ('JavaPath' = '{Old}': {Problem}). " +
                    "Grafo del codice e memoria degli agenti non partono finché non si " +
                    "installa Temurin {Min}.",
                    r.MinimumMajor, r.ConfiguredPath, r.ConfiguredProblem, r.MinimumMajor);
                _notices.Set(new StartupNotice
                {
                    Id = System.Guid.NewGuid().ToString("N"),
                    Level = "error",
                    Kind = "java-missing",
                    Params = values,
                    At = System.DateTime.UtcNow,
                });
                break;
        }
    }
}
