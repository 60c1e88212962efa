/*
 * Parses a code-script file into a CodeScript, or throws; no partly filled result is ever
 * returned. Parse looks only at the content. Turtle goes to CodeScriptTurtle, and anything else is
 * read as JSON Lines. In JSON Lines, each non-blank line must be one JSON object. The first object
 * is the header: ReadHeader checks the schema number and the fields that the header's kind
 * requires. Every later object goes to ReadRecord, which checks that the record's "type" belongs
 * to that kind and rejects any field outside that type's dictionary. It then fills the typed lists
 * through the Require/Opt helpers. Every violation becomes a CodeScriptFormatException that
 * carries the path and the physical line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace MdExplorer.Features.Services.CodeGraph
{
    /// <summary>Parser of code script files.
    /// It reads only a VALID file: a field out of the dictionary, a vocabulary
    /// term out of the vocabulary or a required field missing is a
    /// <see cref="CodeScriptFormatException"/> with line and field. A bad
    /// file never becomes a partial graph.</summary>
    public static class CodeScriptParser
    {
        /// <summary>
        /// Public schema constant. The JSON Lines reader below does not accept it: a JSON header
        /// declaring schema 3 is rejected by ReadHeader.
        /// </summary>
        public const int CurrentSchema = 3;
        /// <summary>
        /// The only schema value a JSON Lines header may carry; ReadHeader compares the header's
        /// "schema" against it.
        /// </summary>
        public const int LegacyJsonSchema = 1;

        /// <summary>Parses a code-script file in memory.
        /// Two grammars, told apart by content: TURTLE is read by its own reader,
        /// JSON LINES is the schema-1 grammar of files already on disk — a file is
        /// read in the grammar it was written in.</summary>
        public static CodeScript Parse(string content, string scriptPath)
        {
            // A null content is a caller error, so it surfaces as ArgumentNullException rather
            // than as a format exception with a line number.
            if (content == null) throw new ArgumentNullException(nameof(content));
            // The grammar is chosen from the content alone. On the JSON path below, scriptPath is
            // used only to build error messages.
            if (CodeScriptTurtle.IsTurtle(content))
                return CodeScriptTurtle.Read(content, scriptPath);
            return ParseLegacyJson(content, scriptPath);
        }

        // =====================================================================
        // JSON LINES — the schema-1 grammar of files already on disk
        // =====================================================================
        private static CodeScript ParseLegacyJson(string content, string scriptPath)
        {
            // The result is filled one line at a time. Because every problem throws, a caller
            // never receives this object half filled.
            var result = new CodeScript();
            int lineNumber = 0;
            using (var reader = new StringReader(content))
            {
                string raw;
                while ((raw = reader.ReadLine()) != null)
                {
                    lineNumber++;
                    // Whitespace-only lines are neither the header nor records, and do not count
                    // toward RecordCount.
                    if (string.IsNullOrWhiteSpace(raw)) continue;

                    JsonDocument document;
                    try
                    {
                        // Each line must hold a complete JSON value by itself, so an object spread
                        // over several lines fails here on its first line.
                        document = JsonDocument.Parse(raw);
                    }
                    catch (JsonException ex)
                    {
                        // Only JsonException is wrapped with the line number; other exceptions
                        // propagate unchanged.
                        throw new CodeScriptFormatException(scriptPath, lineNumber,
                            UiText.Say(
                                "JSON non valido: " + ex.Message,
                                "Invalid JSON: " + ex.Message));
                    }

                    // The document is disposed at the end of every iteration. The helpers
                    // therefore hand back plain strings, ints and bools, and no JsonElement is
                    // kept past this block.
                    using (document)
                    {
                        var root = document.RootElement;
                        // Top-level arrays, strings and numbers are rejected for the header line
                        // as well as for records.
                        if (root.ValueKind != JsonValueKind.Object)
                            throw new CodeScriptFormatException(scriptPath, lineNumber,
                                UiText.Say("ogni riga deve essere un oggetto JSON",
                                           "every line must be a JSON object"));

                        // Position alone decides what the header is: the first non-blank object. A
                        // record placed first is read as a header and fails there, because "type"
                        // is not in HeaderFields.
                        if (result.Header == null)
                        {
                            result.Header = ReadHeader(root, scriptPath, lineNumber);
                            // Skipping ReadRecord keeps the header out of the record lists.
                            continue;
                        }

                        ReadRecord(root, result, scriptPath, lineNumber);
                    }
                }
            }

            if (result.Header == null)
                throw new CodeScriptFormatException(scriptPath, 1,
                    UiText.Say("manca l'intestazione (prima riga con schema, kind, source)",
                               "header missing (first line with schema, kind, source)"));

            return result;
        }

        /// <summary>
        /// Checks run in a fixed order: unknown fields, then schema and source, then the schema
        /// value, then kind with its required fields. A header that has both an unknown field and a
        /// wrong schema reports the unknown field.
        /// </summary>
        private static CodeScriptHeader ReadHeader(JsonElement root, string path, int line)
        {
            // "intestazione" is the label that appears in the error message for this object.
            RejectUnknown(root, HeaderFields, path, line, "intestazione");

            // Optional fields are read before the kind is known, so the kind-specific checks below
            // can test them for null.
            var header = new CodeScriptHeader
            {
                Schema = RequireInt(root, "schema", path, line),
                Source = RequireString(root, "source", path, line),
                Language = OptString(root, "language"),
                SourceHash = OptString(root, "sourceHash"),
                Extractor = OptString(root, "extractor"),
                ExtractorVersion = OptString(root, "extractorVersion"),
                GeneratedAt = OptString(root, "generatedAt"),
                WrittenBy = OptString(root, "writtenBy"),
                WrittenAt = OptString(root, "writtenAt")
            };

            // A JSON header with schema 3 stops here. Its message points to Turtle for new files.
            if (header.Schema != LegacyJsonSchema)
                throw new CodeScriptFormatException(path, line,
                    UiText.Say($"schema {header.Schema} in JSON Lines non supportato: il JSON Lines è " +
                               $"solo lo schema {LegacyJsonSchema}, i file del " +
                               $"grafo nuovi sono Turtle.",
                               $"schema {header.Schema} in JSON Lines not supported: JSON Lines is " +
                               $"only schema {LegacyJsonSchema}, new graph files are Turtle."));

            // Kind is read only after the schema check, so a wrong schema is reported ahead of a
            // wrong kind.
            string kind = RequireString(root, "kind", path, line);
            switch (kind)
            {
                case "ast":
                    header.Kind = CodeScriptKind.Ast;
                    // An ast header needs sourceHash, extractor, extractorVersion and language.
                    // OptString gives null only when a field is absent or JSON null, so an empty
                    // string passes these checks.
                    if (header.SourceHash == null)
                        throw Missing(path, line, "sourceHash", "intestazione ast");
                    if (header.Extractor == null)
                        throw Missing(path, line, "extractor", "intestazione ast");
                    if (header.ExtractorVersion == null)
                        throw Missing(path, line, "extractorVersion", "intestazione ast");
                    if (header.Language == null)
                        throw Missing(path, line, "language", "intestazione ast");
                    break;
                case "doc":
                    header.Kind = CodeScriptKind.Doc;
                    // A doc header needs writtenBy and writtenAt. The ast-only fields stay
                    // optional here.
                    if (header.WrittenBy == null)
                        throw Missing(path, line, "writtenBy", "intestazione doc");
                    if (header.WrittenAt == null)
                        throw Missing(path, line, "writtenAt", "intestazione doc");
                    break;
                // Kind is matched case-sensitively, so "AST" or "Doc" lands here.
                default:
                    throw new CodeScriptFormatException(path, line,
                        UiText.Say($"kind '{kind}' sconosciuto: ammessi 'ast' e 'doc'",
                                   $"unknown kind '{kind}': allowed 'ast' and 'doc'"));
            }

            return header;
        }

        /// <summary>
        /// Requires script.Header to be set already, which ParseLegacyJson guarantees. The kind
        /// check comes before RejectUnknown, so a record in the wrong kind of file reports the
        /// kind, not its fields.
        /// </summary>
        private static void ReadRecord(JsonElement root, CodeScript script,
                                       string path, int line)
        {
            string type = RequireString(root, "type", path, line);
            // False means a doc file, since ReadHeader only produces Ast or Doc.
            bool ast = script.Header.Kind == CodeScriptKind.Ast;

            switch (type)
            {
                case "symbol":
                {
                    if (!ast) throw WrongKind(path, line, type, "ast");
                    // The field set includes "type", because the discriminator lives in the same
                    // object as the data.
                    RejectUnknown(root, SymbolFields, path, line, type);

                    // Trivial, BodyHash, Guard, TrivialOf, ReturnTypeName and Comment are not in
                    // SymbolFields, so they stay null on symbols read from JSON.
                    var symbol = new ScriptSymbol
                    {
                        Id = RequireString(root, "id", path, line),
                        Kind = RequireEnum(root, "kind", SymbolKinds, path, line),
                        Name = RequireString(root, "name", path, line),
                        QualifiedName = RequireString(root, "qualifiedName", path, line),
                        LineStart = OptInt(root, "lineStart", path, line),
                        LineEnd = OptInt(root, "lineEnd", path, line),
                        Signature = OptString(root, "signature"),
                        ReturnType = OptString(root, "returnType"),
                        Visibility = OptString(root, "visibility"),
                        IsStatic = OptBool(root, "isStatic", path, line),
                        IsAsync = OptBool(root, "isAsync", path, line),
                        ParentId = OptString(root, "parentId")
                    };

                    // RequireEnum has already demanded the exact lowercase "external", so
                    // IsExternal's case-insensitive test sees only that spelling. Only external
                    // symbols may omit lineStart; lineEnd is optional for every kind.
                    if (!symbol.IsExternal && symbol.LineStart == null)
                        throw Missing(path, line, "lineStart",
                            UiText.Say($"symbol '{symbol.QualifiedName}' (solo 'external' può non avere righe)",
                                       $"symbol '{symbol.QualifiedName}' (only 'external' may have no lines)"));

                    script.Symbols.Add(symbol);
                    break;
                }

                case "parameter":
                {
                    if (!ast) throw WrongKind(path, line, type, "ast");
                    RejectUnknown(root, ParameterFields, path, line, type);

                    // An absent "direction" gives "in". A present one goes through RequireEnum, so
                    // "direction": null is rejected as missing rather than defaulted.
                    script.Parameters.Add(new ScriptParameter
                    {
                        SymbolId = RequireString(root, "symbolId", path, line),
                        Position = RequireInt(root, "position", path, line),
                        Name = RequireString(root, "name", path, line),
                        ParameterType = OptString(root, "parameterType"),
                        Direction = root.TryGetProperty("direction", out _)
                            ? RequireEnum(root, "direction", Directions, path, line)
                            : "in",
                        DefaultValue = OptString(root, "defaultValue"),
                        IsNullable = OptBool(root, "isNullable", path, line)
                    });
                    break;
                }

                case "edge":
                {
                    if (!ast) throw WrongKind(path, line, type, "ast");
                    RejectUnknown(root, EdgeFields, path, line, type);

                    // Path, Guard and Written have no JSON fields and stay null. Line is optional,
                    // but when present it must be an Int32.
                    script.Edges.Add(new ScriptEdge
                    {
                        SourceId = RequireString(root, "sourceId", path, line),
                        TargetId = RequireString(root, "targetId", path, line),
                        Relation = RequireEnum(root, "relation", Relations, path, line),
                        Confidence = RequireEnum(root, "confidence", Confidences, path, line),
                        Line = OptInt(root, "line", path, line)
                    });
                    break;
                }

                case "fileDoc":
                {
                    if (ast) throw WrongKind(path, line, type, "doc");
                    RejectUnknown(root, FileDocFields, path, line, type);

                    var fileDoc = new ScriptFileDoc
                    {
                        Summary = OptString(root, "summary")
                    };
                    // Summary is read as optional and checked here, so absent, null and
                    // whitespace-only all report the field as missing.
                    if (string.IsNullOrWhiteSpace(fileDoc.Summary))
                        throw Missing(path, line, "summary", "fileDoc");
                    // A second fileDoc line in the same file is an error, not an overwrite.
                    if (script.FileDoc != null)
                        throw new CodeScriptFormatException(path, line,
                            UiText.Say("un solo fileDoc per file del grafo",
                                       "only one fileDoc per graph file"));
                    script.FileDoc = fileDoc;
                    break;
                }

                case "callResolution":
                {
                    if (ast) throw WrongKind(path, line, type, "doc");
                    RejectUnknown(root, CallResolutionFields, path, line, type);

                    // JSON names differ from the properties: "symbolId" fills SourceId and
                    // "target" fills TargetId. For line, a non-integer value is reported by OptInt
                    // before the missing check runs.
                    script.CallResolutions.Add(new ScriptCallResolution
                    {
                        SourceId = RequireString(root, "symbolId", path, line),
                        Line = OptInt(root, "line", path, line) ?? throw Missing(path, line, "line", "callResolution"),
                        TargetId = RequireString(root, "target", path, line)
                    });
                    break;
                }

                case "symbolDoc":
                {
                    if (ast) throw WrongKind(path, line, type, "doc");
                    RejectUnknown(root, SymbolDocFields, path, line, type);

                    var symbolDoc = new ScriptSymbolDoc
                    {
                        SymbolId = RequireString(root, "symbolId", path, line),
                        Summary = OptString(root, "summary"),
                        ReturnsDescription = OptString(root, "returnsDescription"),
                        Remarks = OptString(root, "remarks"),
                        SignatureHash = OptString(root, "signatureHash")
                    };
                    // Same rule as fileDoc: a blank summary counts as missing. WrittenBy,
                    // BodyHash, ContextHash and PromptVersion are not read from JSON.
                    if (string.IsNullOrWhiteSpace(symbolDoc.Summary))
                        throw Missing(path, line, "summary", "symbolDoc");
                    script.SymbolDocs.Add(symbolDoc);
                    break;
                }

                case "parameterDoc":
                {
                    if (ast) throw WrongKind(path, line, type, "doc");
                    RejectUnknown(root, ParameterDocFields, path, line, type);

                    // All three fields must be present, strings, and non-blank.
                    script.ParameterDocs.Add(new ScriptParameterDoc
                    {
                        SymbolId = RequireString(root, "symbolId", path, line),
                        ParameterName = RequireString(root, "parameterName", path, line),
                        Description = RequireString(root, "description", path, line)
                    });
                    break;
                }

                // The type match is ordinal, so "Symbol" is unknown just like a misspelled type.
                default:
                    throw new CodeScriptFormatException(path, line,
                        UiText.Say($"type '{type}' sconosciuto: ammessi symbol, parameter, edge (ast) " +
                                   $"e fileDoc, symbolDoc, parameterDoc (doc)",
                                   $"unknown type '{type}': allowed symbol, parameter, edge (ast) " +
                                   $"and fileDoc, symbolDoc, parameterDoc (doc)"));
            }
        }

        // ---- field dictionary checking ------------------------------------
        private static void RejectUnknown(JsonElement root, HashSet<string> allowed,
                                          string path, int line, string what)
        {
            // Stops at the first property outside the dictionary. The message lists the allowed
            // names sorted ordinally, whatever order the set holds them in.
            foreach (var property in root.EnumerateObject())
            {
                if (!allowed.Contains(property.Name))
                    throw new CodeScriptFormatException(path, line,
                        UiText.Say(
                            $"campo '{property.Name}' sconosciuto in '{what}'. Ammessi: {string.Join(", ", allowed.OrderBy(s => s))}",
                            $"unknown field '{property.Name}' in '{what}'. Allowed: {string.Join(", ", allowed.OrderBy(s => s))}"));
            }
        }

        /// <summary>
        /// Returns the exception instead of throwing it, so callers can write "throw Missing(...)",
        /// including inside a "?? throw" expression.
        /// </summary>
        private static CodeScriptFormatException Missing(string path, int line, string field,
                                                         string what)
        {
            return new CodeScriptFormatException(path, line,
                UiText.Say($"manca il campo obbligatorio '{field}' in '{what}'",
                           $"required field '{field}' missing in '{what}'"));
        }

        /// <summary>
        /// Builds the error for a record type that appears in the wrong kind of file; expectedKind
        /// names the kind where it belongs.
        /// </summary>
        private static CodeScriptFormatException WrongKind(string path, int line, string type,
                                                           string expectedKind)
        {
            return new CodeScriptFormatException(path, line,
                UiText.Say($"il record '{type}' sta solo in un file del grafo '{expectedKind}'",
                           $"the record '{type}' belongs only in a '{expectedKind}' graph file"));
        }

        // ---- typed access -------------------------------------------------
        private static string RequireString(JsonElement root, string name, string path, int line)
        {
            // An absent field and a JSON null both report as missing with the generic label
            // "record", header fields included. Whitespace-only text is refused as empty.
            if (!root.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
                throw Missing(path, line, name, "record");
            if (value.ValueKind != JsonValueKind.String)
                throw new CodeScriptFormatException(path, line,
                    UiText.Say($"'{name}' deve essere una stringa", $"'{name}' must be a string"));
            var text = value.GetString();
            if (string.IsNullOrWhiteSpace(text))
                throw new CodeScriptFormatException(path, line,
                    UiText.Say($"'{name}' è vuoto", $"'{name}' is empty"));
            return text;
        }

        private static string OptString(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
                return null;
            // Never fails on type: a non-string value comes back as its raw JSON text. For
            // example, "signature": 42 yields "42", and an object yields its JSON source.
            return value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
        }

        private static int RequireInt(JsonElement root, string name, string path, int line)
        {
            // Reuses OptInt, so a value of the wrong type reports "must be an integer" before any
            // missing check.
            var value = OptInt(root, name, path, line);
            if (value == null) throw Missing(path, line, name, "record");
            return value.Value;
        }

        private static int? OptInt(JsonElement root, string name, string path, int line)
        {
            if (!root.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
                return null;
            // Only numbers that fit Int32 pass: 2.5 and 3000000000 are both rejected, as is the
            // string "7".
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var number))
                throw new CodeScriptFormatException(path, line,
                    UiText.Say($"'{name}' deve essere un numero intero", $"'{name}' must be an integer"));
            return number;
        }

        private static bool OptBool(JsonElement root, string name, string path, int line)
        {
            // Absent or null reads as false. The strings "true" and "false" are rejected; only
            // JSON literals pass.
            if (!root.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
                return false;
            if (value.ValueKind != JsonValueKind.True && value.ValueKind != JsonValueKind.False)
                throw new CodeScriptFormatException(path, line,
                    UiText.Say($"'{name}' deve essere true o false", $"'{name}' must be true or false"));
            return value.GetBoolean();
        }

        private static string RequireEnum(JsonElement root, string name, string[] allowed,
                                          string path, int line)
        {
            var value = RequireString(root, name, path, line);
            // The vocabulary match is ordinal, so "Calls" is refused where "calls" is allowed.
            if (!allowed.Contains(value, StringComparer.Ordinal))
                throw new CodeScriptFormatException(path, line,
                    UiText.Say($"'{name}' = '{value}' non ammesso. Ammessi: {string.Join(", ", allowed)}",
                               $"'{name}' = '{value}' not allowed. Allowed: {string.Join(", ", allowed)}"));
            return value;
        }

        // ---- dictionary (in C# because a rename must fail in the build) ---
        private static readonly HashSet<string> HeaderFields =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "schema", "kind", "source", "language", "sourceHash", "extractor",
                "extractorVersion", "generatedAt", "writtenBy", "writtenAt"
            };

        /// <summary>
        /// A JSON field must appear both in its set here and in the matching ReadRecord case.
        /// Listing it only here accepts the field but drops its value; reading it only in
        /// ReadRecord makes RejectUnknown refuse every file that carries it.
        /// </summary>
        private static readonly HashSet<string> SymbolFields =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "type", "id", "kind", "name", "qualifiedName", "lineStart", "lineEnd", "signature",
                "returnType", "visibility", "isStatic", "isAsync", "parentId"
            };

        /// <summary>
        /// "direction" appears here even though its value is also checked against Directions in
        /// ReadRecord.
        /// </summary>
        private static readonly HashSet<string> ParameterFields =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "type", "symbolId", "position", "name", "parameterType", "direction", "defaultValue", "isNullable"
            };

        /// <summary>
        /// Lists the JSON field names an edge record may carry; anything else in an edge object is
        /// refused by RejectUnknown.
        /// </summary>
        private static readonly HashSet<string> EdgeFields =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "type", "sourceId", "targetId", "relation", "confidence", "line"
            };

        /// <summary>
        /// Lists the JSON field names a symbolDoc record may carry.
        /// </summary>
        private static readonly HashSet<string> SymbolDocFields =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "type", "symbolId", "summary", "returnsDescription", "remarks", "signatureHash"
            };

        /// <summary>
        /// Lists the JSON field names a parameterDoc record may carry.
        /// </summary>
        private static readonly HashSet<string> ParameterDocFields =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "type", "symbolId", "parameterName", "description"
            };

        /// <summary>
        /// A fileDoc carries only its summary besides the discriminator.
        /// </summary>
        private static readonly HashSet<string> FileDocFields =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "type", "summary"
            };

        /// <summary>
        /// Uses the JSON spellings "symbolId" and "target", not the property names of
        /// ScriptCallResolution.
        /// </summary>
        private static readonly HashSet<string> CallResolutionFields =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "type", "symbolId", "line", "target"
            };

        /// <summary>
        /// Public vocabulary for a symbol's kind. The array order is the order the error message
        /// lists them in. Its "external" entry is the kind that IsExternal keys on.
        /// </summary>
        public static readonly string[] SymbolKinds =
        {
            "namespace", "module", "class", "interface", "record", "struct", "enum",
            "method", "constructor", "property", "field", "function", "type",
            "component", "service", "directive", "pipe", "ngmodule", "external",
            "fragment", "control", "query"
        };

        /// <summary>
        /// Relations an edge may declare, compared ordinally with their exact casing, such as
        /// "resolvesTo".
        /// </summary>
        public static readonly string[] Relations =
        {
            "contains", "imports", "inherits", "implements", "references", "calls",
            "instantiates", "jumps", "dispatches", "includes", "renders",
            "resolvesTo", "reads", "writes"
        };

        /// <summary>
        /// Confidence terms an edge must declare; the field is required on every edge.
        /// </summary>
        public static readonly string[] Confidences =
        {
            "extracted", "inferred", "ambiguous", "rule"
        };

        /// <summary>Direction dictionary:
        /// in (parameter), out (return), ref, params, this. In the graph
        /// only "in" (parameter) and "out" (return) exist.</summary>
        public static readonly string[] Directions =
        {
            "in", "out", "ref", "params", "this"
        };

        /// <summary>Trivial shapes: "getter", "setter", "constant", "empty".</summary>
        public static readonly string[] TrivialShapes =
        {
            "getter", "setter", "constant", "empty"
        };

    }
}
