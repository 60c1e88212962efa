using Ad.Tools.Dal.Abstractions.Interfaces;
using MdExplorer.Abstractions.DB;
using MdExplorer.Abstractions.Services;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.AI.AgenticEnvironments;
using MdExplorer.Features.Services.AI.Codex;
using MdExplorer.Features.Services.CodeGraph;
using MdExplorer.Features.Services.CodeGraph.Clang;
using MdExplorer.Features.Services.CodeGraph.Grammars;
using MdExplorer.Features.Services.Fuseki;
using MdExplorer.Features.Services.SetupGuide;
using MdExplorer.Features.Services.KnowledgeGraph;
using MdExplorer.Features.Services.RootChanges;
using MdExplorer.Features.Utilities;
using MdExplorer.Features.Services.Ocr;
using MdExplorer.Hubs;
using MdExplorer.Service.Services.Ocr;
using MdExplorer.Services;
using MdExplorer.Services.CodeGraph;
using MdExplorer.Services.Diagnostics;
using MdExplorer.Services.Git;
using MdExplorer.Services.RemoteFolders;
using MdExplorer.Services.RootChanges;
using MdExplorer.Services.Java;
using MdExplorer.Services.Security;
using MdExplorer.Services.Templates;
using MdExplorer.Utilities;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;

// Only [Required] makes a request field required, as the request types are written.
services.AddControllers(o => o.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true);
services.AddSignalR();
services.AddDataProtection();
services.AddHttpClient();

// The user settings DB: one SQLite file in the program's data folder, its schema made here.
services.AddSingleton(_ => new UserSettingsDatabase(Path.Combine(CrossPlatformPath.GetAppDataPath(), "UserSettings.db")));
services.AddSingleton<IDALFactory<IUserSettingsDB>>(sp => sp.GetRequiredService<UserSettingsDatabase>());
services.AddScoped(sp => sp.GetRequiredService<IDALFactory<IUserSettingsDB>>().OpenSession());

services.AddSingleton<IUiLanguage, UserSettingsUiLanguage>();
services.AddSingleton<IPasswordProtector, DataProtectionPasswordProtector>();
services.AddSingleton<INativeGitRunner, NativeGitRunner>();

services.AddSingleton<ResourceMonitor>();
services.AddHostedService(sp => sp.GetRequiredService<ResourceMonitor>());

// Code roots, local and over ssh, the review of what agents changed in them, and the
// auto-commit of the repository files MDE writes.
services.AddSingleton<INativeGitTransport, NativeGitTransport>();
services.AddSingleton<ICodeRootBindingStore, UserDbCodeRootBindingStore>();
services.AddSingleton<ICodeRootService, CodeRootService>();
services.AddSingleton<IRemoteServerSettings, UserDbRemoteServerSettings>();
services.AddSingleton<IRemoteSessions, RemoteSessions>();
services.AddSingleton<RemoteCodeRootFiles>();
services.AddSingleton(_ => new RootChangeStore(Path.Combine(CrossPlatformPath.GetAppDataPath(), "root-changes")));
services.AddSingleton<RootChangeGate>();
services.AddSingleton<RootChangeReview>();
services.AddSingleton<MdeAutoCommit>();
services.AddHostedService(sp => sp.GetRequiredService<MdeAutoCommit>());

// Codex status and models, the setup guide, the Java check at start.
services.AddSingleton<CodexModelSource>();
services.AddSingleton<IAiProvider, CodexProvider>();
services.AddSingleton<IModelDiscoveryProvider, CodexModelDiscovery>();
services.AddSingleton<IAgenticEnvironmentCheck, CodexEnvironmentCheck>();
services.AddSingleton<IAgenticEnvironmentCheck, CopilotEnvironmentCheck>();
services.AddSingleton<IAgenticEnvironmentProbe, AgenticEnvironmentProbe>();
services.AddSingleton<WingetInstaller>();
services.AddSingleton<IJavaLocator, JavaLocator>();
services.AddSingleton<StartupNotices>();
services.AddSingleton<JavaHealthService>();
services.AddHostedService(sp => sp.GetRequiredService<JavaHealthService>());

