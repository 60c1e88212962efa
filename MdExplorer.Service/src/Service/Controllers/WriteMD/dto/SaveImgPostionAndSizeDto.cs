namespace MdExplorer.Service.Controllers.WriteMD.dto
{
    /// <summary>
    /// DTO per il salvataggio della posizione e dimensione di un'immagine
    /// </summary>
    public class SaveImgPostionAndSizeDto
    {
        /// <summary>
        /// Path completo del file markdown che contiene l'immagine
        /// </summary>
        public string? PathFile { get; set; }
        
        /// <summary>
        /// Hash identificativo del link all'immagine (per verifica)
        /// </summary>
        public string? LinkHash { get; set; }
        
        /// <summary>
        /// Hash del contenuto CSS da salvare
        /// </summary>
        public string? CSSHash { get; set; }
        
        /// <summary>
        /// Larghezza dell'immagine in pixel
        /// </summary>
        public int Width { get; set; }
        
        /// <summary>
        /// Altezza dell'immagine in pixel
        /// </summary>
        public int Height { get; set; }
        
        /// <summary>
        /// Posizione X dell'immagine
        /// </summary>
        public int ClientX { get; set; }
        
        /// <summary>
        /// Posizione Y dell'immagine
        /// </summary>
        public int ClientY { get; set; }
        
        /// <summary>
        /// Posizione del file markdown (per trovare il CSS)
        /// </summary>
        public string? Position { get; set; }
        
        /// <summary>
        /// Query string corrente della richiesta (per ricopiarla nel comando MdExplorerRefresh
        /// emesso dopo il salvataggio)
        /// </summary>
        public string? CurrentQueryRequest { get; set; }
    }
}
