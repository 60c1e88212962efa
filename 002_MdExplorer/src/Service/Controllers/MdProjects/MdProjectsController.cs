using Ad.Tools.Dal.Extensions;
using MdExplorer.Abstractions.DB;
using MdExplorer.Abstractions.Entities.UserDB;
using MdExplorer.Features.Services;
using MdExplorer.Services.Git;
using Microsoft.AspNetCore.Mvc;

namespace MdExplorer.Service.Controllers.MdProjects
{
    /// The projects the user registered: their list, and a new one from a folder.
    [ApiController]
    [Route("api/[controller]")]
    public class MdProjectsController : ControllerBase
    {
        private readonly IUserSettingsDB _userSettingsDB;
        private readonly INativeGitRunner _git;

        public MdProjectsController(IUserSettingsDB userSettingsDB, INativeGitRunner git)
        {
            _userSettingsDB = userSettingsDB;
            _git = git;
        }

        [HttpGet]
        public IActionResult Get()
        {
            var projects = _userSettingsDB.GetDal<Project>().GetList().OrderBy(p => p.Name).ToList();
            return Ok(projects.Select(p => new { id = p.Id, name = p.Name, path = p.Path }));
        }

        [HttpPost]
        public async Task<IActionResult> Create([FromBody] ProjectCreationRequest request, CancellationToken ct)
        {
            var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(request.Path.Trim()));
            Directory.CreateDirectory(path);

            if (request.InitializeGit == true && !Directory.Exists(Path.Combine(path, ".git")))
            {
                var failure = await InitializeGitAsync(path, ct);
                if (failure != null)
                    return BadRequest(new { error = failure });
            }

            var dal = _userSettingsDB.GetDal<Project>();
            _userSettingsDB.BeginTransaction();
            var project = dal.GetList().ToList().FirstOrDefault(p => string.Equals(p.Path, path, Features.Utilities.PathContainment.Comparison));
            if (project == null)
            {
                project = new Project { Name = Path.GetFileName(path), Path = path };
                dal.Save(project);
            }
            _userSettingsDB.Commit();
            return Ok(new { id = project.Id, name = project.Name, path = project.Path });
        }

        /// A git repository on branch main with a first commit of what the folder holds.
        private async Task<string?> InitializeGitAsync(string path, CancellationToken ct)
        {
            var init = await _git.RunAsync(path, ["init", "-q", "-b", "main"], ct);
            if (!init.Ok) return init.Describe();
            var identity = (await _git.RunAsync(path, ["config", "user.name"], ct)).Ok
                ? Array.Empty<string>()
                : ["-c", "user.name=MdExplorer", "-c", "user.email=mdexplorer@localhost"];
            await _git.RunAsync(path, ["add", "-A"], ct);
            var commit = await _git.RunAsync(path, [.. identity, "commit", "-q", "--allow-empty", "-m",
                UiText.Say("Primo commit", "First commit")], ct);
            return commit.Ok ? null : commit.Describe();
        }
    }
}
