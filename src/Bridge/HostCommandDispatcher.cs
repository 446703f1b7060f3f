using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Mirevik.Corel.PanelLauncher.Bridge
{
    /// <summary>
    /// Routes a HostCommandEnvelope to its registered handler, enforces a
    /// back-pressure cap, and produces a HostResponseEnvelope.
    ///
    /// Handlers may hop off the calling thread internally if they go async.
    /// </summary>
    internal sealed class HostCommandDispatcher
    {
        /// <summary>
        /// At most 4 handlers run at once. Any further call waits up to 2 seconds and is then
        /// rejected as HANDLER_BUSY.
        /// </summary>
        private const int MaxConcurrentHandlers = 4;

        private readonly HostCommandContext _ctx;
        /// <summary>
        /// Command names are matched case-sensitively.
        /// </summary>
        private readonly Dictionary<string, HostCommandHandler> _handlers
            = new Dictionary<string, HostCommandHandler>(StringComparer.Ordinal);
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(MaxConcurrentHandlers);

        public HostCommandDispatcher(HostCommandContext ctx)
        {
            if (ctx == null) throw new ArgumentNullException("ctx");
            _ctx = ctx;
        }

        /// <summary>Register a handler for a command name. Replaces any prior handler.</summary>
        public void Register(string cmd, HostCommandHandler handler)
        {
            if (string.IsNullOrEmpty(cmd)) throw new ArgumentException("cmd cannot be null or empty", "cmd");
            if (handler == null) throw new ArgumentNullException("handler");
            // Registering is not synchronised. Do it before dispatching starts.
            _handlers[cmd] = handler;
        }

        /// <summary>
        /// Dispatch a single envelope. Always returns a response envelope.
        /// Handler exceptions and unknown commands map to structured failures
        /// the SPA can render.
        /// </summary>
        public async Task<HostResponseEnvelope> DispatchAsync(HostCommandEnvelope env)
        {
            if (env == null)
            {
                // Id 0 is used because a null envelope has no id to echo back.
                return Fail(0, HostErrorCodes.BadEnvelope, "Envelope is null.");
            }
            if (string.IsNullOrEmpty(env.Cmd))
            {
                return Fail(env.Id, HostErrorCodes.BadEnvelope, "Envelope has no 'cmd' field.");
            }

            HostCommandHandler handler;
            if (!_handlers.TryGetValue(env.Cmd, out handler))
            {
                return Fail(env.Id, HostErrorCodes.UnknownCommand, "No handler registered for cmd '" + env.Cmd + "'.");
            }

            // Unknown or bad commands are rejected before this point, so they never take a gate
            // slot.
            bool acquired = await _gate.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            if (!acquired)
            {
                return Fail(env.Id, HostErrorCodes.HandlerBusy, "Dispatcher saturated; rejected '" + env.Cmd + "'.");
            }

            try
            {
                object data = await handler(env.Payload, _ctx).ConfigureAwait(false);
                return new HostResponseEnvelope { Id = env.Id, Ok = true, Data = data };
            }
            catch (Exception ex)
            {
                PanelLauncherLog.Error("HostCommandDispatcher: handler '" + env.Cmd + "' threw.", ex);
                return Fail(env.Id, HostErrorCodes.BridgeException, ex.Message);
            }
            finally
            {
                // Runs on both the success and the failure paths, so a handler that throws still
                // frees its slot.
                _gate.Release();
            }
        }

        private static HostResponseEnvelope Fail(int id, string code, string message)
        {
            return new HostResponseEnvelope { Id = id, Ok = false, Error = code, Message = message };
        }
    }
}
