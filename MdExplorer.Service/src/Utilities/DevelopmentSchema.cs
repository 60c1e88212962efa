using MdExplorer.Features.Configuration;
using MdExplorer.Features.Configuration.Models;
using MdExplorer.Service.Models;
using YamlDotNet.Serialization.NamingConventions;

namespace MdExplorer.Utilities
{
    /// <summary>
    /// What MdExplorer asks of the configuration surface, derived from the models.
    /// The truth is the class, and the keys are the camelCase names the file uses.
    /// </summary>
    public static class DevelopmentSchema
    {
        /// <summary>The generation these checks belong to.</summary>
        public const int Current = 8;

        // A property is written in the file under its camelCase name.
        private static string Name(string property)
        {
            // Keys in the file are the camelCase form, e.g. "TextFormatting" becomes
            // "textFormatting".
            return CamelCaseNamingConvention.Instance.Apply(property);
        }

        /// <summary>
        /// The checks the tool's own configuration is held against, derived
        /// from the model the editor and validation read.
        /// </summary>
        public static SchemaNode FromModel()
        {
            // The root path is empty, so every path starts with a dot, which the error message
            // trims.
            return Describe(typeof(DevelopmentConfig), "");
        }

        // The leaves that have a fixed vocabulary, keyed by the section that
        // declares them and the property's name.
        private static readonly Dictionary<(Type Section, string Key), Func<IEnumerable<string>>> Choices = new()
        {
            [(typeof(HarnessConfig), "Target")] = () => HarnessLayout.All.Select(l => l.Id).Append(HarnessSettings.IdOf(HarnessTarget.None)),
            [(typeof(FolderCodeGraphConfig), "Describe")] = () => new[] { "all", "onDemand" },
            [(typeof(RedmineConfig), "TextFormatting")] = () => RedmineConfig.TextFormats,
            [(typeof(ProjectTemplateConfig), "Kind")] = () => new[] { "method", "project", "foundation" },
            [(typeof(CompatibilityConfig), "Mode")] = () => CompatibilityConfig.Modes,
        };

        /// <summary>Describes one node of the schema, from its public face alone.</summary>
        private static SchemaNode Describe(Type type, string where)
        {
            // A nullable is the value it holds when it holds one.
            Type nullable = Nullable.GetUnderlyingType(type);
            // Only one level is unwrapped, so an int? is described as a Number.
            if (nullable is not null) type = nullable;

            if (type == typeof(string)) return new SchemaNode { Kind = SchemaKind.Text };
            if (type == typeof(bool)) return new SchemaNode { Kind = SchemaKind.Flag };
            if (type == typeof(int) || type == typeof(long)) return new SchemaNode { Kind = SchemaKind.Number };
            // List<T> is the only collection recognised; each level adds "[]" to the path, so a
            // list under ".a" has its items at ".a[]".
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                return new SchemaNode { Kind = SchemaKind.List, Item = Describe(type.GetGenericArguments()[0], where + "[]") };

            // Any other collection is kept out of Section and reaches the throw below.
            if (type.IsClass && !typeof(System.Collections.IEnumerable).IsAssignableFrom(type))
            {
                // Ordinal sorting keeps the key order stable whatever order reflection returns.
                var keys = new SortedDictionary<string, SchemaNode>(StringComparer.Ordinal);
                // Only read-write properties count; get-only ones are not part of the file.
                foreach (System.Reflection.PropertyInfo property in type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                             .Where(p => p.CanRead && p.CanWrite))
                {
                    SchemaNode node = Describe(property.PropertyType, where + "." + Name(property.Name));
                    // Looked up by the described class and the C# property name, not the camelCase
                    // key.
                    if (Choices.TryGetValue((type, property.Name), out Func<IEnumerable<string>> choices))
                    {
                        // Values that differ only in case collapse to the first one seen, then the
                        // list is sorted ordinally.
                        node.Choices = choices().Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v, StringComparer.Ordinal).ToList();
                    }
                    keys[Name(property.Name)] = node;
                }
                // ItemKey is null for types not listed in ItemKeys; a listed property is
                // camelCased, e.g. GitEmail becomes "gitEmail".
                return new SchemaNode { Kind = SchemaKind.Section, Keys = keys, ItemKey = ItemKeys.TryGetValue(type, out string itemKey) ? Name(itemKey) : null };
            }

            // Any other leaf type, such as double or an enum, stops the whole description here.
            throw new NotSupportedException($"DevelopmentSchema: il tipo {type.Name} di «{where.TrimStart('.')}» non ha una regola di controllo: aggiungila in Describe.");
        }

        // The property that identifies each entry of a repeating item type.
        private static readonly Dictionary<Type, string> ItemKeys = new()
        {
            [typeof(DevelopmentFolder)] = nameof(DevelopmentFolder.Path),
            [typeof(CodeRootConfig)] = nameof(CodeRootConfig.Alias),
            [typeof(CodeRootProgramConfig)] = nameof(CodeRootProgramConfig.Path),
            [typeof(ProjectParticipant)] = nameof(ProjectParticipant.GitEmail),
            [typeof(ProjectTemplateConfig)] = nameof(ProjectTemplateConfig.Id),
        };

        /// <summary>The declaration a project is judged against, valid and up to date.</summary>
        public static SchemaSnapshot CurrentFromModel(bool missingKeysAllowed) => new()
        {
            Version = Current,
            MissingKeysAllowed = missingKeysAllowed,
            Root = FromModel(),
        };
    }
}
