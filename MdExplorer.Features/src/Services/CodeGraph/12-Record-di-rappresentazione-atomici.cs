namespace MdExplorer.Features.Services.CodeGraph;

// Un passo di un percorso: il simbolo in cui si arriva, come ci si arriva e a che
// riga del sorgente.
public sealed record CodeNavStep(string Symbol, string Kind, string Relation, string Confidence, string At);

// Un arco del Markdown degli apporti: la sintassi del motore e nomi leggibili.
// SourceAbstract, TargetAbstract e Guard: l'arco di un sito condizionale porta
// l'astrazione degli estremi e l'espressione della sua guardia.
public sealed record CodeNavEdge(string Source, string SourceKind, string SourceName, string SourcePath,
    string Target, string TargetKind, string TargetName, string TargetPath,
    string Relation, string Confidence, string? Path, int? Line,
    bool SourceAbstract = false, bool TargetAbstract = false, string? Guard = null);
