using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// An enrichment rule as its <c>&lt;id&gt;.rule.json</c> holds it. A dispatch rule reads a string argument of a
/// call (<see cref="Call"/>) and finds the method it names (<see cref="Owner"/>, <see cref="Split"/>); a
/// registration rule links an abstraction to its implementation at an anchor (a call or an annotation).
/// Unknown fields are an error.
/// </summary>
public sealed class CodeEnrichmentRule
{
    /// <summary>Lowercase words joined by dashes: the id is part of the rule's file names.</summary>
    public static readonly Regex IdShape = new("^[a-z0-9]+(-[a-z0-9]+)*$", RegexOptions.CultureInvariant);

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = true,
    };

    public string Id { get; set; }
    public CodeRuleKind Kind { get; set; }
    public string Description { get; set; }
    /// <summary>The question asked of the LLM for each linked point, if any.</summary>
    public string Describe { get; set; }
    public CodeRuleCall Call { get; set; }
    public CodeRuleSplit Split { get; set; }
    public CodeRuleOwner Owner { get; set; }
    public List<string> ExcludePrefixes { get; set; }
    /// <summary>Folders the rule is limited to; none means the whole project.</summary>
    public List<string> Scope { get; set; }
    public CodeRuleAnchor Anchor { get; set; }
    public CodeRuleEnd Abstraction { get; set; }
    public CodeRuleEnd Implementation { get; set; }
    public string WrittenBy { get; set; }
    public string WrittenAt { get; set; }

    public static CodeEnrichmentRule Parse(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<CodeEnrichmentRule>(json, Json)
                   ?? throw new CodeRuleException(UiText.Say("Regola vuota.", "Empty rule."));
        }
        catch (JsonException ex)
        {
            throw new CodeRuleException(UiText.Say("Regola illeggibile: ", "Unreadable rule: ") + ex.Message);
        }
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>Throws <see cref="CodeRuleException"/> when a part the rule's kind needs is missing or wrong.</summary>
    public void Validate()
    {
        if (!IdShape.IsMatch(Id ?? string.Empty))
            Fail($"id '{Id}' non valido: lettere minuscole, cifre e trattini.", $"invalid id '{Id}': lowercase letters, digits and dashes.");
        if (string.IsNullOrWhiteSpace(Description))
            Fail("manca description.", "description is missing.");
        if (Kind == CodeRuleKind.Registration)
        {
            if (Anchor == null || (Anchor.Call == null) == (Anchor.Annotation == null))
                Fail("anchor vuole call oppure annotation, uno dei due.", "anchor needs call or annotation, one of the two.");
            ValidateEnd("abstraction", Abstraction);
            ValidateEnd("implementation", Implementation);
            return;
        }
        if (string.IsNullOrWhiteSpace(Call?.Callee) || Call.Argument < 0)
            Fail("call vuole callee e argument (da 0).", "call needs callee and argument (from 0).");
        if (Owner == null)
            Fail("manca owner.", "owner is missing.");
        if (Split != null && string.IsNullOrEmpty(Split.Separator))
            Fail("split vuole separator.", "split needs separator.");
        switch (Owner.From)
        {
            case CodeRuleOwnerSource.String when Split == null:
                Fail("owner.from = string vuole split.", "owner.from = string needs split.");
                break;
            case CodeRuleOwnerSource.PairedCall when string.IsNullOrWhiteSpace(Owner.PairedCall?.Callee) || Owner.PairedCall.Argument < 0:
                Fail("owner.from = pairedCall vuole pairedCall {callee, argument}.", "owner.from = pairedCall needs pairedCall {callee, argument}.");
                break;
            case CodeRuleOwnerSource.Class when string.IsNullOrWhiteSpace(Owner.Class):
                Fail("owner.from = class vuole class.", "owner.from = class needs class.");
                break;
            case CodeRuleOwnerSource.Symbol when Owner.Languages == null || Owner.Languages.Count == 0:
                Fail("owner.from = symbol vuole languages.", "owner.from = symbol needs languages.");
                break;
            case CodeRuleOwnerSource.Symbol when Split != null || Owner.AliasMap != null:
                Fail("owner.from = symbol: niente split né aliasMap, la stringa intera è il nome.", "owner.from = symbol: no split and no aliasMap, the whole string is the name.");
                break;
        }
    }

    private void ValidateEnd(string name, CodeRuleEnd end)
    {
        if (end == null)
            Fail($"manca {name}.", $"{name} is missing.");
        var onCall = Anchor.Call != null;
        var ok = end.From switch
        {
            CodeRuleEndSource.Argument => onCall && (end.Argument ?? end.Generic) >= 0,
            CodeRuleEndSource.Chain => onCall && !string.IsNullOrWhiteSpace(end.Callee) && (end.Argument ?? end.Generic) >= 0,
            CodeRuleEndSource.Annotated or CodeRuleEndSource.ReturnType => !onCall,
            CodeRuleEndSource.AnnotationArgument => !onCall && !string.IsNullOrWhiteSpace(end.Element),
            _ => false,
        };
        if (!ok)
            Fail($"{name}.from = {end.From}: mancano i campi che vuole, o non vale con questa anchor.",
                 $"{name}.from = {end.From}: the fields it needs are missing, or it does not fit this anchor.");
    }

    private static void Fail(string it, string en) => throw new CodeRuleException(UiText.Say(it, en));
}

/// <summary>A call and the position of the argument read from it.</summary>
public sealed class CodeRuleCall
{
    public string Callee { get; set; }
    public int Argument { get; set; }
}

/// <summary>The string is owner + separator + method.</summary>
public sealed class CodeRuleSplit
{
    public string Separator { get; set; }
    public CodeRuleSplitAt At { get; set; }
}

/// <summary>Where the class (or symbol, or page) that owns the named member comes from.</summary>
public sealed class CodeRuleOwner
{
    public CodeRuleOwnerSource From { get; set; }
    public List<string> Languages { get; set; }
    public bool IgnoreCase { get; set; }
    public CodeRuleCall PairedCall { get; set; }
    public string Class { get; set; }
    /// <summary>A project-relative <c>.properties</c> file of alias=qualified.ClassName.</summary>
    public string AliasMap { get; set; }
}

/// <summary>The anchor of a registration rule: a call or an annotation.</summary>
public sealed class CodeRuleAnchor
{
    public string Call { get; set; }
    public string Annotation { get; set; }
}

/// <summary>One end (abstraction or implementation) of a registration rule.</summary>
public sealed class CodeRuleEnd
{
    public CodeRuleEndSource From { get; set; }
    /// <summary>An X.class / typeof(X) / GetType(X) argument of the call.</summary>
    public int? Argument { get; set; }
    /// <summary>A generic argument written in the call.</summary>
    public int? Generic { get; set; }
    public string Callee { get; set; }
    public string Element { get; set; }

    /// <summary>The position of the type argument in the graph: generic arguments are stored from 1000 on.</summary>
    [JsonIgnore]
    public int FactPosition => Generic is { } generic ? 1000 + generic : Argument ?? 0;
}

/// <summary>A rule that cannot be read, kept or applied; its message is for the user.</summary>
public sealed class CodeRuleException : Exception
{
    public CodeRuleException(string message) : base(message) { }
}

/// <summary>Enum values as camelCase JSON strings.</summary>
public sealed class CamelCaseEnumConverter : JsonStringEnumConverter
{
    public CamelCaseEnumConverter() : base(JsonNamingPolicy.CamelCase, allowIntegerValues: false) { }
}
