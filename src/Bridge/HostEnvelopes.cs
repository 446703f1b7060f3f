using System;
using Newtonsoft.Json.Linq;

namespace Mirevik.Corel.PanelLauncher.Bridge
{
    /// <summary>
    /// A command posted by the page: {"id","cmd","payload"}.
    /// </summary>
    internal sealed class HostCommandEnvelope
    {
        public int Id { get; set; }
        public String Cmd { get; set; }
        public JToken Payload { get; set; }
    }

    /// <summary>
    /// The answer to one command: {"id","ok","data","error","message"}; Error holds a
    /// <see cref="HostErrorCodes"/> value when Ok is false.
    /// </summary>
    internal sealed class HostResponseEnvelope
    {
        public int Id { get; set; }
        public Boolean Ok { get; set; }
        public Object Data { get; set; }
        public String Error { get; set; }
        public String Message { get; set; }
    }

    /// <summary>
    /// A host-to-page push such as host.modeChanged: {"event","payload"}.
    /// </summary>
    internal sealed class HostEventEnvelope
    {
        public String Event { get; set; }
        public Object Payload { get; set; }
    }
}
