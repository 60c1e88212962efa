using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace MdExplorer.Features.Agents
{
    /// <summary>Deterministic agent hash. Same input, same hash, on every OS.</summary>
    public static class AgentTrustHasher
    {
        /// <summary>
        /// The naming convention shapes the YAML keys, so changing it changes every stored hash.
        /// </summary>
        private static readonly ISerializer Serializer = new SerializerBuilder()
            .WithNamingConvention(UnderscoredNamingConvention.Instance)
            .Build();

        /// <summary>SHA-256 of canonical YAML of the frontmatter card (emitted in key order, as declared)
        /// followed by a separator and the trimmed tool names, in the given order, comma-joined.</summary>
        public static string ComputeHash(object card, IEnumerable<string> tools)
        {
            var cardYaml = card == null ? string.Empty : Serializer.Serialize(card);
            // Tool order counts, and null names become empty entries that keep their position.
            // ["a", "b"] and ["b", "a"] hash differently.
            var toolBlob = string.Join(",", (tools ?? Enumerable.Empty<string>()).Select(t => (t ?? string.Empty).Trim()));
            var canonical = cardYaml + "\n--tools--\n" + toolBlob;
            using var sha = SHA256.Create();
            // 64 lowercase hex characters.
            return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
        }
    }
}
