using Ad.Tools.Dal.Extensions;
using MdExplorer.Abstractions.DB;
using MdExplorer.Abstractions.Entities.UserDB;
using MdExplorer.Features.Services;
using MdExplorer.Services.Git;
using MdExplorer.Services.Templates;
using Microsoft.AspNetCore.Mvc;

namespace MdExplorer.Service.Controllers.MdProjects
{
    /// The projects the user registered: their list, a new one from a folder or from a template repository,
    /// and the templates, theory, updates and agent city of a project.
    [ApiController]
    [Route("api/[controller]")]
    public class MdProjectsController : ControllerBase
    {
        private readonly IUserSettingsDB _userSettingsDB;
        private readonly INativeGitRunner _git;
        private readonly IProjectTemplateCreator _templates;
        private readonly IProjectTemplateTheory _theory;
        private readonly IProjectTemplateUpdates _updates;
        private readonly IProjectAgentCity _agentCity;
        private readonly IUiLanguage _language;

        /// The MdExplorer release a template is checked against when the client names none.
        private static readonly string AppVersion = typeof(MdProjectsController).Assembly.GetName().Version!.ToString(3);

        public MdProjectsController(IUserSettingsDB userSettingsDB, INativeGitRunner git, IProjectTemplateCreator templates,
            IProjectTemplateTheory theory, IProjectTemplateUpdates updates, IProjectAgentCity agentCity, IUiLanguage language)
        {
            _userSettingsDB = userSettingsDB;
            _git = git;
            _templates = templates;
            _theory = theory;
            _updates = updates;
            _agentCity = agentCity;
            _language = language;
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

            var project = Register(path);
            // "agentcity" (and the older AddCopilotInstructions) turns the agent city on in the new project.
            if (request.Harness == "agentcity" || request.AddCopilotInstructions == true)
            {
                try
                {
                    await _agentCity.EnableAgentCityAsync(path, _language.Current, false, ct);
                }
                catch (InvalidOperationException ex)
                {
                    return BadRequest(new { error = ex.Message });
                }
            }
            return Ok(new { id = project.Id, name = project.Name, path = project.Path });
        }

        /// A new project in a new folder from a template repository, with its methods; registered like a folder.
        [HttpPost("template")]
        public Task<IActionResult> CreateFromTemplate([FromBody] TemplateCreationRequest request, CancellationToken ct) => Answer(async () =>
        {
            var outcome = await _templates.CreateAsync(new TemplateCreateRequest
            {
                Path = request.Path,
                TemplateUrl = request.TemplateUrl,
                Language = _language.Current,
                Example = request.Example,
                OriginUrl = request.OriginUrl,
                MdeVersion = request.MdeVersion ?? AppVersion,
                Methods = request.Methods,
                Theory = request.Theory,
                Harness = request.Harness,
                AgentCity = request.AgentCity,
                AgentCityGuide = request.AgentCityGuide,
            }, ct);
            var project = Register(outcome.Path!);
            return new { id = project.Id, name = project.Name, path = project.Path, outcome };
        });

        /// A method template added to a project.
        [HttpPost("template/method")]
        public Task<IActionResult> AddTemplate([FromBody] TemplateAdditionRequest request, CancellationToken ct) => Answer(async () =>
            (object)await _templates.AddMethodAsync(new TemplateAddRequest
            {
                ProjectPath = request.Path,
                TemplateUrl = request.TemplateUrl,
                Language = _language.Current,
                Example = request.Example,
                Theory = request.Theory,
                MdeVersion = request.MdeVersion ?? AppVersion,
            }, ct));

        /// The theory of a template the project has.
        [HttpPost("template/theory")]
        public Task<IActionResult> AddTheory([FromBody] TemplateTheoryHttpRequest request, CancellationToken ct) => Answer(async () =>
            (object)await _theory.AddTheoryAsync(new TemplateTheoryRequest { ProjectPath = request.Path, Id = request.Id }, ct));

        /// The new versions of the project's templates; <paramref name="fetch"/> asks the template repositories first.
        [HttpPost("template/updates")]
        public Task<IActionResult> TemplateUpdates([FromBody] FolderPath request, [FromQuery] bool fetch = true, CancellationToken ct = default) => Answer(async () =>
            (object)await _updates.UpdatesAsync(request.Path, fetch, AppVersion, ct));

        /// A template's new version merged into the project.
        [HttpPost("template/update")]
        public Task<IActionResult> UpdateTemplate([FromBody] TemplateUpdateHttpRequest request, CancellationToken ct) => Answer(async () =>
            (object)await _updates.UpdateAsync(new TemplateUpdateRequest
            {
                ProjectPath = request.Path,
                Id = request.Id,
                AcceptIncompatible = request.AcceptIncompatible,
                MdeVersion = request.MdeVersion ?? AppVersion,
            }, ct));

        /// The project leaves a template: its structure stays, its updates stop.
        [HttpPost("template/detach")]
        public Task<IActionResult> DetachTemplate([FromBody] TemplateTheoryHttpRequest request, CancellationToken ct) => Answer(async () =>
            new { message = await _updates.DetachAsync(request.Path, request.Id, ct) });

        /// The agent city turned on in the project.
        [HttpPost("agent-city")]
        public Task<IActionResult> EnableAgentCity([FromBody] AgentCityEnableRequest request, CancellationToken ct) => Answer(async () =>
            new { notes = await _agentCity.EnableAgentCityAsync(request.Path, _language.Current, request.Guide, ct) });

        /// The template operations tell the user what went wrong with an InvalidOperationException.
        private async Task<IActionResult> Answer(Func<Task<object>> run)
        {
            try
            {
                return Ok(await run());
            }
            catch (InvalidOperationException ex)
            {
                return BadRequest(new { error = ex.Message });
            }
        }

        /// The project of the folder, added to the list when it is not there yet.
        private Project Register(string path)
        {
            var dal = _userSettingsDB.GetDal<Project>();
            _userSettingsDB.BeginTransaction();
            var project = dal.GetList().ToList().FirstOrDefault(p => string.Equals(p.Path, path, Features.Utilities.PathContainment.Comparison));
            if (project == null)
            {
                project = new Project { Name = Path.GetFileName(path), Path = path };
                dal.Save(project);
            }
            _userSettingsDB.Commit();
            return project;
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
