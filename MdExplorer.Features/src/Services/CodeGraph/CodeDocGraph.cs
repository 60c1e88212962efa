namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Il grafo simboli-script-firma-relazioni del documentatore di codice
/// sorgente (CODE-DOC.md §5): nodi e archi dai descrittori dell'AST
/// normalizzati (<c>documentatore-code-ast.md</c>). Del descrittore sono
/// nodi i simboli (<see cref="ScriptSymbol"/>) e gli archi
/// <c>contains</c>/<c>calls</c>/<c>jumps</c> fra quelli segnalati; le dipendenze fra
/// script, l'ordinamento dei gruppi, il contesto e la cascata sono
/// derivati qui (§10).
/// </summary>
public sealed class CodeDocGraph
{
   private Dictionary<string, int>? _cycleOf;
   private Dictionary<string, List<string>>? _dependents;

   private readonly Dictionary<string, ( ScriptSymbol Symbol, string Source )> _symbols =
      new (StringComparer.Ordinal);

   private readonly Dictionary<string, List<ScriptEdge>> _calls = new (StringComparer.Ordinal);
   private readonly Dictionary<string, List<string>> _members = new (StringComparer.Ordinal);
   private readonly Dictionary<string, List<ScriptEdge>> _jumps = new (StringComparer.Ordinal);

   /// <summary>I simboli esterni segnalati (§5.7.3): non documentabili, dichiarati nel descrittore.</summary>
   private readonly Dictionary<string, ScriptSymbol> _externals = new ( StringComparer.Ordinal );

   /// <summary>Gli avvisi (CODE-DOC.md §4.1): gli archi verso identificativi che nessuno script dichiara.</summary>
   public List<string> Warnings { get; } = new ();

   public CodeDocGraph ( IEnumerable<CodeScript> astScripts )
   {
      // Materialised because the scripts are enumerated twice.
      List<CodeScript> scripts = astScripts.ToList ();

      foreach ( CodeScript sc in scripts ) {
         foreach ( ScriptSymbol sym in sc.Symbols ) {
            // The first declaration of an external id is kept. An id also declared as a symbol
            // resolves as internal.
            if ( sym.IsExternal )
               _externals.TryAdd ( sym.Id, sym );
            else
               _symbols[sym.Id] = ( sym, sc.Header.Source );
         }
      }

      // Relations other than the three are ignored, and duplicate edges are kept.
      foreach ( ScriptEdge e in scripts.SelectMany ( sc => sc.Edges ) ) {
         if ( e.Relation == "calls" ) {
            if ( !_calls.TryGetValue ( e.SourceId, out List<ScriptEdge>? list ) )
               _calls[e.SourceId] = list = new List<ScriptEdge> ();

            list.Add ( e );
         }
         else if ( e.Relation == "contains" ) {
            if ( !_members.TryGetValue ( e.SourceId, out List<string>? members ) )
               _members[e.SourceId] = members = new List<string> ();

            members.Add ( e.TargetId );
         }
         else if ( e.Relation == "jumps" ) {
            if ( !_jumps.TryGetValue ( e.SourceId, out List<ScriptEdge>? list ) )
               _jumps[e.SourceId] = list = new List<ScriptEdge> ();

            list.Add ( e );
         }
      }
   }

   /// <summary>
   /// Un simbolo si documenta dalle sue parti se è un tipo o se contiene
   /// frammenti.
   /// </summary>
   public static bool FromParts ( string kind, IEnumerable<string> childKinds )
   {
      return TypeKinds.Contains ( kind ) || childKinds.Contains ( "fragment" );
   }

   private bool FromParts ( string id )
   {
      // External and unknown ids are never documented from parts, and members not declared as
      // symbols do not count.
      if ( !_symbols.TryGetValue ( id, out var entry ) )
         return false;

      IEnumerable<string> childKinds = _members.TryGetValue ( id, out List<string>? members )
         ? members.Where ( _symbols.ContainsKey ).Select ( m => _symbols[m].Symbol.Kind )
         : Enumerable.Empty<string> ();

      return FromParts ( entry.Symbol.Kind, childKinds );
   }

