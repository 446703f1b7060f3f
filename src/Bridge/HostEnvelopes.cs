using Newtonsoft.Json.Linq;

namespace Mirevik.Corel.PanelLauncher.Bridge
{
    /// <summary>
    /// A command posted by the page: {"id","cmd","payload"}.
    /// </summary>
    internal sealed class HostCommandEnvelope
    {
        public int Id { get; set; }
        public string Cmd { get; set; }
        public JToken Payload { get; set; }
    }

    /// <summary>
    /// The answer to one command: {"id","ok","data","error","message"}; Error holds a
    /// <see cref="HostErrorCodes"/> value when Ok is false.
    /// </summary>
    internal sealed class HostResponseEnvelope
    {
        public int Id { get; set; }
        public bool Ok { get; set; }
        public object Data { get; set; }
        public string Error { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// A host-to-page push such as host.modeChanged: {"event","payload"}.
    /// </summary>
    internal sealed class HostEventEnvelope
    {
        public string Event { get; set; }
        public object Payload { get; set; }
    }
}
