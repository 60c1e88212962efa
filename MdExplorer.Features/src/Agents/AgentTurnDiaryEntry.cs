using System;

namespace MdExplorer.Features.Agents
{
    /// <summary>
    /// One record of a turn, as the diary keeps it. It is an event,
    /// not a content chunk, and uses the kinds of <see cref="AgentTurnEvent"/>.
    /// </summary>
    public sealed class AgentTurnDiaryEntry
    {
        /// <summary>Position in the turn, from zero: the order the diary and the tail field both rely on.</summary>
        public int Seq { get; set; }

        /// <summary>An <see cref="AgentTurnKind"/>.</summary>
        public string Kind { get; set; }

        /// <summary>The message for <see cref="AgentTurnKind.Message"/>, empty for the others.</summary>
        public string Text { get; set; }

        /// <summary>When it happened.</summary>
        public DateTime AtUtc { get; set; }

        /// <summary>The turn's revision at this record: the one a client scrolls back in.</summary>
        public long Revision { get; set; }

        /// <summary>Which tool a tool record refers to, for <see cref="AgentTurnKind.ToolStarted"/> and <see cref="AgentTurnKind.ToolFinished"/>.</summary>
        public string CallId { get; set; }

        /// <summary>The tool's state on a tool record; null on any other kind.</summary>
        public string Status { get; set; }

        /// <summary>The group a tool belongs to, on a tool record.</summary>
        public string Group { get; set; }

        /// <summary>The failed tool's reason, on a tool record.</summary>
        public string Detail { get; set; }
    }
}