   /// <summary>
   /// Pianifica i gruppi dalle voci candidate (§6, §10): deterministici,
   /// in ordine di livello; un gruppo circolare è un solo gruppo.
   /// </summary>
   public List<CodeDocGroup> Plan ( IEnumerable<CodeDocCandidate> candidates )
   {
      // A repeated candidate id keeps the last one.
      Dictionary<string, CodeDocCandidate> byId = new ( StringComparer.Ordinal );

      foreach ( CodeDocCandidate c in candidates )
         byId[c.Symbol.Id] = c;

      // §10.1.bis: dipendenze - chiamate + struttura. I nodi sono il
      // sottoinsieme dei simboli candidati; l'arco va dal dipendente al
      // simbolo che usa.
      List<string> nodes = byId.Keys
         .OrderBy ( k => byId[k].Source, StringComparer.Ordinal )
         .ThenBy ( k => byId[k].Symbol.LineStart.GetValueOrDefault () )
         .ThenBy ( k => k, StringComparer.Ordinal ).ToList ();

      // Every adjacency target is itself a node, which Tarjan needs because it indexes adj[w].
      Dictionary<string, List<string>> adj = nodes.ToDictionary (
         n => n, _ => new List<string> (), StringComparer.Ordinal );

      foreach ( string n in nodes ) {
         HashSet<string> deps = new ( StringComparer.Ordinal );

         // Self calls and calls to non-candidates add no dependency.
         if ( _calls.TryGetValue ( n, out List<ScriptEdge>? callEdges ) )
            foreach ( ScriptEdge e in callEdges )
               if ( e.TargetId != n && byId.ContainsKey ( e.TargetId ) )
                  deps.Add ( e.TargetId );

         // Only a symbol documented from its parts waits for its members.
         if ( FromParts ( n ) && _members.TryGetValue ( n, out List<string>? memberIds ) ) {
            foreach ( string m in memberIds )
               if ( m != n && byId.ContainsKey ( m ) )
                  deps.Add ( m );
         }

         adj[n].AddRange ( deps.OrderBy ( d => d, StringComparer.Ordinal ) );
      }

      var ( comp, comps ) = Tarjan ( nodes, adj );

      // Livello per componente: 0 = le foglie (senza dipendenze interne), il
      // dipendente sta un livello sopra la sua dipendenza più alta. Calcolo
      // sul condensato: Tarjan emette le componenti in ordine topologico
      // inverso, i target prima dei sorgenti, perciò in ordine crescente la
      // dipendenza ha già il suo livello.
      int[] level = new int[comps.Count];

      // A dependency's component always has a smaller index than its dependent's, so its level is
      // already set. Example: A calls B and B calls C, which gives C=0, B=1, A=2. All members of a
      // cycle share one level.
      for ( int i = 0; i < comps.Count; i++ ) {
         int m = 0;

         foreach ( string v in comps[i] )
            foreach ( string w in adj[v] )
               if ( comp[w] != i )
                  m = Math.Max ( m, level[comp[w]] + 1 );

         level[i] = m;
      }

      // Gruppi: le sorgenti dei simboli di una componente, in ordine
      // canonico (§10.4): per livello crescente, poi per percorso, e dentro
      // il gruppo per sorgente, linea e identificativo; un gruppo circolare
      // ha per chiave le sue sorgenti e il suo identificativo minimo.
      Dictionary<string, string> keyOf = new ( StringComparer.Ordinal );
      Dictionary<string, List<string>> temp = new ( StringComparer.Ordinal );
      Dictionary<string, int> keyLevel = new ( StringComparer.Ordinal );

      for ( int i = 0; i < comps.Count; i++ ) {
         List<string> srcs = comps[i].Select ( v => byId[v].Source )
            .Distinct ( StringComparer.Ordinal ).OrderBy ( f => f, StringComparer.Ordinal ).ToList ();

         // Only a component spanning several sources gets a cycle key. Example: sources a.cs and
         // b.cs with minimum id X at level 2 give "000002|~ciclo|a.cs|b.cs|X". A component within
         // one source, cyclic or not, is keyed by that source alone. It then shares a group with
         // every other symbol of that source at the same level.
         string st = srcs.Count == 1 ? srcs[0]
            : "~ciclo|" + string.Join ( "|", srcs ) + "|" + comps[i].Min ( StringComparer.Ordinal ); // § circolare
         // il livello a sei cifre in testa: l'ordine delle chiavi è l'ordine per livello
         string key = $"{level[i]:D6}|" + st;

         if ( !temp.TryGetValue ( key, out List<string>? tvl ) )
            temp[key] = tvl = new List<string> ();

         keyLevel[key] = level[i];

         tvl.AddRange ( comps[i] );

         foreach ( string v in comps[i] )
            keyOf[v] = key;
      }

      // Ordinal sorting on the zero-padded level prefix gives level order, then path order, as
      // long as a level fits in six digits.
      List<string> orderedKeys = temp.Keys
         .OrderBy ( k => k, StringComparer.Ordinal ).ToList ();

      Dictionary<string, int> indexOf = orderedKeys.Select ( ( k, i ) => ( k, i ) )
         .ToDictionary ( x => x.k, x => x.i, StringComparer.Ordinal );

      List<CodeDocGroup> groups = new ();

      foreach ( string key in orderedKeys ) {
         List<string> members = temp[key]
            .OrderBy ( v => byId[v].Source, StringComparer.Ordinal )
            .ThenBy ( v => byId[v].Symbol.LineStart.GetValueOrDefault () )
            .ThenBy ( v => v, StringComparer.Ordinal ).ToList ();

         // Every dependency lies in a component of strictly lower level, hence in a group with a
         // smaller index. DependsOn entries are therefore always below the group's own Index, and
         // links inside a merged group are dropped.
         List<int> dependsOn = members
            .SelectMany ( v => adj[v] ).Select ( w => keyOf[w] ).Where ( k => k != key )
            .Distinct ( StringComparer.Ordinal ).Select ( k => indexOf[k] )
            .OrderBy ( i => i ).ToList ();

         groups.Add ( new CodeDocGroup
         {
            Index = indexOf[key],
            Level = keyLevel[key],
            Sources = members.Select ( v => byId[v].Source )
               .Distinct ( StringComparer.Ordinal ).OrderBy ( f => f, StringComparer.Ordinal ).ToList (),
            Candidates = members.Select ( v => byId[v] ).ToList (),
            DependsOn = dependsOn
         } );
      }

      return groups;
   }

