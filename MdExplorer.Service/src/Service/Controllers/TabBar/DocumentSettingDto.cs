namespace MdExplorer.Service.Controllers.TabBar
{
    public class DocumentSettingDto
    {
        /// <summary>
        /// Declared non-null but stays null until model binding assigns it.
        /// </summary>
        public string DocumentPath { get; set; } = null!;
        public bool ShowTOC { get; set; }
        public int? TocWidth { get; set; }
        // Pannello laterale dei backlink (riferimenti verso il doc corrente)
        public int? RefsWidth { get; set; }
        public bool ShowRefs { get; set; }
    }
}
