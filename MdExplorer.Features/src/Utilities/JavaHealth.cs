using System;
using System.IO;
using MdExplorer.Features.Services;

namespace MdExplorer.Features.Utilities
{
	/// <summary>
	/// Verifica del JDK configurato: se il percorso salvato non va bene e non è stato scelto
	/// a mano dal cliente, lo sostituisce con il migliore trovato.
	/// </summary>
	public sealed class JavaHealth
	{
		private readonly IJavaLocator _locator;
		private readonly IJavaSettingsStore _store;

		/// <summary>
		/// Both dependencies are required, so Check never has to test them for null.
		/// </summary>
		public JavaHealth(IJavaLocator locator, IJavaSettingsStore store)
		{
			_locator = locator ?? throw new ArgumentNullException(nameof(locator));
			_store = store ?? throw new ArgumentNullException(nameof(store));
		}

		/// <summary>
		/// Controlla il percorso salvato e, se serve e se è legittimo farlo, lo sostituisce.
		/// </summary>
		public JavaHealthReport Check(int minimumMajor)
		{
			(string configuredPath, string source) = _store.Read();
			// Only "user", in any letter case, protects the path. Null, "auto" or any other value
			// means the path may be overwritten.
			bool wasUserChoice = string.Equals(source, "user", StringComparison.OrdinalIgnoreCase);

			string configuredProblem = null;
			string configuredProblemKind = null;
			JavaProbe configuredProbe = null;

			if (string.IsNullOrWhiteSpace(configuredPath))
			{
				configuredProblem = UiText.Say("nessun percorso impostato", "no path set");
				configuredProblemKind = "empty";
			}
			else if (!File.Exists(configuredPath))
			{
				configuredProblem = UiText.Say("il file non esiste più", "the file no longer exists");
				configuredProblemKind = "missing";
			}
			else
			{
				// The process is launched only for a path that exists. Empty and missing paths are
				// classified without running anything.
				configuredProbe = _locator.Probe(configuredPath);

				if (!configuredProbe.IsRunnable)
				{
					configuredProblem = UiText.Say("non eseguibile: ", "cannot be run: ") + configuredProbe.Error;
					configuredProblemKind = "broken";
				}
				else if (configuredProbe.Major is not int major)
				{
					// A java that runs but prints an unparseable version is rejected rather than
					// trusted to meet the minimum.
					configuredProblem = UiText.Say("versione non leggibile", "version cannot be read");
					configuredProblemKind = "unreadable";
				}
				else if (major < minimumMajor)
				{
					configuredProblem = UiText.Say($"Java {major}, serve almeno Java {minimumMajor}", $"Java {major}, at least Java {minimumMajor} is needed");
					configuredProblemKind = "old";
				}
			}

			// Il percorso salvato funziona: non si fa nulla, punto.
			if (configuredProblem == null)
			{
				// Every problem field stays null here, and EffectivePath is the configured path
				// unchanged.
				return new JavaHealthReport
				{
					Outcome = JavaHealthOutcome.Ok,
					MinimumMajor = minimumMajor,
					ConfiguredPath = configuredPath,
					ConfiguredMajor = configuredProbe?.Major,
					EffectivePath = configuredPath
				};
			}

			// Non funziona: si cerca quello buono.
			JavaProbe best = _locator.FindBest(minimumMajor);

			if (best == null)
			{
				// Nothing is written when no candidate qualifies, so the broken path stays in use
				// and is only reported.
				return new JavaHealthReport
				{
					Outcome = JavaHealthOutcome.NoSuitableJava,
					MinimumMajor = minimumMajor,
					ConfiguredPath = configuredPath,
					ConfiguredMajor = configuredProbe?.Major,
					ConfiguredProblem = configuredProblem,
					ConfiguredProblemKind = configuredProblemKind,
					EffectivePath = configuredPath
				};
			}

			// Il percorso l'ha messo a mano il cliente: non lo si tocca, si informa e basta.
			if (wasUserChoice && !string.IsNullOrWhiteSpace(configuredPath) && File.Exists(configuredPath))
			{
				// A user path is protected only while its file still exists. An empty or vanished
				// user path falls through to the write below, and its source becomes "auto".
				return new JavaHealthReport
				{
					Outcome = JavaHealthOutcome.UserPathNotSuitable,
					MinimumMajor = minimumMajor,
					ConfiguredPath = configuredPath,
					ConfiguredMajor = configuredProbe?.Major,
					ConfiguredProblem = configuredProblem,
					ConfiguredProblemKind = configuredProblemKind,
					BestPath = best.Path,
					BestMajor = best.Major,
					EffectivePath = configuredPath
				};
			}

			// Altrimenti si aggiusta da solo.
			_store.Write(best.Path, "auto");

			// ConfiguredPath still holds the old value, so the report can show both the old and
			// the new path.
			return new JavaHealthReport
			{
				Outcome = JavaHealthOutcome.Replaced,
				MinimumMajor = minimumMajor,
				ConfiguredPath = configuredPath,
				ConfiguredMajor = configuredProbe?.Major,
				ConfiguredProblem = configuredProblem,
				ConfiguredProblemKind = configuredProblemKind,
				BestPath = best.Path,
				BestMajor = best.Major,
				EffectivePath = best.Path
			};
		}
	}
}