// Document conversion: the OCR engine and models, pdf, Word and Excel into markdown.
services.Configure<LocalModelOptions>(builder.Configuration.GetSection(LocalModelOptions.Section));
services.AddSingleton<IModelDownloadService, ModelDownloadService>();
services.AddSingleton<ILlamaBackendService, LlamaBackendService>();
services.AddSingleton<IOcrEngine, OcrEngine>();
services.AddSingleton<IPdfOcrService, PdfOcrService>();
services.AddSingleton<IDocumentConversionJobs, DocumentConversionJobs>();

// Chat history (api/chats, recorded through the hub), skill learning (api/skills/learn), agent activity (api/A2A/activity).
services.AddSingleton<MdExplorer.Features.Services.AI.ChatHistory.IChatFileStore>(_ =>
    new MdExplorer.Features.Services.AI.ChatHistory.ChatFileStore(Path.Combine(CrossPlatformPath.GetAppDataPath(), "chats")));
services.AddSingleton<MdExplorer.Services.Git.Interfaces.IModernGitService, ModernGitService>();
services.AddSingleton<MdExplorer.Services.ChatHistory.ChatHistoryRecorder>();
services.AddSingleton<MdExplorer.Services.SkillLearning.SkillLearningService>();
services.AddSingleton<MdExplorer.Services.AgentRun.AgentTurnDiary>();
services.AddSingleton<MdExplorer.Services.AgentRun.IAgentTurnDiary>(sp => sp.GetRequiredService<MdExplorer.Services.AgentRun.AgentTurnDiary>());
services.AddSingleton<MdExplorer.Services.AgentRun.IAgentActivityBoard>(sp => sp.GetRequiredService<MdExplorer.Services.AgentRun.AgentTurnDiary>());
services.AddHostedService<MdExplorer.Services.AgentRun.AgentTurnDiaryBroadcaster>();

// Remote control and the project bot. The Bot API's and GitHub's hosts that the code names
// reach the base address of the setting OutsideHosts:<host> where one is given (the stand-in, README).
services.AddTransient<MdExplorer.Services.Telegram.OutsideHostHandler>();
services.AddHttpClient(MdExplorer.Services.Telegram.TelegramBotApi.HttpClientName).AddHttpMessageHandler<MdExplorer.Services.Telegram.OutsideHostHandler>();
services.AddHttpClient(Microsoft.Extensions.Options.Options.DefaultName).AddHttpMessageHandler<MdExplorer.Services.Telegram.OutsideHostHandler>();
services.AddSingleton<MdExplorer.Services.Telegram.TelegramBotApi>();
services.AddSingleton<MdExplorer.Services.Telegram.TelegramSettingsStore>();
services.AddSingleton<MdExplorer.Services.Telegram.TelegramRemoteService>();
services.AddHostedService(sp => sp.GetRequiredService<MdExplorer.Services.Telegram.TelegramRemoteService>());
services.AddSingleton<MdExplorer.Services.Telegram.ProjectBotService>();
services.AddSingleton<MdExplorer.Services.Telegram.TelegramPairingService>();

// The template showcase (api/templateshowcase); projects from template repositories, their
// methods, theory, updates and agent city (api/MdProjects/template..., agent-city): one creator for all four.
services.AddSingleton<ITemplateShowcase, TemplateShowcase>();
services.AddSingleton<ProjectTemplateCreator>();
services.AddSingleton<IProjectTemplateCreator>(sp => sp.GetRequiredService<ProjectTemplateCreator>());
services.AddSingleton<IProjectTemplateTheory>(sp => sp.GetRequiredService<ProjectTemplateCreator>());
services.AddSingleton<IProjectTemplateUpdates>(sp => sp.GetRequiredService<ProjectTemplateCreator>());
services.AddSingleton<IProjectAgentCity>(sp => sp.GetRequiredService<ProjectTemplateCreator>());

// Redmine per project (api/redmine): the client over the default HttpClient of the factory.
services.AddSingleton<MdExplorer.Features.Services.Redmine.IRedmineClient, MdExplorer.Features.Services.Redmine.RedmineClient>();

