using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Decisioni pure sulla documentazione di un file nello script: quali simboli riscrivere, con
/// quale impronta, e come mettere insieme il vecchio coi nuovi.
///
/// Non parla con il modello: <see cref="CodeDocWriter"/> usa questo
/// e invia il <see cref="BuildPrompt">prompt</see> / la <see cref="Pieces">suddivisione</see> ai provider.
///
/// <para>
/// Il vecchio ha la precedenza, per simbolo: una descrizione ritoccata a mano (<c>promptVersion = edit</c>) non
/// si tocca mai. Del resto si conserva quello che c'e' gia': riscrivere un file per aggiungere
/// due simboli non deve cancellare duecento righe di lavoro del modello o di una persona,
/// benche'
/// se non e' piu' giustificata dall'impronta del sorgente.
/// </para>
/// </summary>
public static class CodeDocPlanner {
	/// <summary>Chi scrive le descrizioni data: chi lo legge non deve cercare un programma.</summary>
	public const string TrivialAuthor = "mdexplorer (metodo banale)";

	/// <summary>
	/// Lo <c>promptVersion</c> di una descrizione che è di mano di una persona: non si
	/// allinea più il codice quando le parole cambiano, e
	/// <see cref="CodeDocPlanner.Verdict"/> non la rifa.
	/// </summary>
	public const string EditedPromptVersion = "edit";

	/// <summary>Quanti caratteri di sorgente porta al massimo una richiesta.</summary>
	public const int MaxSourceChars = 60000;

	/// <summary>
	/// Se un simbolo di questo tipo riceve una descrizione.
	/// </summary>
	public static bool IsDescribable(string kind)
		=> Describable.Contains(kind);