   /// <summary>
   /// Le chiamate in uscita di un simbolo candidato, per la finestra di
   /// contesto (§7.2) - in ordine canonico; le chiamate ambigue di una
   /// stessa riga diventano una sola voce con i loro candidati (§7.3).
   /// </summary>
   public List<CodeDocCall> CallsOf ( string symbolId, Func<string, string?> summaryOf )
   {
      List<CodeDocCall> amo = new ();

      if ( !_calls.TryGetValue ( symbolId, out List<ScriptEdge>? edges ) )
         return amo;

      foreach ( ScriptEdge e in edges
                   .Where ( e => e.Confidence != "ambiguous" && e.TargetId != symbolId )
                   .OrderBy ( e => e.Line ?? 0 ).ThenBy ( e => e.TargetId, StringComparer.Ordinal ) ) {
         // Call returns null for undeclared targets, which are then left out.
         CodeDocCall? call = Call ( e.TargetId, e.Line, summaryOf );

         if ( call != null )
            amo.Add ( call );
      }

      // Ambiguous entries follow all resolved calls, one per line, and a null line sorts as 0.
      // Self targets are not filtered here. An entry is added only if at least one candidate
      // resolves.
      foreach ( var grp in edges.Where ( e => e.Confidence == "ambiguous" )
                   .GroupBy ( e => e.Line ).OrderBy ( g => g.Key ?? 0 ) ) {
         // i candidati d'una chiamata ambigua recano l'identificativo, senza riga
         List<CodeDocCall> candidates = grp.Select ( e => Call ( e.TargetId, null, summaryOf, withId: true ))
            .Where ( c => c != null ).Select ( c => c! ).ToList ();

         if ( candidates.Count != 0 )
            amo.Add ( new CodeDocCall { Id = null, Line = grp.Key, QualifiedName = null, Signature = null, Summary = null, External = false, Candidates = candidates } );
      }

      return amo;
   }

