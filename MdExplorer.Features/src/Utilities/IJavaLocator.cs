using System.IO;
using Ad.Tools.Dal.Abstractions.Interfaces;
using Ad.Tools.Dal.Extensions;
using MdExplorer.Abstractions.DB;
using MdExplorer.Abstractions.Entities.UserDB;

namespace MdExplorer.Features.Utilities
{
	/// <summary>
	/// Risultato di una verifica dettagliata del JDK trovato (vedi <see cref="JavaLocator.Probe"/> e <see cref="JavaLocator.FindBest"/>).
	/// <para>
	/// È dettagliato apposta: chi chiama non deve solo sapere <i>se</i> il percorso funziona, ma
	/// <i>perché</i> non ha funzionato.
	/// </para>
	/// </summary>
	public sealed class JavaProbe
	{
		/// <summary>Percorso effettivamente provato.</summary>
		public string Path { get; set; }

		/// <summary>Numero maggiore della versione (8 per Java 1.8, 17 per Java 17). Null se non si è riusciti a leggerlo.</summary>
		public int? Major { get; set; }

		/// <summary>Prima riga non vuota dell'output di versione, così com'è.</summary>
		public string Raw { get; set; }

		/// <summary><c>true</c> se il processo è partito e ha risposto a <c>-version</c>.</summary>
		public bool IsRunnable { get; set; }

		/// <summary>Messaggio d'errore se non è eseguibile (file non trovato, permessi, programma rotto).</summary>
		public string Error { get; set; }
	}

	/// <summary>
	/// Cosa ha fatto il controllo del JDK.
	/// </summary>
	public sealed class JavaHealthReport
	{
		/// <summary>
		/// Ok means the configured path ran and reported a major version at or above MinimumMajor.
		/// </summary>
		public JavaHealthOutcome Outcome { get; init; }

		/// <summary>Minimo richiesto, per esempio 17.</summary>
		public int MinimumMajor { get; init; }

		/// <summary>
		/// The stored value as read before any replacement. It can be empty.
		/// </summary>
		public string ConfiguredPath { get; init; }

		/// <summary>Null se il percorso è vuoto, non esiste, non risponde o la versione non è leggibile.</summary>
		public int? ConfiguredMajor { get; init; }

		/// <summary>Riga da mettere nell'avviso.</summary>
		public string ConfiguredProblem { get; init; }

		/// <summary>Per distinguere esattamente il tipo di problema senza parsare il testo.</summary>
		public string ConfiguredProblemKind { get; init; }

		/// <summary>
		/// Set only for UserPathNotSuitable and Replaced; null for Ok and NoSuitableJava.
		/// </summary>
		public string BestPath { get; init; }
		public int? BestMajor { get; init; }

		/// <summary>
		/// Il percorso in uso alla fine: quello nuovo se è stato sostituito, altrimenti quello configurato.
		/// </summary>
		public string EffectivePath { get; init; }
	}
}
