using System;
using System.Collections.Generic;

namespace MdExplorer.Features.Agents
{
    /// <summary>
    /// A turn as the diary gives it back: the finished turns of an agent and the one still
    /// running, in one call. Entries come in the order they
    /// happened, messages and tools alike, so no client has to merge a transcript with a
    /// catalogue again.
    /// <para>A turn whose host could not keep a diary carries no entries and says so: that is
    /// not the same as a turn with nothing in it.</para>
    /// </summary>
    public sealed class AgentTurnDiaryView
    {
        /// <summary>
        /// These are plain settable properties. Nothing here keeps FinishedAtUtc, Outcome, Version
        /// and Entries consistent, so whoever fills the view must do it.
        /// </summary>
        public Guid Id { get; set; }

        public string AgentName { get; set; }

        public string ProjectPath { get; set; }

        public string Engine { get; set; }

        public DateTime StartedAtUtc { get; set; }

        public string RunId { get; set; }

        /// <summary>Null while the turn runs.</summary>
        public DateTime? FinishedAtUtc { get; set; }

        /// <summary>An <see cref="AgentTurnOutcomes"/>: live while running, the end it met otherwise.</summary>
        public string Outcome { get; set; }

        public string Diagnostic { get; set; }

        /// <summary>The turn's own revision: a client that already shows it stops here.</summary>
        public long Version { get; set; }

        /// <summary>True when the diary no longer holds every entry of the turn.</summary>
        public bool Truncated { get; set; }

        /// <summary>
        /// Starts empty, so it is never null on a new view. An empty list alone does not tell an
        /// empty turn from one whose host kept no diary.
        /// </summary>
        public List<AgentTurnDiaryEntry> Entries { get; set; } = new List<AgentTurnDiaryEntry>();
    }
}