   /// <summary>
   /// I membri strutturali d'un simbolo - gli archi in uscita `contains`
   /// (§7.2): i metodi d'una classe, le sezioni d'un manuale; solo i
   /// documentabili, in ordine di riga.
   /// </summary>
   public List<CodeDocCall> MembersOf ( string symbolId, Func<string, string?> summaryOf )
   {
      List<CodeDocCall> amo = new ();

      if ( !_members.TryGetValue ( symbolId, out List<string>? members ) )
         return amo;

      // Duplicate contains edges appear once. OrderBy is stable, so members on equal lines keep
      // edge order.
      foreach ( string m in members.Distinct ( StringComparer.Ordinal ) ) {
         if ( !_symbols.TryGetValue ( m, out var sym ) || !CodeDocPlanner.IsDescribable ( sym.Symbol.Kind ) )
            continue;

         amo.Add ( new CodeDocCall {
            Id = null,
            External = false,
            Line = sym.Symbol.LineStart,
            QualifiedName = sym.Symbol.QualifiedName,
            Signature = sym.Symbol.Signature,
            Summary = summaryOf ( m )
         } );
      }

      return amo.OrderBy ( c => c.Line ?? 0 ).ToList ();
   }

   /// <summary>
   /// Le destinazioni dei salti d'un simbolo (§7.2.2): solo quelle
   /// dichiarate da uno script della cartella, in ordine di riga e di
   /// identificativo.
   /// </summary>
   public List<CodeDocCall> JumpsOf ( string symbolId )
   {
      List<CodeDocCall> jumps = new ();

      if ( !_jumps.TryGetValue ( symbolId, out List<ScriptEdge>? edges ) )
         return jumps;

      foreach ( ScriptEdge e in edges.OrderBy ( e => e.Line ?? 0 ).ThenBy ( e => e.TargetId, StringComparer.Ordinal ) ) {
         // External and undeclared targets are skipped without a warning, unlike in CallsOf.
         if ( !_symbols.TryGetValue ( e.TargetId, out var sym ) )
            continue;

         jumps.Add ( new CodeDocCall {
            Id = null,
            Line = e.Line,
            QualifiedName = sym.Symbol.QualifiedName,
            Signature = sym.Symbol.Signature,
            Summary = null,
            External = false
         } );
      }

      return jumps;
   }

   /// <summary>
   /// L'impronta del contesto d'un simbolo (§13.5): l'insieme ORDINATO e
   /// senza doppioni delle righe del suo contesto - per ogni chiamato o
   /// membro il nome qualificato e il riepilogo, per un esterno il nome,
   /// per un ignoto l'identificativo.
   /// </summary>
   public string ContextHash ( string symbolId, Func<string, string?> summaryOf )
   {
      string Sym ( string id )
      {
         if ( !_symbols.TryGetValue ( id, out var call ) )
         {
            // arco verso un simbolo esterno: il nome qualificato, senza riepilogo
            if ( !_externals.TryGetValue ( id, out var ext ) )
               return "?:" + id;

            return "ext:" + ext.QualifiedName;
         }

         // A missing summary is written as ∅. Any change in a callee's summary changes the hash.
         return call.Symbol.QualifiedName + "=" + (summaryOf( id ) ?? "∅");
      }

      IEnumerable<string> Lines ()
      {
         foreach ( var (tipo, targetId) in ContextOf ( symbolId ) )
            yield return tipo + Sym ( targetId );
      }

      var lines = Lines().ToList();
      // Sorting makes the fingerprint independent of edge order, and duplicates then collapse.
      // Example: a call to Ns.Foo summarised "Returns x" gives the line "call:Ns.Foo=Returns x".
      lines.Sort( StringComparer.Ordinal );
      return CodeBodyHash.Hash ( string.Join ( "\n", lines.Distinct ( StringComparer.Ordinal ) ) );
   }

