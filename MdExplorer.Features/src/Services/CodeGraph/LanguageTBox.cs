using System;
using System.IO;
using System.Linq;
using System.Text;

namespace MdExplorer.Features.Services.CodeGraph
{
    /// <summary>
    /// The TBox of a declarative language package, serialized in Turtle: which symbol kinds
    /// and which relations this language produces, and from which rule of language.yml they
    /// come. It lives in the package folder, next to language.yml, and is rewritten only
    /// when its text changes.
    /// </summary>
    public static class LanguageTBox
    {
        public const string FileName = "tbox.ttl";

        public static string Turtle(DeclarativeLanguage lang)
        {
            StringBuilder sb = new StringBuilder();
            string me = "<" + DeclarativeLanguage.NamespaceUri.TrimEnd('#') + "/language/" + lang.Id;
            string Node(string local) => me + "#" + local + ">";
            string Commented(string ruleId)
            {
                DeclarativeLanguage.CommentRule c = lang.Comments;
                if (c == null) return "";
                bool above = c.Leading.Contains(ruleId), beside = c.Trailing.Contains(ruleId);
                if (!above && !beside) return "";
                return "; code:comment holds " + (above && beside ? "the comment lines right above it and the comment on its line"
                    : above ? "the comment lines right above it" : "the comment on its line") + ", as written in the source";
            }

            sb.Append("# Written by MdExplorer from language.yml: do not edit, it is rewritten whenever the rules change.\n")
              .Append("@prefix code: <").Append(DeclarativeLanguage.NamespaceUri).Append("> .\n")
              .Append("@prefix rdfs: <http://www.w3.org/2000/01/rdf-schema#> .\n\n");
            sb.Append(me).Append("> a code:LanguageProfile ;\n")
              .Append("  code:language ").Append(Lit(lang.Id)).Append(" ; rdfs:label ").Append(Lit(lang.DisplayName ?? lang.Id)).Append(" ; code:packageVersion ").Append(lang.Version).Append(" ;\n")
              .Append("  code:extensions ").Append(string.Join(", ", lang.Extensions.Select(Lit)))
              .Append(" ; code:ignoreCase ").Append(lang.IgnoreCase ? "true" : "false")
              .Append(" ; code:database ").Append(lang.Database ? "true" : "false").Append(" ;\n")
              .Append("  rdfs:comment \"What the parser of this language package writes in MdExplorer's code graph. The " +
                "classes of nodes and their properties are those of the code ontology (tool code_ontology); here: which symbol kinds " +
                "and which relations this language produces, and from which rule of language.yml. A kind or a relation not listed here " +
                "does not exist for this language.\" .\n\n");

            sb.Append("# ---- symbols\n");
            Kind(sb, Node("kind-module"), "module", "module",
                "one per source file" + (lang.ModuleName != null ? "; its name is the one the file declares (rule module.name), else the file name" : "; its name is the file name")
                + (lang.Comments != null && (lang.Comments.Header || lang.Comments.Module != null)
                    ? "; code:comment holds the comment lines that say what the file is ("
                      + (lang.Comments.Header && lang.Comments.Module != null ? "the header of the file and the lines rule comments.module recognizes"
                         : lang.Comments.Header ? "the header of the file" : "the lines rule comments.module recognizes") + "), as written in the source"
                    : ""));
            foreach (var b in lang.Blocks)
                Kind(sb, Node("kind-" + b.Id), b.Kind, "blocks." + b.Id, (b.Nesting != null
                    ? "a block, from its begin line to the line where its nesting closes (open and close words counted outside comments and strings)"
                    : b.Until != null ? "a block with no closing line of its own: from its begin line to the last line before something else " +
                      "begins (rule until), or to the end of the file"
                    : "a block, from its begin line to its end line") + In(b.In) + Commented(b.Id)
                    + (lang.Parameters != null ? "; its parameters are code:Parameter nodes" : "")
                    + (b.Completes != null ? $"; it implements the {b.Completes} block with the same name: the name (and every reference to it) " +
                      $"belongs to this block, and in the same file the {b.Completes} block is named NAME@{b.Completes}" : ""));
            foreach (var l in lang.Labels)
                Kind(sb, Node("kind-" + l.Id), l.Kind, "labels." + l.Id, "a label inside a block, up to the next label or the end of the block" + In(l.In) + Commented(l.Id) +
                    (l.OnlyIfReferenced ? "; a symbol only if something in the same file refers to it" : ""));
            foreach (var d in lang.Declarations.Where(d => d.Emit))
                Kind(sb, Node("kind-" + d.Id), d.Kind, "declarations." + d.Id, "a name declared on one line" + In(d.In) + Commented(d.Id));
            if (lang.Fragments != null)
                Kind(sb, Node("kind-fragment"), "fragment", "fragments", "a piece of a block too long to describe in one go" + In(lang.Fragments.In) +
                    ": the block contains its fragments");
            if (lang.Xml != null)
            {
                Kind(sb, Node("kind-group"), "namespace", "xml.queries.group", "a group of queries in a catalog (the module contains it)");
                for (int i = 0; i < lang.Xml.Queries.Count; i++)
                {
                    var q = lang.Xml.Queries[i];
                    Kind(sb, Node("kind-query-" + i), "query", $"xml.queries[{i}]", "an element matching '" + q.MatchText +
                        "': a named SQL text read at run time; qualified name FILE:GROUP.NAME" +
                        (q.Fragments != null
                            ? "; its fragments (child elements selected by xml.queries.fragments, named after the element) are query symbols too, children of the query: the text is theirs"
                            : "; the text is the element's"));
                }
            }
            if (lang.Template != null)
                Kind(sb, Node("kind-control"), "control", "template", "an element of a page with an event or a javascript: link" +
                    (lang.Template.Controls.Count > 0 ? ", or with an id and " + string.Join(" and ", lang.Template.Controls.Select(c => $"{c.Attribute} matching '{c.Pattern}'")) +
                     " (template.controls: a server control, linked to the handlers of the code-behind field with its id)" : "") +
                    "; the page is the module");
            Kind(sb, Node("kind-external"), "external", "references", "a name a reference rule could not find among the analysed files (only where the rule says unresolved: external): no file, no lines");

            sb.Append("\n# ---- relations\n");
            Relation(sb, Node("relation-contains"), "contains", "(structure)", "the module contains its blocks, a block its labels, declarations and fragments", null, null);
            for (int i = 0; i < lang.References.Count; i++)
            {
                var r = lang.References[i];
                string target = r.Resolve switch
                {
                    DeclarativeLanguage.ResolveKind.File => "the module of a file, found by file name among the analysed files" +
                        (lang.FileNameWithoutExtension ? ", written with or without its extension (fileNameWithoutExtension: true)" : string.Empty),
                    DeclarativeLanguage.ResolveKind.Module => "a module, found by the name it declares",
                    _ => "a symbol of the rules " + string.Join(", ", r.Rules) + ", searched " +
                         (r.Scope == DeclarativeLanguage.ScopeKind.Block ? "in the same block" : r.Scope == DeclarativeLanguage.ScopeKind.Module ? "in the same file" : "in the same file first, then in all the analysed files (then inferred)")
                };
                if (r.AssignTemplate != null)
                    target += "; the name is in a variable: it is the one assigned to that variable earlier in the block (inferred)";
                if (r.List != null)
                    target = $"each item of the list after the pattern (separated by '{r.List.Separator}' outside parentheses, also on the following lines, up to '{r.List.Until}' or the parenthesis that closes a subquery): " + target;
                if (r.Arguments != null)
                    target += "; among several candidates, those whose parameters accept the written arguments (counted inside the parentheses, also " +
                        "on several lines, positional and by name)" + (r.Arguments.NextLine ? "; the parenthesis may open the next line, otherwise it is not a call" : "");
                if (r.IgnoreUnresolved.Count > 0)
                    target += "; these names, when not found, are not references (no edge, no external node): " + string.Join(", ", r.IgnoreUnresolved.OrderBy(x => x, StringComparer.Ordinal));
                if (r.HasOwner)
                    target += "; the name in front (OWNER.NAME) is the block it is in: only a symbol directly inside a block with that name, never the namesake in another block (none: an external node OWNER.NAME); if no block has that name, it is an outer qualifier (a schema) and the target is a top-level symbol";
                Relation(sb, Node("relation-" + i), r.Relation, $"references[{i}]", target,
                    r.ExternalWhenUnresolved ? "an external node with the name as written" : "no edge", r.Confidence);
            }
            foreach (var b in lang.Blocks.Where(b => b.Completes != null))
                Relation(sb, Node("relation-implements-" + b.Id), "implements", "blocks." + b.Id + ".completes",
                    "the " + b.Completes + " block with the same name (in the same file, else in the analysed files: inferred), and from " +
                    "each member of this block the member of that block with the same kind and name (with overloads, the same number of " +
                    "parameters; several: ambiguous). A reference that finds both a declaration and its implementation goes to the implementation",
                    null, null);
            if (lang.Fragments != null)
                Relation(sb, Node("relation-jumps"), "jumps", "fragments",
                    "another fragment of the same block: a jump written in the code, or the code running on into the next piece (inferred)", null, null);
            if (lang.Xml != null)
            {
                Relation(sb, Node("relation-reads"), "reads", "xml.queries", "the tables and procedures its SQL text names (FROM, JOIN, INSERT INTO, UPDATE, DELETE FROM, " +
                    "MERGE INTO; CALL/BEGIN for procedures), as external nodes of the sql language that an analysed database language replaces; a name in a placeholder is the node ? (ambiguous)", null, "inferred");
                Relation(sb, Node("relation-writes"), "writes", "xml.queries", "the tables and procedures its SQL text names (FROM, JOIN, INSERT INTO, UPDATE, DELETE FROM, " +
                    "MERGE INTO; CALL/BEGIN for procedures), as external nodes of the sql language that an analysed database language replaces; a name in a placeholder is the node ? (ambiguous)", null, "inferred");
                Relation(sb, Node("relation-calls"), "calls", "xml.queries", "the tables and procedures its SQL text names (FROM, JOIN, INSERT INTO, UPDATE, DELETE FROM, " +
                    "MERGE INTO; CALL/BEGIN for procedures), as external nodes of the sql language that an analysed database language replaces; a name in a placeholder is the node ? (ambiguous)", null, "inferred");
                foreach (var x in lang.Xml.Loaders)
                    Relation(sb, Node("relation-dispatches-" + x.Method), "dispatches", "xml.loaders." + x.Method, "from the method " +
                        "that calls " + (x.Receiver == null ? "" : x.Receiver + ".") + x.Method + "(…)" + (x.Class != null ? " of the class " + x.Class : "") +
                        (x.NameValue != null ? " to the query " + x.NameValue + " (fixed inside the reader)"
                         : $" to the query named by argument {x.Name}") +
                        (x.GroupValue != null ? " in the group " + x.GroupValue : x.Group.HasValue ? $" in the group of argument {x.Group}" : "") +
                        (x.File.HasValue ? $", in the catalog file named by argument {x.File} (also when only its file name is known: " +
                            "MapPath, configuration + \\name.xml)" : "") +
                        (x.Fragments.Count > 0 ? ", its fragments named by arguments " + string.Join(", ", x.Fragments)
                         : x.DefaultFragment != null ? ", its fragment " + x.DefaultFragment : ", or all its fragments (ambiguous) if it has some") +
                        "; values as the graph knows them (written, or through a variable); several queries with that name: ambiguous",
                        null, "inferred");
            }
            if (lang.Template != null)
            {
                Relation(sb, Node("relation-includes"), "includes", "template", "the page a directive includes; code:guard holds the condition in the page", null, null);
                Relation(sb, Node("relation-calls-template"), "calls", "template", "the function a control's event calls", null, null);
            }
            return sb.ToString();
        }

