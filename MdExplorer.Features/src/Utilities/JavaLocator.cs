using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Ad.Tools.Dal.Abstractions.Interfaces;
using Ad.Tools.Dal.Extensions;
using MdExplorer.Abstractions.DB;
using MdExplorer.Abstractions.Entities.UserDB;
using MdExplorer.Features.Services;

namespace MdExplorer.Features.Utilities
{
	/// <summary>
	/// Risolve e verifica il percorso dell'eseguibile <c>java</c> configurato.
	/// </summary>
	public class JavaLocator : IJavaLocator
	{
		private readonly IDALFactory<IUserSettingsDB> _dalFactory;

		public JavaLocator(IDALFactory<IUserSettingsDB> dalFactory)
		{
			_dalFactory = dalFactory;
		}

		public string ResolveJavaPath()
		{
			using var session = _dalFactory.OpenSession();
			// The overload may save a discovered path, and that write only lasts if this
			// transaction commits.
			using var transaction = session.BeginTransaction();

			string javaPath = ResolveJavaPath(session);

			transaction.Commit();
			return javaPath;
		}

		/// <inheritdoc />
		public string ResolveJavaPath(ISessionDB session)
		{
			var dal = session.GetDal<Setting>();
			// Only the first setting named "JavaPath" counts. The whole setting list is loaded to
			// find it.
			Setting setting = dal.GetList().FirstOrDefault(s => s.Name == "JavaPath");
			string javaPath = setting?.ValueString;

			// Percorso mancante o inesistente: cerca il java dove di solito si trova.
			if (string.IsNullOrEmpty(javaPath) || !File.Exists(javaPath))
			{
				string fallback = JavaDiscovery.DiscoverJavaPath();
				if (!string.IsNullOrEmpty(fallback))
				{
					javaPath = fallback;
					// When no "JavaPath" row exists, the discovered path is used but not stored,
					// because no row is created here.
					if (setting != null)
					{
						setting.ValueString = fallback;
						dal.Save(setting);
						session.Flush();
					}
				}
			}

			if (!string.IsNullOrEmpty(javaPath))
			{
				return javaPath;
			}

			// A bare "java" is resolved through the system PATH when the process starts.
			return "java";
		}

		/// <summary>
		/// Restituisce il candidato eseguibile con la versione più alta fra quelli che
		/// soddisfano <paramref name="minimumMajor"/>, oppure null se nessuno lo soddisfa.
		/// </summary>
		public JavaProbe FindBest(int minimumMajor)
		{
			JavaProbe fallback = null;

			foreach (string candidate in JavaDiscovery.EnumerateCandidates())
			{
				JavaProbe probe = Probe(candidate);

				if (!probe.IsRunnable || probe.Major is not int m || m < minimumMajor)
				{
					continue;
				}

				// The comparison is strict, so on equal majors the candidate enumerated first
				// wins.
				if (fallback is null || m > fallback.Major)
				{
					fallback = probe;
				}
			}

			return fallback;
		}

		/// <summary>Verifica un percorso esplicito, per mostrare all'utente perché non funziona.</summary>
		public JavaProbe Probe(string javaPath)
		{
			JavaProbe probe = new JavaProbe { Path = javaPath };

			try
			{
				var psi = new ProcessStartInfo(javaPath);
				psi.RedirectStandardError = true;
				psi.RedirectStandardOutput = true;
				psi.UseShellExecute = false;
				psi.CreateNoWindow = true;
				psi.ArgumentList.Add("-version");

				using Process process = Process.Start(psi);

				if (process is null)
				{
					probe.Error = UiText.Say("Process.Start ha restituito null", "Process.Start returned null");
					return probe;
				}

				// Both streams are drained before waiting. Otherwise a full pipe buffer could
				// block the child until the timeout.
				Task<string> errTask = process.StandardError.ReadToEndAsync();
				Task<string> outTask = process.StandardOutput.ReadToEndAsync();

				if (!process.WaitForExit(10_000))
				{
					try { process.Kill(entireProcessTree: true); } catch { /* ignora: il verdetto resta "non risponde" */ }
					probe.Error = UiText.Say("java -version non ha risposto entro 10 secondi", "java -version did not answer within 10 seconds");
					return probe;
				}

				// java -version prints to stderr, so stderr goes first and Raw takes its first
				// line.
				string output = (errTask.Result ?? string.Empty) + (outTask.Result ?? string.Empty);

				probe.Raw = output
					.Split('\n')
					.Select(l => l.Trim())
					.FirstOrDefault(l => l.Length > 0);

				// The exit code is not checked: any process that ended within the timeout counts
				// as runnable.
				probe.IsRunnable = true;
				probe.Major = ParseMajor(output);

				return probe;
			}
			catch (Exception ex)
			{
				// A missing file, missing permissions or a bad executable lands here, leaving
				// IsRunnable false.
				probe.Error = ex.Message;
				return probe;
			}
		}

		/// <summary>
		/// Estrae il numero maggiore della versione da un output di <c>java -version</c>.
		/// <para>
		/// Attenzione al caso "<c>1.8</c>": il primo numero è 1 e la versione maggiore vera
		/// è quella dopo il punto.
		/// </para>
		/// </summary>
		public static int? ParseMajor(string versionOutput)
		{
			if (string.IsNullOrWhiteSpace(versionOutput))
			{
				return null;
			}

			// Hotspot:  java version "1.8.0_202"  /  java version "17.0.5" 2022-10-18
			// OpenJDK:  openjdk version "17.0.5" 2022-10-18
			// Altri:    openjdk 17.0.5 2022-10-18
			Match m = Regex.Match(versionOutput, @"version ""?(\d+)(?:\.(\d+))?");

			// Output without the word "version", such as "openjdk 17.0.5", is matched by this
			// second pattern.
			if (!m.Success)
			{
				m = Regex.Match(versionOutput, @"openjdk (\d+)(?:\.(\d+))?");
			}

			if (!m.Success)
			{
				return null;
			}

			int major = int.Parse(m.Groups[1].Value);

			// For "1.8.0_202" the groups are 1 and 8, giving 8. For "17.0.5" the first group is 17
			// and is kept.
			if (major == 1 && m.Groups[2].Success)
			{
				major = int.Parse(m.Groups[2].Value);
			}

			return major;
		}
	}
}