   /// <summary>
   /// Il contesto d'un simbolo (CODE-DOC.md §5.2.1): le chiamate `calls`
   /// fuori dal suo gruppo circolare, marcate <c>call:</c> o <c>amb:</c>,
   /// e, per chi si documenta dalle parti, i membri documentabili, marcati
   /// <c>member:</c>.
   /// </summary>
   private IEnumerable<(string Tag, string TargetId)> ContextOf ( string symbolId )
   {
      // Built once on first use. The maps are filled only in the constructor, so the cache stays
      // valid.
      _cycleOf ??= CyclesOfAll ();
      // A symbol outside any cycle gets 0, which Cyclic treats as no cycle.
      _cycleOf.TryGetValue ( symbolId, out int mine );

      if ( _calls.TryGetValue ( symbolId, out List<ScriptEdge>? call ) ) {
         foreach ( ScriptEdge e in call ) {
            // Calls into the symbol's own cycle are left out, so the summaries of cycle members do
            // not feed each other's fingerprints.
            if ( e.TargetId == symbolId || Cyclic ( e.TargetId, mine ) )
               continue;

            // Ambiguous edges count here too, with their own tag. Duplicate edges are not removed
            // here; ContextHash collapses them.
            yield return ( e.Confidence == "ambiguous" ? "amb:" : "call:", e.TargetId );
         }
      }

      if ( FromParts ( symbolId ) && _members.TryGetValue ( symbolId, out List<string>? cm ) ) {
         foreach ( string m in cm ) {
            if ( !_symbols.TryGetValue ( m, out var member ) || !CodeDocPlanner.IsDescribable ( member.Symbol.Kind ) )
               continue;

            yield return ( "member:", m );
         }
      }
   }

   /// <summary>
   /// La cascata (§10.5): dai simboli riscritti, i dipendenti da proporre
   /// di nuovo, onda per onda, con la profondità e il nome qualificato del
   /// simbolo da cui arrivano; chi non può unirsi ferma la cascata su quel
   /// ramo.
   /// </summary>
   public Dictionary<string, ( int Level, string From )> Cascade (
      IEnumerable<string> rewritten, Func<string, bool> canJoin )
   {
      // I dipendenti si ricavano una volta sola dai contesti di tutti i simboli.
      if ( _dependents == null ) {
         _dependents = new Dictionary<string, List<string>> ( StringComparer.Ordinal );

         // Sources are visited in ordinal order, so each dependents list is ordinal-sorted and the
         // cascade is deterministic.
         foreach ( string sourceId in _symbols.Keys.OrderBy ( k => k, StringComparer.Ordinal ) ) {
            // Only declared symbols become targets, and each source is recorded once per target.
            foreach ( string targetId in ContextOf ( sourceId ).Select ( c => c.TargetId ).Where ( _symbols.ContainsKey ).Distinct ( StringComparer.Ordinal ) ) {
               if ( !_dependents.TryGetValue ( targetId, out List<string>? deps ) )
                  _dependents[targetId] = deps = new List<string> ();

               deps.Add ( sourceId );
            }
         }
      }

      Dictionary<string, (int Depth, string Via)> env = new ( StringComparer.Ordinal );
      // Rewritten ids are marked up front, so they are never proposed back.
      HashSet<string> messe = new ( rewritten, StringComparer.Ordinal );
      List<string> wave = messe.OrderBy ( k => k, StringComparer.Ordinal ).ToList ();

      for ( int depth = 1; wave.Count > 0; depth++ ) {
         List<string> next = new ();

         foreach ( string v in wave ) {
            // Ids with no dependents, unknown ones included, stop here. This is why the lookup of
            // v below always succeeds.
            if ( !_dependents.TryGetValue ( v, out List<string>? ds ) )
               continue;

            foreach ( string sourceId in ds ) {
               // A symbol refused by canJoin is not marked, so another path may ask again. It
               // never enters next, so the chain stops through it.
               if ( messe.Contains ( sourceId ) || !canJoin ( sourceId ) )
                  continue;

               messe.Add ( sourceId );

               // The first reach wins. Depth counts waves from the rewritten set, with 1 for a
               // direct dependent, and Via names the symbol that reached it. Example: A rewritten,
               // B uses A, C uses B gives B=(1, A), C=(2, B).
               env[sourceId] = (depth, _symbols[v].Symbol.QualifiedName);
               next.Add ( sourceId );
            }
         }

         wave = next;
      }

      return env;
   }