        /// <summary>Writes the folder's tbox.ttl when its text changes; true when it wrote it.</summary>
        public static bool Write(string packageFolder)
        {
            DeclarativeLanguage lang = DeclarativeLanguage.Load(Path.Combine(packageFolder, "language.yml"));
            string path = Path.Combine(packageFolder, FileName);
            string text = Turtle(lang);
            if (File.Exists(path) && File.ReadAllText(path, Encoding.UTF8) == text) return false;
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return true;
        }

        private static string In(System.Collections.Generic.IReadOnlyList<string> rules)
            => rules != null && rules.Count > 0 ? " (inside: " + string.Join(", ", rules) + ")" : string.Empty;

        private static void Kind(StringBuilder sb, string node, string kind, string rule, string meaning)
        {
            sb.Append(node).Append(" a code:ProducedKind ; code:kind ").Append(Lit(kind))
              .Append(" ; code:fromRule ").Append(Lit(rule)).Append(" ; rdfs:comment ").Append(Lit(meaning)).Append(" .\n");
        }

        private static void Relation(StringBuilder sb, string node, string relation, string rule, string target, string unresolved, string maxConfidence)
        {
            sb.Append(node).Append(" a code:ProducedRelation ; code:relation ").Append(Lit(relation))
              .Append(" ; code:fromRule ").Append(Lit(rule)).Append(" ; code:targetIs ").Append(Lit(target));
            if (unresolved != null) sb.Append(" ; code:whenNotFound ").Append(Lit(unresolved));
            if (maxConfidence != null) sb.Append(" ; code:maxConfidence ").Append(Lit(maxConfidence));
            sb.Append(" .\n");
        }

        private static string Lit(string s)
            => "\"" + (s ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";
    }
}
