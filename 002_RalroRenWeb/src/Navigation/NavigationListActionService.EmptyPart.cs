using System.Text.Json;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
}
