using TreeSitter;

namespace MdExplorer.Features.Services.CodeGraph;

public sealed partial class TreeSitterJavaExtractor
{
    private sealed partial class FileEmitter
    {
        /// <summary>
        /// A type and everything it declares: its symbol (with the id and fqn the index gave it), the
        /// supertypes it names, the components of a record and the constants of an enum as fields, and its
        /// members through <see cref="EmitMember"/>.
        /// </summary>
        private void EmitType(Node type, string? parentId, string? parentFqn)
        {
            var name = NameOf(type);
            if (name == null) return;
            var fqn = parentFqn != null ? parentFqn + "." + name : _pf.Package.Length == 0 ? name : _pf.Package + "." + name;
            var id = Declare(type, KindOf(type), name, fqn, Signature(type), null, Visibility(type), parentId,
                HasModifier(type, "static"));
            RecordAnnotations(type, id, TypeParamsFor(fqn, null));
            if (parentId != null) Edge(parentId, id, "contains", "extracted", Line(type));

            // `extends` of a class or of an interface inherits, `implements` implements; the type
            // arguments written there (`extends Box<Dog>`) are references.
            void Supers(Node typeNode, string relation)
            {
                var names = TypeNames(typeNode).ToList();
                if (names.Count == 0) return;
                TypeEdges(id, names[0], relation, Line(typeNode));
                foreach (var argument in names.Skip(1)) Reference(id, argument, Line(typeNode));
            }
            if (type.NamedChildren.FirstOrDefault(c => c.Type == "superclass")?.NamedChildren.FirstOrDefault(IsTypeNode) is { } superclass)
                Supers(superclass, "inherits");
            foreach (var list in type.NamedChildren.Where(c => c.Type is "super_interfaces" or "extends_interfaces"))
                foreach (var t in (list.NamedChildren.FirstOrDefault(c => c.Type == "type_list") ?? list).NamedChildren.Where(IsTypeNode))
                    Supers(t, list.Type == "extends_interfaces" ? "inherits" : "implements");

            // The canonical parameters of a record are its fields too.
            if (type.Type == "record_declaration")
                foreach (var p in type.NamedChildren.FirstOrDefault(c => c.Type == "formal_parameters")
                             ?.NamedChildren.Where(c => c.Type == "formal_parameter") ?? [])
                {
                    var pName = NameOf(p);
                    if (pName == null) continue;
                    var pType = p.NamedChildren.FirstOrDefault(IsTypeNode);
                    var fieldId = Declare(p, "field", pName, fqn + "." + pName, p.Text, pType?.Text, "private", id);
                    Edge(id, fieldId, "contains", "extracted", Line(p));
                    foreach (var target in TypeNames(pType)) Reference(fieldId, target, Line(p));
                }

            var body = BodyOf(type);
            if (body == null) return;
            foreach (var member in body.NamedChildren.SelectMany(c => c.Type == "enum_body_declarations" ? c.NamedChildren : [c]))
            {
                if (member.Type != "enum_constant")
                {
                    EmitMember(member, id, fqn, name);
                    continue;
                }
                // An enum constant is a static field of the enum's type; calls in its arguments or
                // in its own body are its own.
                var constant = NameOf(member);
                if (constant == null) continue;
                var constantId = Declare(member, "field", constant, fqn + "." + constant, Signature(member), name, "public", id, true);
                RecordAnnotations(member, constantId, TypeParamsFor(fqn, null));
                Edge(id, constantId, "contains", "extracted", Line(member));
                WalkBody(member, constantId, fqn, Locals(member));
            }
        }
    }
}
