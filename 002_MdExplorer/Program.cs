using Ad.Tools.Dal.Abstractions.Interfaces;
using MdExplorer.Abstractions.DB;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.KnowledgeGraph;
using MdExplorer.Features.Services.RootChanges;
using MdExplorer.Hubs;
using MdExplorer.Services;
using MdExplorer.Services.CodeGraph;
using MdExplorer.Services.Diagnostics;
using MdExplorer.Services.Git;
using MdExplorer.Services.RemoteFolders;
using MdExplorer.Services.RootChanges;
using MdExplorer.Services.Security;
using MdExplorer.Services.Templates;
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

// [coderoots] Code roots, local and over ssh, the review of what agents changed in them, and the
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

// [templates] The template showcase (api/templateshowcase); projects from template repositories, their
// methods, theory, updates and agent city (api/MdProjects/template..., agent-city): one creator for all four.
services.AddSingleton<ITemplateShowcase, TemplateShowcase>();
services.AddSingleton<ProjectTemplateCreator>();
services.AddSingleton<IProjectTemplateCreator>(sp => sp.GetRequiredService<ProjectTemplateCreator>());
services.AddSingleton<IProjectTemplateTheory>(sp => sp.GetRequiredService<ProjectTemplateCreator>());
services.AddSingleton<IProjectTemplateUpdates>(sp => sp.GetRequiredService<ProjectTemplateCreator>());
services.AddSingleton<IProjectAgentCity>(sp => sp.GetRequiredService<ProjectTemplateCreator>());

var app = builder.Build();
app.Services.GetRequiredService<UserSettingsDatabase>();
UiText.Language = app.Services.GetRequiredService<IUiLanguage>();

app.MapControllers();
app.MapHub<MonitorMDHub>("/monitormdhub");

// The MCP server and the other programs started from here find the service through this port.
app.Lifetime.ApplicationStarted.Register(() =>
{
    var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault();
    if (address != null)
        Environment.SetEnvironmentVariable("MDEXPLORER_PORT", new Uri(address.Replace("*", "localhost").Replace("+", "localhost")).Port.ToString());
});

app.Run();

public partial class Program;
