using System.Text.Json;
using MeteorytDesktop.Errors;
using MeteorytDesktop.Jobs;
using MeteorytDesktop.Processes;
using MeteorytDesktop.Runtime;
using MeteorytDesktop.Scripting;
using RalroRen.Web.Forms;
using RalroRen.Web.Templating;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
}