// The code graph (api/codegraph): the extractors, the store over Fuseki (an external server when
// Fuseki:Endpoint names one, else the bundled jar), the optional grammars and C/C++ toolchain, the analysis.
// The options are read from the section MdExplorer (MdExplorer:GrammarApiUrl, the key the downloaders name; appsettings.json
// points it at the add-on stand-in, stubs/Addons).
var codeGraphOptions = builder.Configuration.GetSection("MdExplorer").Get<CodeGraphOptions>() ?? new CodeGraphOptions();
var fusekiSettings = builder.Configuration.GetSection("Fuseki");
services.AddSingleton(codeGraphOptions);
services.AddSingleton(fusekiSettings.Get<ManagedFusekiOptions>() ?? new ManagedFusekiOptions());
services.AddSingleton<IFusekiProcessManager>(sp => new FusekiProcessManager(sp.GetRequiredService<ManagedFusekiOptions>(),
    fusekiSettings["Endpoint"], sp.GetRequiredService<ILogger<FusekiProcessManager>>()));
services.AddHttpClient<IFusekiClient, FusekiClient>();
services.AddSingleton<ICodeGraphStore, CodeGraphStore>();
services.AddSingleton(_ => new GrammarStore(CrossPlatformPath.GetAppDataPath()));
services.AddSingleton(_ => new ClangToolchainStore(CrossPlatformPath.GetAppDataPath()));
services.AddSingleton<IGrammarDownloader, GrammarDownloader>();
services.AddSingleton<IClangToolchainDownloader, ClangToolchainDownloader>();
services.AddSingleton<ICodeExtractor, RoslynCSharpExtractor>();
services.AddSingleton<ICodeExtractor, RoslynVisualBasicExtractor>();
services.AddSingleton<ICodeExtractor, TreeSitterTypeScriptExtractor>();
services.AddSingleton<ICodeExtractor, TreeSitterJavaScriptExtractor>();
services.AddSingleton<ICodeExtractor, TreeSitterPythonExtractor>();
services.AddSingleton<ICodeExtractor, TreeSitterJavaExtractor>();
services.AddSingleton<ICodeExtractor, PowerShellExtractor>();
services.AddSingleton<ICodeExtractor, ClangCppExtractor>();
services.AddSingleton<ICodeExtractorRegistry, CodeExtractorRegistry>();
services.AddSingleton<CodeGraphReportWriter>();
services.AddSingleton<CodeRuleService>();
services.AddSingleton<ICodeChangeScanner, CodeChangeScanner>();
services.AddSingleton<ISourceControlProbe, GitSourceControlProbe>();
services.AddSingleton<RemoteCodeScanner>();
services.AddSingleton<ICodeAnalysisService, CodeAnalysisService>();
services.AddSingleton<CodeQueryService>();
services.AddSingleton<CodeLanguageService>();
services.AddSingleton<CodeRulePending>();
services.AddSingleton<CodeSeedService>();
services.AddSingleton<CodeSeedStore>();

// Code described with the engine the project picked (api/codegraph/describe*, set-description,
// description-model): one-shot questions on that engine, the description jobs.
services.AddSingleton<MdExplorer.Services.LlmSessions.OneShotReadOnlySession>();
services.AddSingleton<ICodeDocJobService, CodeDocJobService>();

var app = builder.Build();
app.Services.GetRequiredService<UserSettingsDatabase>();
UiText.Language = app.Services.GetRequiredService<IUiLanguage>();

// The code graph page's scripts and styles (wwwroot/javascripts).
app.UseStaticFiles();
app.MapControllers();
app.MapHub<MonitorMDHub>("/monitormdhub");

// The MCP server and the other programs started from here find the service through this port.
app.Lifetime.ApplicationStarted.Register(() =>
{
    var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault();
    if (address != null)
        Environment.SetEnvironmentVariable("MDEXPLORER_PORT", new Uri(address.Replace("*", "localhost").Replace("+", "localhost")).Port.ToString());
});

// The UI language, kept after its first read, is read before the Java check opens its
// transaction: read from inside it, a second session would wait on the first until SQLite gives up.
_ = UiText.Language.Current;
// The MCP server in the user's Codex configuration, for the terminals the program embeds.
CodexMcp.RegisterInstallationForUser(string.Empty);

// A llama-server left by a session that was not closed goes.
app.Services.GetRequiredService<IOcrEngine>().KillOrphan();

app.Run();

public partial class Program;
