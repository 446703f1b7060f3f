/*
 * String error codes carried in response envelopes; WebViewBridgeHost sends BadEnvelope for
 * messages it cannot parse or that lack a command.
 */
namespace Mirevik.Corel.PanelLauncher.Bridge
{
    internal static class HostErrorCodes
    {
        public const string BadEnvelope = "BAD_ENVELOPE";
        public const string UnknownCommand = "UNKNOWN_CMD";
        public const string BridgeException = "BRIDGE_EXCEPTION";
        public const string HandlerBusy = "HANDLER_BUSY";
    }
}
