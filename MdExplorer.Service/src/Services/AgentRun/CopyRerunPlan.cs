using System;
using System.Collections.Generic;
using MdExplorer.Abstractions.Entities.UserDB;
using MdExplorer.Features.Agents;

namespace MdExplorer.Services.AgentRun
{
    /// <summary>
    /// Plano de rerun "Copiar e rodar de novo": o mesmo agente, a mesma rodada e a
    /// mesma estória da falha, mas relançado contra a <b>cópia nova</b> da estória
    /// (o <c>Cards/&lt;id&gt;.md</c> rehidratado a partir de <c>OriginalMds</c>) — não a cópia em trabalho
    /// preservada da rodada que falhou. Fabricado, efêmero por requisição (não é estado
    /// servidor ativo; o que persiste após a confirmação é o arquivo do agente, evento
    /// "Rerun Agente", a reabertura e a nova mensagem de execução). Espelha
    /// <see cref="AgentEditPlan"/> (mesma família do diálogo "Editar agente em execução")
    /// mas carrega os dados de rerun (request/assignment, rodada e estória) em vez do
    /// estado de uma sessão ativa.
    /// </summary>
    public sealed class CopyRerunPlan
    {
        /// <summary><c>RequestId</c> da falha avaliada (ecoa <c>AgentRunCardInfo.CanCopyRerun</c>);
        /// nulo em todo plano cuja gate falha.</summary>
        public Guid? RequestId { get; init; }

        /// <summary>
        /// The same agent as the failed run.
        /// </summary>
        public string Agent { get; init; }

        /// <summary>A cópia em trabalho da falha (o card que falhou com "Editar" desabilitado);
        /// preservada como está em disco — o motivo da falha fica visível ali para a correção,
        /// e NÃO a cópia nova.</summary>
        public string CardPath { get; init; }

        /// <summary>
        /// The same round as the failed run.
        /// </summary>
        public string RoundId { get; init; }

        public string StepId { get; init; }

        /// <summary>Da aba <b>Alterar o front</b> do modal.</summary>
        public bool CardChanged { get; init; }

        /// <summary>
        /// Tells whether the rerun is already running. That is separate from WhyNot, which only
        /// says whether a rerun can be planned.
        /// </summary>
        public bool Running { get; init; }

        /// <summary>Motivo de o rerun não poder ser planejado agora (<c>null</c> = pode;
        /// <c>AgentRerun.ReasonNotPlanable.*</c> quando a gate nova falhou).</summary>
        public string WhyNot { get; init; }

        /// <summary>Ferramentas realmente permitidas para ESTE agente agora (o rerun roda
        /// headless com exatamente essas — nunca a decisão antiga; o modal diz isso).</summary>
        public IReadOnlyList<string> ToolsTrusted { get; init; } = Array.Empty<string>();

        /// <summary>Todo o conjunto conhecido do MD Explorer à data da consulta.</summary>
        public IReadOnlyList<string> ToolsNow { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Defaults to empty like Missing, so callers can enumerate it without a null check.
        /// </summary>
        public IReadOnlyList<EntryPoint> NewValues { get; init; } = Array.Empty<EntryPoint>();

        /// <summary>
        /// Inputs the rerun still lacks. It defaults to empty, so a plan that never sets it
        /// serializes an empty list rather than null.
        /// </summary>
        public IReadOnlyList<string> Missing { get; init; } = Array.Empty<string>();

        /// <summary>Texto final da mensagem que o Desk escreve no começo do rerun (conteúdo +
        /// referências, nunca a pasta de trabalho); nulo se a preparação falhou (<c>WhyNot</c>).</summary>
        public string AssignmentText { get; init; }

        // ── Insumos internos de resolve/confirm; não entram no contrato JSON ──────────────

        internal AgentMergeRequest Request { get; init; }

        /// <summary>
        /// Confirmation input only. Being internal, it stays out of the JSON, and clients see its
        /// rendered form in AssignmentText.
        /// </summary>
        internal AgentMessage Assignment { get; init; }

        /// <summary>
        /// Registry entry of the agent being rerun. It is internal, so it is read only during
        /// resolve and confirm and never serialized.
        /// </summary>
        internal AgentRegistryEntry Entry { get; init; }

        /// <summary>Conteúdo do card a reescrever (já com a redação aplicada quando "Alterar o
        /// front" veio marcado; o original das <c>OriginalMds</c> caso contrário).</summary>
        internal string CardContent { get; init; }

        /// <summary>Caminho ABSOLUTO onde o card rehidratado é gravado. O <c>CardPath</c> acima
        /// é o caminho RELATIVO do card que falhou — o destino do rerun é sempre a <b>cópia
        /// nova</b>, <c>Cards/&lt;id&gt;.md</c> (o mesmo dos dois agentes do modo Kanban); o
        /// arquivo preservado da falha e o spool da sessão nova são e permanecem distintos.</summary>
        internal string DeskPath { get; init; }
    }
}