	/// <summary>
	/// L'impronta della firma di un simbolo: nome, parametri, tipo restituito. Non osserva le
	/// parole delle descrizioni gia' scritte, che non contano per l'identita'.
	/// </summary>
	public static string SignatureHash(ScriptSymbol s, IEnumerable<ScriptParameter> parameters) {
		StringBuilder sb = new StringBuilder();
		// Fields are joined with '|'. A null field appends nothing, so null and an empty string
		// hash alike. Descriptions and the body are not part of the hash.
		sb.Append(s.Kind).Append('|').Append(s.QualifiedName).Append('|').Append(s.Signature)
			.Append('|').Append(s.ReturnType);
		// Ordering by Position keeps the hash independent of the order the caller passes
		// parameters in.
		foreach (ScriptParameter p in parameters.OrderBy(p => p.Position))
			sb.Append('|').Append(p.Name).Append(':').Append(p.ParameterType).Append(':')
				.Append(p.Direction).Append(':').Append(p.DefaultValue);
		using SHA256 sha = SHA256.Create();
		// Lower-case hex of SHA-256, always 64 characters.
		return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())))
			.ToLowerInvariant();
	}

	/// <summary>Solo i candidati, la lista di oggi: <see cref="Assess"/> e' la versione intera.</summary>
	public static List<CodeDocCandidate> Select(CodeScript ast, CodeScript? existingDoc, bool force)
		=> Assess(ast, existingDoc, force, false, null, null).Candidates;

	/// <summary>
	/// La valutazione di ogni simbolo di un file rispetto allo script gia' scritto: cosa
	/// riscrivere e con che motivo, quali resistono all'impronta di contesto ma pensano diverso,
	/// e a che stato e' questa documentazione.
	///
	/// <para>
	/// La riscrittura della firma arriva prima del resto: ogni verdetto che segue si giudica
	/// sulla descrizione vecchia, e su una firma che e' cambiata quella descrizione non descrive
	/// piu' niente. Il corpo e' un caso a parte: si sa dirlo solo se il linguaggio conosce i
	/// corpi, e dove l'impronta del corpo manca il simbolo si conta tra quelli di corpo ignoto.
	/// </para>
	/// <para>
	/// Con <paramref name="review"/> arrivano anche le descrizioni di contesto incerto e quelle
	/// di un'altra versione delle istruzioni: il modello le ripensa, e il passaggio a umani non
	/// si perde perche' quelle frasi sono dove il giudizio e' gia' fatto. Fuori da
	/// <paramref name="review"/> le une e le altre restano cosi' come sono.
	/// </para>
	/// <para>
	/// <paramref name="contextHashOf"/> da' l'impronta di contesto attuale di un simbolo dal suo id.
	/// <c>null</c>: il contesto non si controlla.
	/// </para>
	/// </summary>
	public static CodeDocAssessment Assess(CodeScript ast, CodeScript? existingDoc, bool force,
			bool review, Func<string, string?>? contextHashOf,
			string? promptVersion) {
		// Duplicate SymbolIds in the existing script make ToDictionary throw.
		Dictionary<string, ScriptSymbolDoc> existing = existingDoc?.SymbolDocs
			.ToDictionary(d => d.SymbolId, d => d, StringComparer.Ordinal) ?? new Dictionary<string, ScriptSymbolDoc>();
		CodeDocAssessment a = new CodeDocAssessment();
		foreach (ScriptSymbol s in ast.Symbols) {
			// Each symbol's parameters are filtered from the whole file's list and ordered by
			// Position.
			List<ScriptParameter> parameters = ast.Parameters.Where(p => p.SymbolId == s.Id)
				.OrderBy(p => p.Position).ToList();
			if (s.Kind == "module") {
				// Il modulo si descrive solo dove i parametri stanno in un // @params
				// costruito a mano (VBScript, DOS): li' io non posso scrivere nulla nella
				// definizione, il modulo e' il posto solo se ha parametri da raccontare.
				if (parameters.Count == 0)
					continue;
				// A record's presence is enough here, even with a blank description.
				// WhatIsMissing, used for other kinds, also demands non-blank text.
				bool missing = parameters.Any(p =>
					existingDoc == null || !existingDoc.ParameterDocs.Any(d =>
						d.SymbolId == s.Id && d.ParameterName == p.Name));
				// Module candidates carry no Verdict, and they are neither counted nor reached by
				// the cascade.
				if (force || missing)
					a.Candidates.Add(new CodeDocCandidate {
						Symbol = s, Parameters = parameters,
						SignatureHash = SignatureHash(s, parameters),
						ParametersOnly = true, Source = ast.Header.Source,
					});
				continue;
			}
			// Trivial symbols get their summaries from TrivialDocs, never from the model.
			if (!Describable.Contains(s.Kind) || s.Trivial != null)
				continue;
			string hash = SignatureHash(s, parameters);
			// L'impronta del corpo esiste solo dove il linguaggio la sa calcolare: altrove
			// l'impronta assente non dice che non c'e' stata modifica, dice che non si sa.
			if (CodeBodyHash.HasBody(s.Kind) && s.BodyHash == null)
				a.BodyUnknown++;
			existing.TryGetValue(s.Id, out ScriptSymbolDoc? doc);
			// The lambda defers the context lookup. Verdict calls it at most once, and only when
			// it gets that far.
			CodeDocVerdict v = Verdict(s, hash, doc,
				contextHashOf == null ? null : () => contextHashOf(s.Id), promptVersion);
			// doc is non-null here because Verdict returns Missing for a null doc. A hand-edited
			// description is never downgraded to Incomplete, even when parameters or the return
			// lack text.
			if (v is CodeDocVerdict.Fresh or CodeDocVerdict.ReviewContext
				or CodeDocVerdict.ReviewPrompt or CodeDocVerdict.ReviewNoFingerprint) {
				if (doc!.PromptVersion != EditedPromptVersion
					&& WhatIsMissing(s, parameters, doc!, existingDoc).Count > 0)
					v = CodeDocVerdict.Incomplete;
			}
			a.Counts[v] = a.Count(v) + 1;
			// Every non-Fresh verdict seeds the cascade, review verdicts included. Only a Fresh
			// description not edited by hand can be reached by it, so a hand-edited caller is
			// never queued.
			if (v != CodeDocVerdict.Fresh)
				a.Rewritten.Add(s.Id);
			else if (doc!.PromptVersion != EditedPromptVersion)
				a.Followable[s.Id] = new CodeDocCandidate {
					Symbol = s, Parameters = parameters, SignatureHash = hash,
					Source = ast.Header.Source, Verdict = CodeDocVerdict.ReviewCascade,
				};
			bool include = force || v is CodeDocVerdict.Missing or CodeDocVerdict.SignatureChanged
				or CodeDocVerdict.BodyChanged or CodeDocVerdict.Incomplete;
			// The `or` chain is a single pattern on v, so review verdicts join only when review is
			// set. Without review they stay out of the request, but they are still counted and
			// added to Rewritten above.
			if (!include && review && v is CodeDocVerdict.ReviewContext
				or CodeDocVerdict.ReviewPrompt or CodeDocVerdict.ReviewNoFingerprint)
				include = true;
			if (include)
				a.Candidates.Add(new CodeDocCandidate {
					Symbol = s, Parameters = parameters, SignatureHash = hash,
					Source = ast.Header.Source, Verdict = v,
				});
		}
		return a;
	}

	/// <summary>
	/// La risposta del modello trasforma un candidato nel contesto di chi lo chiama, e chi lo
	/// chiama va riguardato per la stessa ragione del candidato stesso.
	///
	/// <para>
	/// Non e' la descrizione della risposta che si segue ma la descrizione di prima: la risposta
	/// potrebbe non dire nulla sul contesto, e il chiamante va comunque ripensato. La cascata si
	/// ferma al primo simbolo che resta fermo — <see cref="Assess"/> lo ha gia' escluso dai
	/// candidati, niente richiesta e niente riscrittura vuota.
	/// </para>
	/// </summary>
	public static List<CodeDocCandidate> Cascade(CodeDocAssessment a, CodeDocGraph graph) {
		// Sorting by level, then by ordinal id, gives the same order of added candidates on every
		// run.
		List<CodeDocCandidate> added = graph.Cascade(a.Rewritten, a.Followable.ContainsKey)
			.OrderBy(kv => kv.Value.Level).ThenBy(kv => kv.Key, StringComparer.Ordinal)
			.Select(kv => {
				// Every key returned must be in Followable, the predicate passed above; otherwise
				// the indexer throws KeyNotFoundException.
				CodeDocCandidate c = a.Followable[kv.Key];
				return new CodeDocCandidate {
					Symbol = c.Symbol, Parameters = c.Parameters,
					SignatureHash = c.SignatureHash, Source = c.Source,
					Verdict = CodeDocVerdict.ReviewCascade,
					CascadeLevel = kv.Value.Level, CascadeFrom = kv.Value.From,
				};
			}).ToList();
		// The list is replaced, not appended to, so a second call does not duplicate entries.
		a.Cascade.Clear();
		a.Cascade.AddRange(added);
		return added;
	}

	/// <summary>
	/// Cosa manca a questa documentazione: un parametro senza descrizione, o un ritorno di un
	/// tipo vero senza <c>returnsDescription</c>.
	/// </summary>
	public static List<string> WhatIsMissing(ScriptSymbol s,
			IReadOnlyList<ScriptParameter> parameters, ScriptSymbolDoc d, CodeScript? doc) {
		List<string> missing = new List<string>();
		foreach (ScriptParameter p in parameters) {
			// A null script leaves every parameter missing, and a blank description counts as
			// missing.
			bool ok = doc != null && doc.ParameterDocs.Any(x =>
				x.SymbolId == s.Id && x.ParameterName == p.Name
				&& !string.IsNullOrWhiteSpace(x.Description));
			if (!ok)
				missing.Add(p.Name);
		}
		// Example: a method `int F(a, b)` with a description only for `a` and no
		// returnsDescription gives ["b", "return"]. "Task" counts as no value but "Task<int>" does
		// not, because the match is on the whole trimmed type.
		if (WithReturn.Contains(s.Kind) && !string.IsNullOrWhiteSpace(s.ReturnType)
				&& !NoValue.Contains(s.ReturnType.Trim()))
			if (string.IsNullOrWhiteSpace(d?.ReturnsDescription))
				missing.Add("return");
		return missing;
	}

	/// <summary>A quale motivo risponde questo simbolo rispetto alla documentazione gia' scritta.</summary>
	public static CodeDocVerdict Verdict(ScriptSymbol s, string signatureHash,
			ScriptSymbolDoc? d, Func<string>? contextHash, string? promptVersion) {
		// The checks run in a fixed order and the first hit wins: missing, signature, body,
		// trivial author, then the context checks. A hand-edited description still gets
		// SignatureChanged or BodyChanged; only the later checks skip it.
		if (d == null)
			return CodeDocVerdict.Missing;
		// The comparison ignores case, so a hash stored in upper-case hex still matches the
		// lower-case one SignatureHash produces.
		if (!string.Equals(d.SignatureHash, signatureHash, StringComparison.OrdinalIgnoreCase))
			return CodeDocVerdict.SignatureChanged;
		// Firma ferma, corpo mosso: la descrizione diceva cio' che il simbolo fa, e il corpo non
		// lo fa piu'. E' il motivo che rende onesta un'impronta fatta prima, e l'unica modifica
		// di un metodo che la firma non sa vedere.
		if (s.BodyHash != null && d.BodyHash != null && !string.Equals(s.BodyHash, d.BodyHash, StringComparison.Ordinal))
			return CodeDocVerdict.BodyChanged;
		// Una descrizione scritta dal programma per un metodo che oggi non e' piu' banale, e' una
		// descrizione stantia e la sostituisce chi deve. L'inverso non c'e': un metodo banale con
		// una descrizione scritta a mano non va toccato, la persona ne sa piu' qui.
		if (d.WrittenBy == TrivialAuthor && s.Trivial == null)
			return CodeDocVerdict.Missing;
		if (contextHash == null
				// L'impronta di contesto dice se quel che c'e' e' il giudizio di chi lo chiama
				// oggi, non fa distinzione tra chi e quante volte l'ha scritto: una descrizione
				// cambiata da una persona si conserva cosi' com'e', non importa com'e' cambiato
				// il contesto.
				|| d.PromptVersion == EditedPromptVersion)
			return CodeDocVerdict.Fresh;
		// Reached only when a context checker is given and the description is not hand-edited.
		if (d.ContextHash == null || d.PromptVersion == null)
			// Firma, corpo e contesto precedono questa impronta: una descrizione scritta prima non
			// ha niente da dire che non si sappia gia'. Andrebbe rifatta
			// tutta, e' il motivo per cui questo file esiste.
			return CodeDocVerdict.ReviewNoFingerprint;
		// Istruzioni diverse: va riguardata, ma la descrizione non ha niente di sbagliato e non si
		// riscrive il file finche' non si decide di passare dai modelli per cio' che non torna.
		if (promptVersion != null && d.PromptVersion != promptVersion)
			return CodeDocVerdict.ReviewPrompt;
		// contextHash is called only here, after every cheaper check. A null current hash never
		// equals the stored non-null one, so it yields ReviewContext.
		if (d.ContextHash != contextHash())
			return CodeDocVerdict.ReviewContext;
		return CodeDocVerdict.Fresh;
	}

	public static List<ScriptSymbolDoc> TrivialDocs(CodeScript ast, CodeScript? existingDoc,
		string language, bool force) {
		Dictionary<string, ScriptSymbolDoc> existing = existingDoc?.SymbolDocs
			.ToDictionary(d => d.SymbolId, d => d, StringComparer.Ordinal) ?? new Dictionary<string, ScriptSymbolDoc>();
		List<ScriptSymbolDoc> docs = new List<ScriptSymbolDoc>();
		// Language is checked inside TrivialSummary, so an unsupported language throws only when
		// some trivial symbol needs a new summary.
		foreach (ScriptSymbol s in ast.Symbols.Where(s => s.Trivial != null)) {
			string hash = SignatureHash(s, ast.Parameters.Where(p => p.SymbolId == s.Id));
			// Not current when the signature hash differs, or when both body hashes exist and
			// differ. WrittenBy is not checked: any matching description is kept, even one written
			// by hand, and any stale one is replaced by the trivial summary.
			bool current = !force && existing.TryGetValue(s.Id, out ScriptSymbolDoc? prev)
				&& string.Equals(prev.SignatureHash, hash, StringComparison.OrdinalIgnoreCase)
				&& (s.BodyHash == null || prev.BodyHash == null || s.BodyHash == prev.BodyHash);
			if (current)
				continue;
			docs.Add(new ScriptSymbolDoc {
				SymbolId = s.Id, Summary = TrivialSummary(s, language), SignatureHash = hash,
				BodyHash = s.BodyHash, WrittenBy = TrivialAuthor,
			});
		}
		return docs;
	}

	/// <summary>
	/// Che cosa fa un metodo banale, per chi legge il codice. Il campo lo dice prima: per una
	/// proprieta' e' del campo che si parla, e per la firma escape si vede subito.
	/// </summary>
	public static string TrivialSummary(ScriptSymbol s, string language) {
		bool en = language switch {
			"it" => false, "en" => true,
			_ => throw new ArgumentException(UiText.Say(
				$"Lingua delle descrizioni '{language}' non prevista: it oppure en.",
				$"Description language '{language}' not supported: it or en."), nameof(language)),
		};
		// An unknown Trivial form throws instead of writing an empty summary.
		return s.Trivial switch {
			"getter" => en ? $"Returns the field `{s.TrivialOf}`." : $"Restituisce il campo `{s.TrivialOf}`.",
			"setter" => en ? $"Sets the field `{s.TrivialOf}`." : $"Assegna il campo `{s.TrivialOf}`.",
			"constant" => en ? $"Always returns `{s.TrivialOf}`." : $"Restituisce sempre `{s.TrivialOf}`.",
			"empty" => en ? "Does nothing (empty body)." : "Non fa niente (corpo vuoto).",
			_ => throw new InvalidOperationException($"forma di metodo banale '{s.Trivial}' sconosciuta"),
		};
	}

	/// <summary>Se va chiesta la descrizione del file: su richiesta, o quando non c'e' ancora.</summary>
	public static bool NeedsFileDoc(CodeScript? existingDoc, bool force)
		=> force || existingDoc?.FileDoc == null;

	/// <summary>
	/// Il sorgente di tutti i file di un ciclo, ognuno con l'intestazione del suo nome: una
	/// richiesta copre piu' file, e il modello che risponde deve poter dire a quale simbolo
	/// va la descrizione senza indovinare.
	/// </summary>
	public static string CycleSource(IReadOnlyDictionary<string, string> sources,
			IReadOnlyList<CodeDocCandidate> candidates,
			IReadOnlyDictionary<string, CodeScript> asts) {
		StringBuilder sb = new StringBuilder();
		// Files are grouped and sorted ordinally, so the same candidates always give the same
		// text. sources and asts must hold every Source, or the lookup throws.
		foreach (var g in candidates.GroupBy(c => c.Source).OrderBy(g => g.Key, StringComparer.Ordinal)) {
			sb.Append("// ==== ").Append(g.Key).Append(" ====\n");
			sb.Append(CodeSourceExcerpt.For(sources[g.Key], g.Select(c => c.Symbol), asts[g.Key]));
		}
		return sb.ToString();
	}

	/// <summary>
	/// Il sorgente da spedire, diviso per rientrare dentro <see cref="MaxSourceChars"/>.
	/// Il sorgente preso a pezzi dove tocca: non si manda mai tagliato, che e' peggio di
	/// non mandarlo.
	/// </summary>
	public static List<(IReadOnlyList<CodeDocCandidate> Batch, string SourceText)> Pieces(
		string sourceText, IReadOnlyList<CodeDocCandidate> candidates, CodeScript ast,
		bool askFile = false) {
		List<(IReadOnlyList<CodeDocCandidate>, string)> pieces = new List<(IReadOnlyList<CodeDocCandidate>, string)>();
		// With no candidates, askFile decides everything: one header-only piece, or an empty list.
		// With candidates, askFile is not used.
		if (candidates.Count == 0) {
			// Solo la descrizione del file: si manda l'assieme, o la parte che ci sta.
			if (askFile)
				pieces.Add((candidates, CodeSourceExcerpt.Header(sourceText, ast, 60)));
			return pieces;
		}
		Func<IEnumerable<ScriptSymbol>, string> size = CodeSourceExcerpt.Maker(sourceText, ast);
		string all = size(candidates.Select(c => c.Symbol));
		// One request when the whole excerpt fits; splitting starts only above the limit.
		if (all.Length <= MaxSourceChars) {
			pieces.Add((candidates, all));
			return pieces;
		}
		List<CodeDocCandidate> batch = new List<CodeDocCandidate>();
		int chars = 0;
		foreach (CodeDocCandidate c in candidates.OrderBy(c => c.Symbol.LineStart ?? 0)) {
			int own = size(new[] { c.Symbol }).Length;
			// Greedy packing in source order, summing each symbol's own excerpt length. Example
			// with the 60,000 limit: sizes 25,000, 30,000 and 10,000 give [25,000 + 30,000] and
			// [10,000], since adding the third would reach 65,000. A single symbol over the limit
			// still gets a batch of its own.
			if (batch.Count > 0 && chars + own > MaxSourceChars) {
				// The batch excerpt is rebuilt from all its symbols, so its length can differ from
				// the running sum. BuildPrompt rechecks the length.
				pieces.Add((batch, size(batch.Select(x => x.Symbol))));
				batch = new List<CodeDocCandidate>();
				chars = 0;
			}
			batch.Add(c);
			chars += own;
		}
		if (batch.Count > 0)
			pieces.Add((batch, size(batch.Select(x => x.Symbol))));
		return pieces;
	}

	/// <summary>
	/// Se <paramref name="source"/> sfora e i simboli non si spezzano, il messaggio di
	/// che cosa mandarli perche' possa tornare a voler dire. <c>null</c> se ci sta.
	/// </summary>
	public static string? TooLong(string source, IReadOnlyList<CodeDocCandidate> candidates) {
		if (source.Length <= MaxSourceChars)
			return null;
		string names = string.Join(", ", candidates.Select(c => c.Symbol.QualifiedName).Take(3));
		// Only the first three names are listed, and N0 uses the current culture's digit grouping.
		return UiText.Say(
			$"{names}: {source.Length:N0} caratteri di sorgente, oltre i {MaxSourceChars:N0} che una richiesta porta; non si manda tagliato. Va diviso: un linguaggio definito nel progetto con fragments nella definizione, gli altri nel codice",
			$"{names}: {source.Length:N0} characters of source, more than the {MaxSourceChars:N0} a request carries; it is not sent truncated. It must be split: a project-defined language with fragments in its definition, the others in the code");
	}

	// ---------------------------------------------------------------------------------- prompt

	/// <summary>
	/// Il sorgente del giro, e quel che si sa gia' dei simboli su cui si chiede la descrizione:
	/// le chiamate gia' decise e quelle ancora in sospeso. <c>null</c> al posto suo vuole
	/// dove non c'e' un modello degli archi da chiedere.
	/// </summary>
	public sealed class SymbolContext {
		/// <summary>
		/// BuildPrompt treats null and empty lists alike: both are left out of the record.
		/// </summary>
		public IReadOnlyList<CodeDocCall>? Calls { get; init; }
		public IReadOnlyList<CodeDocCall>? Members { get; init; }
		public IReadOnlyList<CodeDocCall>? Jumps { get; init; }
	}

	/// <summary>
	/// Una chiamata resa al prompt: una risolta porta id, nome, firma e la descrizione di chi e'
	/// chiamato (o il segno che non c'e' ancora); una ambigua porta la riga e le sue candidate.
	/// </summary>
	private static object CallJson(CodeDocCall c) {
		// With the null-ignoring options, `external` and `notYetDescribed` appear only when true.
		// An external callee's summary is never sent.
		if (c.Candidates == null)
			return new {
				id = c.Id, line = c.Line, name = c.QualifiedName, signature = c.Signature,
				external = c.External ? true : (bool?)null,
				summary = c.External ? null : c.Summary,
				notYetDescribed = c.External || c.Summary != null ? (bool?)null : true,
			};
		// Ambiguous sites recurse: each candidate is rendered as a resolved call.
		return new { line = c.Line, ambiguous = c.Candidates.Select(CallJson).ToList() };
	}

	public static string BuildPrompt(string skillBody, string sourceRelativePath,
		string sourceText, IReadOnlyList<CodeDocCandidate> candidates, string language,
		bool askFile = false, IReadOnlyDictionary<string, SymbolContext>? context = null,
		IReadOnlyList<CodeDocCall>? fileContents = null) {
		string lang = language switch {
			"it" => "italiano", "en" => "inglese (English)",
			_ => throw new ArgumentException(UiText.Say(
				$"Lingua delle descrizioni '{language}' non prevista: it oppure en.",
				$"Description language '{language}' not supported: it or en."), nameof(language)),
		};
		// The length check follows language validation, so oversized source never reaches a
		// prompt. The message comes from TooLong.
		if (sourceText.Length > MaxSourceChars)
			throw new InvalidOperationException(TooLong(sourceText, candidates));
		StringBuilder sb = new StringBuilder();
		sb.Append(skillBody.Trim()).Append("\n\n");
		sb.Append("---- FILE ----\n").Append(sourceRelativePath).Append('\n').Append(sourceText).Append("\n\n");
		if (askFile) {
			sb.Append("---- DESCRIVI ANCHE IL FILE ----\n");
			sb.Append("Scrivi una riga {\"type\":\"fileDoc\",\"summary\":\"…\"} con a che cosa serve il file.\n");
			// I simboli del file che gia' si descrivono: a che cosa serve un file e' detto da
			// quel che contiene, e con la descrizione del file ferma la mappa del programma
			// resta senza chiave d'accesso.
			if (fileContents != null && fileContents.Count > 0) {
				sb.Append("I simboli del file, con le descrizioni già scritte (uno per riga):\n");
				foreach (CodeDocCall c in fileContents)
					sb.Append(JsonSerializer.Serialize(
						new { name = c.QualifiedName, signature = c.Signature,
							summary = c.Summary },
						new JsonSerializerOptions {
							DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
							Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })).Append('\n');
			}
			sb.Append('\n');
		}
		sb.Append("---- SIMBOLI DA DESCRIVERE (uno per riga) ----\n");
		foreach (CodeDocCandidate c in candidates) {
			SymbolContext? ctx = null;
			context?.TryGetValue(c.Symbol.Id, out ctx);
			// `file` appears only for a candidate from another file of the same cycle. Empty call,
			// member and jump lists are left out like null ones.
			var rec = new {
				symbolId = c.Symbol.Id,
				kind = c.Symbol.Kind,
				qualifiedName = c.Symbol.QualifiedName,
				signature = c.Symbol.Signature,
				returnType = c.Symbol.ReturnType,
				file = c.Source != sourceRelativePath ? c.Source : null,
				lineStart = c.Symbol.LineStart,
				onlyParameters = c.ParametersOnly ? true : (bool?)null,
				parameters = c.Parameters.Select(p => new { name = p.Name, type = p.ParameterType,
					direction = p.Direction, defaultValue = p.DefaultValue }),
				calls = ctx?.Calls is { Count: > 0 } cs ? cs.Select(CallJson).ToList() : null,
				members = ctx?.Members is { Count: > 0 } ms ? ms.Select(CallJson).ToList() : null,
				jumps = ctx?.Jumps is { Count: > 0 } js
					? js.Select(j => new { line = j.Line, to = j.QualifiedName }).ToList() : null,
			};
			// Serialized without indentation, so each record stays on one line, the shape
			// ParseAnswer reads back line by line. Null fields are omitted, and relaxed escaping
			// keeps accented text readable.
			sb.Append(JsonSerializer.Serialize(rec, new JsonSerializerOptions {
				DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
				Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })).Append('\n');
		}
		sb.Append("\n---- LINGUA ----\n");
		sb.Append("Scrivi summary, returnsDescription, remarks, description dei parametri e la descrizione del file in ").Append(lang).Append(".\n");
		sb.Append("\n---- RISPOSTA ----\n");
		return sb.ToString();
	}

	/// <summary>
	/// Dalla risposta del modello a un <see cref="ScriptSymbolDoc"/>/<see cref="ScriptParameterDoc"/>
	/// come quelli che il client scrive a mano. Un record rotto o un <c>symbolId</c> inesistente
	/// viene scartato e annotato; de resto risponde come il parser di un file scritto a
	/// mano, e la stessa validazione de <see cref="CodeScriptValidator"/> resta a guardia.
	///
	/// <para>
	/// <paramref name="ambiguousAt"/> dice quali esiti resta da smentire su un arco ambiguo (un
	/// id a quella riga, nel simbolo): <c>null</c> fuori fase, senza richiesta in sospeso.
	/// La smentita vale solo su chiave e riga dove davvero attenziona: negarne un'altra, o la
	/// stessa chiave altrove, e' perdere un dato senza far decidere nessuno.
	/// </para>
	/// </summary>
	public static CodeScript ParseAnswer(string answer, string sourceRelativePath,
		IReadOnlyList<CodeDocCandidate> candidates, string writtenBy, out List<string> rejected,
		bool askedFile = false, Func<string, int?, List<string>?>? ambiguousAt = null) {
		rejected = new List<string>();
		// Candidate ids must be unique: ToDictionary throws on a duplicate.
		Dictionary<string, CodeDocCandidate> byId = candidates.ToDictionary(c => c.Symbol.Id, c => c, StringComparer.Ordinal);
		CodeScript fresh = new CodeScript {
			Header = new CodeScriptHeader {
				Schema = 3, Kind = CodeScriptKind.Doc,
				Source = sourceRelativePath, WrittenBy = writtenBy,
				WrittenAt = DateTime.UtcNow.ToString("o"),
			},
		};
		string text = StripFences(answer ?? string.Empty);
		// Line numbers in rejection messages count lines of the text after fences are stripped.
		// Trim also removes the '\r' of CRLF answers.
		int n = 0;
		foreach (string ln in text.Split('\n')) {
			n++;
			string t = ln.Trim();
			if (t.Length == 0)
				continue;
			if (!t.StartsWith('{')) {
				rejected.Add(UiText.Say($"riga {n}: non è un record JSON: {Shorten(t)}", $"line {n}: not a JSON record: {Shorten(t)}"));
				continue;
			}
			// Il parser non legge un file senza testata, se ne incolla una fatta qui.
			string header = JsonSerializer.Serialize(
				new { schema = 1, kind = "doc", source = sourceRelativePath, writtenBy = writtenBy,
					writtenAt = fresh.Header.WrittenAt });
			CodeScript one;
			try {
				// Each record is parsed alone behind the synthetic header, so one broken line is
				// rejected without losing the others. Only CodeScriptFormatException is caught;
				// any other exception ends the whole parse.
				one = CodeScriptParser.Parse(header + "\n" + t, sourceRelativePath);
			} catch (CodeScriptFormatException ex) {
				rejected.Add(UiText.Say($"riga {n}: {ex.Message}", $"line {n}: {ex.Message}"));
				continue;
			}
			if (one.FileDoc != null) {
				if (!askedFile)
					rejected.Add(UiText.Say($"riga {n}: fileDoc non richiesto", $"line {n}: fileDoc not requested"));
				else
					// Due file_doc (una per giro) tengono l'ultima: e' la stessa regola dei
					// file scritti a mano, dove l'ultima di una lista di testa vince.
					fresh.FileDoc = one.FileDoc;
			}
			foreach (ScriptSymbolDoc d in one.SymbolDocs) {
				if (!byId.TryGetValue(d.SymbolId, out CodeDocCandidate? given)) {
					rejected.Add(UiText.Say($"riga {n}: symbolId '{d.SymbolId}' non richiesto", $"line {n}: symbolId '{d.SymbolId}' not requested"));
					continue;
				}
				// Una symbol_doc di un giro della sola descrizione del file (lo script) e'
				// rifiutata: il programma resta lo stesso alla messa a posto successiva, ma il
				// giro ha chiesto solo due righe di prosa.
				if (given.ParametersOnly) {
					rejected.Add(UiText.Say($"riga {n}: symbolDoc per lo script stesso ('{d.SymbolId}'): a che cosa serve lo dice fileDoc, qui solo i parameterDoc", $"line {n}: symbolDoc for the script itself ('{d.SymbolId}'): fileDoc says what it is for, here only parameterDoc"));
					continue;
				}
				// The signature hash always comes from the candidate, never from the answer.
				d.SignatureHash = given.SignatureHash;
				// A later record for the same symbol replaces the earlier one.
				fresh.SymbolDocs.RemoveAll(x => x.SymbolId == d.SymbolId);
				fresh.SymbolDocs.Add(d);
			}
			foreach (ScriptCallResolution r in one.CallResolutions) {
				if (!byId.ContainsKey(r.SourceId)) {
					rejected.Add(UiText.Say($"riga {n}: callResolution per '{r.SourceId}', simbolo non richiesto", $"line {n}: callResolution for '{r.SourceId}', symbol not requested"));
					continue;
				}
				// Un callResolution e' una smentita o una scelta su un arco ambiguo: il
				// target puo' essere una *candidata* di quel sito, non il simbolo da
				// descrivere (e spesso non lo e'), e la risposta vive accanto all'arco e non
				// in vita da se' — per questo un target non richiesto non e' piu' da scartare.
				List<string>? mine = ambiguousAt?.Invoke(r.SourceId, r.Line) ?? new List<string>();
				// Without ambiguousAt every callResolution is rejected, since the fallback list is
				// empty.
				if (!mine.Contains(r.TargetId)) {
					rejected.Add(UiText.Say($"riga {n}: '{r.TargetId}' non è una candidata della chiamata ambigua alla riga {r.Line} di {byId[r.SourceId].Symbol.QualifiedName}", $"line {n}: '{r.TargetId}' is not a candidate of the ambiguous call at line {r.Line} of {byId[r.SourceId].Symbol.QualifiedName}"));
					continue;
				}
				// Il modello puo' rispondere a una sola lista delle candidate cambiandola:
				// nei non scelti si vede cosa ha pensato, sull'arco scelto non si impone nulla.
				r.Rejected.AddRange(mine.Where(o => o != r.TargetId));
				// Il (sourceId, line) non identifica l'arco da solo: per due record
				// allo stesso posto il precedente si toglie anche per target, che e' la chiave
				// completa, altrimenti il secondo scarterebbe le smentite del primo.
				fresh.CallResolutions.RemoveAll(x => x.SourceId == r.SourceId && x.Line == r.Line
					&& x.TargetId == r.TargetId);
				// Other candidates of the site become Rejected, and a previous record with the
				// same source, line and target is removed first.
				fresh.CallResolutions.Add(r);
			}
			foreach (ScriptParameterDoc p in one.ParameterDocs) {
				if (!byId.TryGetValue(p.SymbolId, out CodeDocCandidate? given)) {
					rejected.Add(UiText.Say($"riga {n}: symbolId '{p.SymbolId}' non richiesto", $"line {n}: symbolId '{p.SymbolId}' not requested"));
					continue;
				}
				if (!given.Parameters.Any(x => x.Name == p.ParameterName)) {
					rejected.Add(UiText.Say($"riga {n}: parametro '{p.ParameterName}' non esiste in {given.Symbol.QualifiedName}", $"line {n}: parameter '{p.ParameterName}' does not exist in {given.Symbol.QualifiedName}"));
					continue;
				}
				// For duplicate parameter records the last one wins.
				fresh.ParameterDocs.RemoveAll(x => x.SymbolId == p.SymbolId && x.ParameterName == p.ParameterName);
				fresh.ParameterDocs.Add(p);
			}
		}
		return fresh;
	}

	/// <summary>
	/// Il file risultante: testata e descrizioni nuove dove ci sono, e per gli altri simboli la
	/// documentazione gia' scritta resta tale e quale.
	/// </summary>
	public static CodeScript Merge(CodeScript? existing, CodeScript fresh) {
		// A fresh fileDoc wins; otherwise the existing one is kept.
		CodeScript merged = new CodeScript {
			Header = fresh.Header,
			FileDoc = fresh.FileDoc ?? existing?.FileDoc,
		};
		// Chi scrive si conserva dove c'era, e dove e' nuovo prende quello delle nuove: il
		// programma riscrive le descrizioni data sue come un giro solo, di verbi e parole uguali,
		// e chi legge deve poter distinguere e sapere con che motore. Una descrizione
		// senza chi la conserva come
		// il corpo con chi l'ha scritto: non e' piu' di nessuno.
		HashSet<string> touched = new HashSet<string>(
			fresh.SymbolDocs.Select(d => d.SymbolId)
				.Concat(fresh.ParameterDocs.Select(p => p.SymbolId)),
			StringComparer.Ordinal);
		if (existing != null) {
			foreach (ScriptSymbolDoc d in existing.SymbolDocs.Where(d => !touched.Contains(d.SymbolId))) {
				// Order matters: the inherited author is filled in before the comparison. With old
				// header author "A" and new "B", an unattributed old description becomes "A", and
				// one marked "B" is cleared because the new header already says "B". These records
				// are changed in place on the existing script.
				d.WrittenBy ??= existing.Header?.WrittenBy;
				if (d.WrittenBy == fresh.Header?.WrittenBy)
					d.WrittenBy = null; // di chi e' chi scrive sta gia' nell'intestazione
				merged.SymbolDocs.Add(d);
			}
			// A symbol named in the answer loses every old record, symbol and parameter alike. A
			// parameter description the answer left out is dropped, not carried over from the
			// existing file.
			merged.ParameterDocs.AddRange(existing.ParameterDocs.Where(p => !touched.Contains(p.SymbolId)));
		}
		merged.SymbolDocs.AddRange(fresh.SymbolDocs);
		merged.ParameterDocs.AddRange(fresh.ParameterDocs);
		// Le smentite e le scelte su archi ambigui di un sito gia' rivisto vanno
		// sostituite da quelle appena ottenute, sito per sito: tenere le precedenti avrebbe
		// la stessa forza di una nuova.
		HashSet<(string, int?)> resolved = new HashSet<(string, int?)>(
			fresh.CallResolutions.Select(r => (r.SourceId, r.Line)));
		// Old resolutions are dropped per site (SourceId, Line), not per target. One fresh
		// resolution at a site removes every older one there.
		if (existing != null)
			merged.CallResolutions.AddRange(existing.CallResolutions.Where(r => !resolved.Contains((r.SourceId, r.Line))));
		merged.CallResolutions.AddRange(fresh.CallResolutions);
		return merged;
	}

	/// <summary>
	/// Rialinea le impronte del corpo dei simboli rimasti uguali a se stessi ma spostati: un
	/// clean/build che ha spostato un metodo toccava solo la sua impronta nel testo, e il loro
	/// accordo non guarda la riga (cap. 4c.13.5), cosi' niente giro di documentazione.
	///
	/// <para>
	/// Il testo del file arriva da <paramref name="utf8Text"/>, chiesto una volta sola e solo
	/// se serve; <c>null</c> ferma il controllo. Ritorna quante impronte ha rialineato.
	/// </para>
	/// </summary>
	public static int RealignBodyHashes(CodeScript ast, CodeScript doc, Func<string?> utf8Text) {
		// With duplicate ids the first symbol is used.
		Dictionary<string, ScriptSymbol> byId = ast.Symbols.GroupBy(s => s.Id, StringComparer.Ordinal)
			.ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
		string[]? lines = null;
		int moved = 0;
		foreach (ScriptSymbolDoc d in doc.SymbolDocs) {
			if (!byId.TryGetValue(d.SymbolId, out ScriptSymbol? s) || s.BodyHash == null
					|| d.BodyHash == null || s.BodyHash == d.BodyHash)
				continue;
			// The text is fetched at most once, on the first mismatch. A null text stops the loop
			// and returns the count so far.
			lines ??= utf8Text() is { } text ? CodeBodyHash.Lines(text) : null;
			if (lines == null)
				return moved;
			// The stored hash is replaced only when the hash recomputed from the current text
			// still equals it. Verdict then no longer reports BodyChanged for that symbol. The
			// script is changed in place.
			if (CodeBodyHash.Of(s, lines) == d.BodyHash) {
				d.BodyHash = s.BodyHash;
				moved++;
			}
		}
		return moved;
	}

	/// <summary>
	/// Toglie quello che riferisce un simbolo che non c'e' piu': l'identita' e' stabile, quindi
	/// il simbolo rinominato o cambiato e' un simbolo diverso, e la descrizione vecchia, la
	/// deroga o la scelta su un arco parlerebbero di qualcosa che non esiste. Lasciate li',
	/// la validazione le segnalerebbe come <c>danglingSymbol</c>.
	/// Un'impronta di firma diversa invece sopravvive donde e' gia': e' la richiesta di oggi a
	/// riscriverla. Ritorna quanti record ha tolto.
	/// </summary>
	public static int DropOrphans(CodeScript doc, CodeScript ast) {
		HashSet<string> alive = new HashSet<string>(ast.Symbols.Select(s => s.Id), StringComparer.Ordinal);
		HashSet<(string, string)> aliveParams = new HashSet<(string, string)>(
			ast.Parameters.Select(p => (p.SymbolId, p.Name)));
		// A parameter description survives only while that name still exists on the symbol, so a
		// renamed parameter loses it.
		int removed = doc.SymbolDocs.RemoveAll(d => !alive.Contains(d.SymbolId))
			+ doc.ParameterDocs.RemoveAll(p => !aliveParams.Contains((p.SymbolId, p.ParameterName)));
		var choices = ast.Edges.Where(e => e.Relation == "calls" && e.Confidence == "ambiguous")
			.GroupBy(e => (e.SourceId, e.Line))
			.ToDictionary(g => g.Key, g => g.Select(e => e.TargetId).ToHashSet(StringComparer.Ordinal));
		// A resolution survives only while its site is still ambiguous and the candidate set
		// equals exactly the chosen target plus its Rejected. Any added or removed candidate drops
		// it.
		return removed + doc.CallResolutions.RemoveAll(r => !choices.TryGetValue((r.SourceId, r.Line), out var targets)
			|| !targets.SetEquals(r.Rejected.Append(r.TargetId)));
	}

	/// <summary>
	/// Chi e' stato descritto, per mostrarlo: il vecchio copre la maggior parte del file,
	/// quindi il numero va contato dalla risposta e non dall'intero risultato.
	/// </summary>
	public static int CountDescribed(CodeScript fresh, IEnumerable<CodeDocCandidate> asked) {
		HashSet<string> askedForFile = new HashSet<string>(
			asked.Where(c => c.ParametersOnly).Select(c => c.Symbol.Id), StringComparer.Ordinal);
		// Parameter records count once per symbol, and only for parameters-only candidates; an
		// ordinary symbol's parameters come with its own record. Example: two symbol records,
		// three parameter records of one module and a fileDoc give 4.
		return fresh.SymbolDocs.Count
			+ fresh.ParameterDocs.Select(p => p.SymbolId).Distinct(StringComparer.Ordinal).Count(askedForFile.Contains)
			+ (fresh.FileDoc != null ? 1 : 0);
	}

	// ------------------------------------------------------------------------- stato su disco

	/// <summary>
	/// <c>null</c> quando il file non c'e' ancora.
	/// </summary>
	public static CodeScript? ReadScriptOrNull(string path, string relativeName) {
		if (!File.Exists(path))
			return null;
		// Parse errors propagate; only a missing file gives null.
		return CodeScriptParser.Parse(File.ReadAllText(path, Encoding.UTF8), relativeName);
	}

	// ---------- privati ----------

	private static readonly HashSet<string> Describable = new HashSet<string>(StringComparer.Ordinal) {
		"class", "interface", "record", "struct", "enum",
		"method", "constructor", "property", "function",
		"type", "component", "service", "directive", "pipe", "ngmodule", "fragment",
	};

	/// <summary>
	/// I tipi di simbolo che hanno un valore di ritorno da descrivere.
	/// </summary>
	private static readonly HashSet<string> WithReturn = new HashSet<string>(StringComparer.Ordinal) {
		"method", "function", "property",
	};

	/// <summary>Un metodo senza tipo di ritorno e' void: non ha niente da dire.</summary>
	private static readonly HashSet<string> NoValue = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
		"void", "Void", "Unit", "None", "never", "Task", "System.Void",
	};

	/// <summary>
	/// Only a leading fence is handled: its first line is dropped and the text is cut at the last
	/// fence. "```json\n{..}\n```" becomes "{..}"; with no closing fence the rest is kept.
	/// </summary>
	private static string StripFences(string t) {
		t = t.Trim();
		if (!t.StartsWith("```", StringComparison.Ordinal))
			return t;
		int nl = t.IndexOf('\n');
		if (nl >= 0)
			t = t.Substring(nl + 1); // la riga con ```json
		int fenceClose = t.LastIndexOf("```", StringComparison.Ordinal);
		if (fenceClose >= 0)
			t = t.Substring(0, fenceClose);
		return t.Trim();
	}

	/// <summary>
	/// Keeps rejection messages to 80 characters plus an ellipsis.
	/// </summary>
	private static string Shorten(string s)
		=> s.Length <= 80 ? s : s.Substring(0, 80) + "…";
}
