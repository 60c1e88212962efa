namespace MdExplorer.Features.Services.SourceMapping
{
    public enum BlockPosition { Before, After }

    public enum MarkdownEditStatus
    {
        Applied,
        Conflict,
        InvalidRange
    }

    /// <summary>
    /// Esito del piano di spostamento di una voce di lista.
    /// <c>DocumentChanged</c> capita quando il documento sul disco ha gia'
    /// cambiato dopo l'ultima parse della mappa: gli offset non si fidano piu', quindi niente piano.
    /// </summary>
    public enum ListItemMovePlanStatus
    {
        /// <summary>
        /// DocumentChanged is 0, the enum default. An unset status reads as DocumentChanged, never
        /// as Ready.
        /// </summary>
        DocumentChanged,
        NoChange,
        Refused,
        Ready
    }

    /// <summary>
    /// Motivo del rifiuto di uno spostamento di una voce di lista
    /// </summary>
    public enum ListItemMoveRefusal
    {
        /// <summary>
        /// No explicit values, so adding a member in the middle renumbers the rest.
        /// </summary>
        NotAListItem,
        SingleItem,
        PositionOutOfRange,
        MarkerWidthDiffers,
        EmptyFirstLine,
        ChangesOtherBlocks,
        FragmentOrderFixed
    }

}