   // Tarjan sugli archi `calls` fra i simboli documentabili non banali: ogni
   // componente con più di un simbolo è un gruppo circolare (§10.3), numerato
   // da 1; chi non è in un ciclo non compare.
   private Dictionary<string, int> CyclesOfAll ()
   {
      // Only describable, non-trivial symbols take part. The cycles found here can differ from
      // Plan's groups, which use candidates and member edges.
      List<string> nodes = _symbols.Where ( kv => CodeDocPlanner.IsDescribable ( kv.Value.Symbol.Kind ) &&
                                                  kv.Value.Symbol.Trivial == null )
                      .Select ( kv => kv.Key ).OrderBy ( k => k, StringComparer.Ordinal ).ToList ();
      HashSet<string> set = new ( nodes, StringComparer.Ordinal );
      Dictionary<string, List<string>> adj = nodes.ToDictionary ( n => n, n => {
         if ( !_calls.TryGetValue ( n, out List<ScriptEdge>? ce ) ) return new List<string> ();
         return ce.Where ( e => e.TargetId != n && set.Contains ( e.TargetId ) ).Select ( e => e.TargetId )
             .Distinct ( StringComparer.Ordinal ).OrderBy ( t => t, StringComparer.Ordinal ).ToList ();
      }, StringComparer.Ordinal );

      var result = new Dictionary<string, int> ( StringComparer.Ordinal );
      int cycle = 0;
      // Cycles are numbered from 1 in Tarjan emission order; 0 is reserved for no cycle.
      foreach ( var c in Tarjan ( nodes, adj ).Comps.Where ( c => c.Count > 1 ) )
      {
         cycle++;
         foreach ( var v in c )
            result[v] = cycle;
      }
      return result;

   }

   /// <summary>
   /// I candidati d'una chiamata ambigua (§10.1): i destinatari distinti
   /// degli archi `ambiguous` del chiamante alla riga data.
   /// </summary>
   public List<string> AmbiguousAt ( string callerId, int? line )
   {
      if ( !_calls.TryGetValue ( callerId, out List<ScriptEdge>? calls ) )
         return new List<string> ();

      // A null line matches only edges that have no line.
      return calls.Where ( e => e.Confidence == "ambiguous" && e.Line == line )
         .Select ( e => e.TargetId ).Distinct ( StringComparer.Ordinal ).ToList ();
   }

   private static readonly HashSet<string> TypeKinds = new ( StringComparer.Ordinal )
      { "class", "interface", "record", "struct", "enum", "type", "component", "service", "directive", "pipe", "ngmodule" };

   private CodeDocCall? Call ( string targetId, int? line, Func<string, string?> summaryOf, bool withId = false )
   {
      // Un simbolo della cartella reca firma e riepilogo; un esterno solo il
      // nome qualificato (CODE-DOC.md §7.3, §5.7.3); un ignoto diventa un avviso.
      if ( _symbols.TryGetValue ( targetId, out var f ) )
         return new CodeDocCall { Id = withId ? targetId : null, Line = line, QualifiedName = f.Symbol.QualifiedName, Signature = f.Symbol.Signature,
                                  Summary = summaryOf ( targetId ), External = false };

      if ( _externals.TryGetValue ( targetId, out ScriptSymbol? ext ) )
         return new CodeDocCall { Id = withId ? targetId : null, Line = line, QualifiedName = ext.QualifiedName, Signature = null, Summary = null, External = true };

      // Every unresolved lookup appends a warning, so repeated calls for the same symbol repeat
      // it.
      Warnings.Add ( $"arco verso '{targetId}', che nessuno script della cartella dichiara" );

      return null;
   }

