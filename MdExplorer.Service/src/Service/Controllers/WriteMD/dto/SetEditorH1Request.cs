namespace MdExplorer.Service.Controllers.WriteMD.dto
{
    /// <summary>
    /// Richiesta per aggiornare un titolo markdown (ATX) cliccato nel preview,
    /// mantenendo il livello del marker (#/##/###...) e modificandone il solo testo.
    /// </summary>
    public class SetEditorH1Request
    {
        /// <summary>
        /// Path completo del file markdown
        /// </summary>
        public string? PathFile { get; set; }

        /// <summary>
        /// Testo del titolo cliccato
        /// </summary>
        public string? OldMd { get; set; }

        /// <summary>
        /// Nuovo testo che sostituisce il titolo cliccato
        /// </summary>
        public string? NewMd { get; set; }

        /// <summary>
        /// Indice di inizio del range dell'editor
        /// </summary>
        public int IndexStart { get; set; }

        /// <summary>
        /// Indice di fine del range dell'editor
        /// </summary>
        public int IndexEnd { get; set; }

        /// <summary>
        /// ConnectionId SignalR del client cliccato nel preview.
        /// </summary>
        public string? connectionId { get; set; }
    }
}
