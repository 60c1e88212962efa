using Microsoft.AspNetCore.SignalR;

namespace MdExplorer.Hubs;

/// The window's SignalR hub: the services send their events to its clients (all, or one connection).
public partial class MonitorMDHub : Hub
{
}
