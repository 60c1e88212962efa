namespace MdExplorer.Controllers.GitChat
{
    /// <summary>
    /// Holds two settable strings with no validation, so unset values stay null.
    /// </summary>
    public class ProjectClosedDto
    {
        public string RoomId { get; set; }
        public string OderId { get; set; }
    }
}
