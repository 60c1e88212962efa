namespace MdExplorer.Features.Services.CodeGraph
{
    /// <summary>
    /// One database object named by code, with how it is accessed. `Dynamic` separates a name that is
    /// written out from one that is assembled at runtime.
    /// </summary>
    public sealed record SqlObject(string Name, SqlAccess Access, bool Dynamic);
}