   /// <summary>
   /// I cicli del grafo dato (§10.3): le componenti fortemente connesse con
   /// più d'un nodo.
   /// </summary>
   public static List<List<string>> Cycles ( IEnumerable<string> nodes,
      System.Collections.Generic.IReadOnlyDictionary<string, List<string>> next )
   {
      List<string> nodeList = nodes.Distinct ( StringComparer.Ordinal )
         .OrderBy ( n => n, StringComparer.Ordinal ).ToList ();

      // Targets absent from next are dropped. Those present in next but not among the nodes become
      // leaves below, and having no edges they never join a cycle.
      Dictionary<string, List<string>> adj = nodeList.ToDictionary ( n => n,
         n => next.TryGetValue ( n, out List<string>? ds )
            ? ds.Where ( next.ContainsKey ).Distinct ( StringComparer.Ordinal )
              .OrderBy ( x => x, StringComparer.Ordinal ).ToList ()
            : new List<string> (), StringComparer.Ordinal );

      // Un destinato fuori dalla lista non ha archi suoi, e Tarjan indicizza
      // adj[w] per ogni adiacente w: lo si aggiunge come foglia.
      foreach ( string nope in adj.Values.SelectMany ( v => v ).Where ( t => !adj.ContainsKey ( t ) ).ToList () )
         adj[nope] = new List<string> ();

      return Tarjan ( adj.Keys.OrderBy ( n => n, StringComparer.Ordinal ).ToList (), adj )
         .Comps.Where ( c => c.Count > 1 ).ToList (); // § circolare
   }

   // Componenti fortemente connesse (Tarjan, iterativo), in ordine
   // topologico inverso.
   private static (Dictionary<string, int> Comp, List<List<string>> Comps) Tarjan ( List<string> nodes,
      Dictionary<string, List<string>> adj )
   {
      Dictionary<string, int> index = new ( StringComparer.Ordinal );
      Dictionary<string, int> lowLink = new ( StringComparer.Ordinal );
      HashSet<string> onStack = new ( StringComparer.Ordinal );
      Stack<string> stack = new ();
      Dictionary<string, int> comp = new ( StringComparer.Ordinal );
      List<List<string>> comps = new ();
      int counter = 0;

      foreach ( string root in nodes ) {
         if ( index.ContainsKey ( root ) )
            continue;

         Stack<(string v, int i)> dfs = new ();

         index[root] = lowLink[root] = counter++;

         stack.Push ( root );
         onStack.Add ( root );
         dfs.Push ( (root, 0) );

         while ( dfs.Count > 0 ) {
            var (v, i) = dfs.Pop ();

            if ( i < adj[v].Count ) {
               // The frame goes back with the next neighbour index before descending, so when w
               // finishes, the walk resumes at v's following edge.
               dfs.Push ( (v, i + 1) );

               string w = adj[v][i];

               if ( !index.ContainsKey ( w ) ) {
                  index[w] = lowLink[w] = counter++;

                  stack.Push ( w );
                  onStack.Add ( w );
                  dfs.Push ( (w, 0) );
               }
               else if ( onStack.Contains ( w ) )
                  lowLink[v] = Math.Min ( lowLink[v], index[w] );

               continue;
            }

            // After a finished node is popped, the frame on top of dfs is its parent, already
            // advanced at the push above. The child's low-link therefore flows up here. For the
            // root, dfs is empty.
            if ( dfs.Count > 0 ) {
               string parent = dfs.Peek ().v;
               lowLink[parent] = Math.Min ( lowLink[parent], lowLink[v] );
            }

            // Only a node whose low-link still equals its own index roots a component, made of
            // everything above it on the stack. Components are therefore emitted in reverse
            // topological order and numbered by comps.Count.
            if ( lowLink[v] != index[v] )
               continue;

            List<string> group = new ();
            string t;

            do {
               t = stack.Pop ();
               onStack.Remove ( t );
               comp[t] = comps.Count;
               group.Add ( t );
            } while ( t != v );

            comps.Add ( group );
         }
      }

      return (comp, comps);
   }

   /// <summary>
   /// Un simbolo sta nello stesso gruppo circolare del ciclo <paramref name="mine"/>;
   /// il ciclo 0 vuol dire nessun ciclo.
   /// </summary>
   private bool Cyclic ( string id, int mine )
   {
      // Called only from ContextOf, after _cycleOf has been set.
      return _cycleOf!.TryGetValue ( id, out int comp ) && comp == mine && mine != 0;
   }
}
