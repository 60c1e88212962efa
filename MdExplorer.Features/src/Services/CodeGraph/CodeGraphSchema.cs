namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// The abstract code-graph layer — SPECS/CodeGraph/CodeGraph.md. Neither the
/// parser nor the storage defines the kinds and relations: both conform to
/// this layer (or to an extension the layer must record).
/// </summary>
public static class CodeGraphSchema
{
    /// <summary>
    /// Keys are the identifiers of kinds; the values are only human-readable explanations. Lookups
    /// use the default ordinal, case-sensitive comparer, so "Class" is not a kind.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> SymbolKinds = new Dictionary<string, string>
    {
        ["namespace"] = "a namespace or package declaration",
        ["module"] = "a file seen as a unit (a script, a page, a TS/JS module); its parameters are the script's param()",
        ["class"] = "a class",
        ["interface"] = "an interface (also a Java annotation type)",
        ["record"] = "a record",
        ["struct"] = "a struct",
        ["enum"] = "an enum",
        ["type"] = "a type alias or similar declaration",
        ["method"] = "a method",
        ["constructor"] = "a constructor",
        ["property"] = "a property",
        ["field"] = "a field or constant",
        ["function"] = "a free function",
        ["component"] = "a component (Angular @Component, Spring @Component/@Controller)",
        ["service"] = "a service (Angular @Injectable, Spring @Service/@Repository)",
        ["directive"] = "an Angular directive",
        ["pipe"] = "an Angular pipe",
        ["ngmodule"] = "an Angular NgModule",
        ["fragment"] = "a piece of a long block of a declarative language, from one label to the next",
        ["control"] = "an element of a page with an event (onclick…, (click)) or a javascript: link",
        ["query"] = "a named SQL text in an XML catalog (or one of its fragments) that the code reads at run time by name: it reads and writes the tables of its text; the code that reads it «dispatches» it",
        ["external"] = "something used but declared outside the scanned perimeter (a library, another program not bridged): only its name is known"
    };

    /// <summary>
    /// Two pairs are easy to confuse. "implements" says who could run behind an interface, while
    /// "resolvesTo" says which implementation is registered to run. "jumps" links fragments but is
    /// explicitly not a dependency, unlike "calls".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Relations = new Dictionary<string, string>
    {
        ["contains"] = "a type contains its members, a module its symbols",
        ["imports"] = "a file/type imports another",
        ["inherits"] = "extends a base class (or an interface extends another)",
        ["implements"] = "a class implements an interface: who COULD run behind it",
        ["references"] = "uses a type in a signature, field or variable",
        ["calls"] = "calls a method/function",
        ["instantiates"] = "creates an instance (new X, <app-x>)",
        ["jumps"] = "the code goes from one fragment to another (GOTO, falls through): not a dependency",
        ["dispatches"] = "a STRING names the method that runs (enrichment rule)",
        ["includes"] = "a page includes another page",
        ["renders"] = "a component shows its template",
        ["reads"] = "the SQL written in a string of this method (or constant) reads the table: FROM, JOIN (C#, Visual Basic; inferred from the text; the table is an external node, `?` when its name comes from a variable)",
        ["writes"] = "the SQL written in a string of this method (or constant) writes the table: INSERT INTO, UPDATE, DELETE FROM, MERGE INTO, TRUNCATE",
        ["resolvesTo"] = "an abstraction resolves into the implementation REGISTERED to run (META-INF/services, or a registration rule: DI binding, @ImplementedBy, @Provides)"
    };

    /// <summary>
    /// Ordered from most to least certain, apart from "rule", which comes from user approval. The
    /// report writer prints "llm-resolved" with this exact spelling, so a rename here must be
    /// matched there.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Confidences = new Dictionary<string, string>
    {
        ["extracted"] = "the parser is sure",
        ["inferred"] = "deduced (resolved by name or by the only candidate)",
        ["ambiguous"] = "more than one candidate, nobody chose",
        ["llm-resolved"] = "one of several candidates, chosen by the LLM that described the caller: a deduction",
        ["rule"] = "added by an enrichment rule the user approved"
    };

    /// <summary>What a rule may say about a call (from / anchor.call), beyond the edge — the same table as the legacy rules.jsonl, richer facts in Turtle.</summary>
    public static readonly IReadOnlyDictionary<string, string> RuleFacts = new Dictionary<string, string>
    {
        ["stringArguments"] = "calls with string arguments shaped like names (setTarget(\"read\")); in C# and VB also a name assigned to a property or field (cmd.CommandText = \"PKG.PROC\": callee = the property name, argument 0), passed to a constructor (callee = the type name) or held in a constant: dispatch rules (call.callee, call.argument; owner.from symbol when the name is a symbol of another language; a name not in the graph yet becomes an external node)",
        ["typeArguments"] = "calls with type arguments — X.class (Java), typeof(X) (C#), GetType(X) (VB), type resolved through the imports — and, for C# and VB, with generic arguments written in the call (AddScoped<IFoo, Foo>()): registration rules (anchor.call, from argument with `argument` or `generic`)",
        ["chains"] = "a call reaches the recorded call further down its receiver chain (to → bind): registration rules (from chain)",
        ["annotations"] = "annotations with their string or X.class arguments: registration rules (anchor.annotation, from annotated / annotationArgument)",
        ["returnTypes"] = "methods whose return type resolves to a type of the project or a library: registration rules (from returnType)"
    };
}

/// <summary>What the extractor measured in a source, for the rule matcher: the AST kinds are vocabularies that differ by language (query_method_invocation, invocation_expression, method_invocation…), so the scripts speak in FACTS rather than node kinds — the same matcher works on every language's AST.</summary>
public sealed class CodeRuleFacts
{
    /// <summary>
    /// The tuple elements are unnamed, unlike Annotations, so readers use Item1 and Item2. The
    /// lists are get-only and start empty, so they are never null.
    /// </summary>
    public List<(string, int)> TypeCallees { get; } = new();
    /// <summary>
    /// A count, not a list: how many calls reached the recorded call along their receiver chain. It
    /// starts at 0.
    /// </summary>
    public int Chains { get; set; }
    public List<(string, int)> StringCallees { get; } = new();
    /// <summary>How many methods had a declared return type resolved to a type.</summary>
    public int ResolvedReturnTypes { get; set; }
    /// <summary>(declaration, annotation, argumentIndex) of HANDLED annotations.</summary>
    public List<(string Declaration, string Annotation, int ArgumentIndex)> Annotations { get; } = new();
}
