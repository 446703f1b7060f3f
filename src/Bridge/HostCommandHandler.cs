/*
 * Delegate shape for async command handlers: JSON payload plus context in, result out.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Mirevik.Corel.PanelLauncher.Bridge
{
    internal delegate Task<object> HostCommandHandler(JToken payload, HostCommandContext ctx);
}
