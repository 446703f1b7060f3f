/*
 * Fills a HostCommandDispatcher with the page's commands, each a lambda that reads the payload and
 * calls the context's host bridge or LicenseRuntimeHost. ping, getInfo, getContext and getCounter
 * go through Register, which wraps the returned object in a finished task. The other bridge
 * commands go through RegisterAction, which also writes ok or the exception message to the project
 * action log. Payloads are read whole (Read) or field by field (Field), and a payload that is not
 * a JSON object gives a default request or null fields rather than an error.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Mirevik.Corel.PanelLauncher.Bridge
{
    /// <summary>
    /// Registers every command the panel page can post. A command is "host." plus the camelCase
    /// name of the method it calls, and payload fields are the camelCase names of its parameters.
    ///
    /// Handlers call the bridge synchronously on the calling thread and return a completed task:
    /// CorelDRAW automation must stay on the panel's UI thread.
    /// </summary>
    internal static class HostCommands
    {
        public static void RegisterDefaults(HostCommandDispatcher dispatcher)
        {
            if (dispatcher == null) throw new ArgumentNullException("dispatcher");

            Register(dispatcher, "host.ping", (p, ctx) => new { pong = true });
            Register(dispatcher, "host.getInfo", (p, ctx) => ctx.HostBridge.GetHostInfo());
            // With no GetPanelContext delegate in the context, the command succeeds with null data
            // instead of failing.
            Register(dispatcher, "host.getContext", (p, ctx) => ctx.GetPanelContext != null ? ctx.GetPanelContext() : null);

            Register(dispatcher, "host.getCounter", (p, ctx) =>
            {
                CounterRequest r = Read<CounterRequest>(p);
                // A missing payload is not rejected; the default request's values go to the bridge
                // unchecked.
                return ctx.HostBridge.GetCounter(r.DtPath, r.RangeStart, r.RangeEnd);
            });
            // Same request as getCounter, but registered as an action so each reset, or its error,
            // is logged.
            RegisterAction(dispatcher, "host.resetCounter", (p, ctx) =>
            {
                CounterRequest r = Read<CounterRequest>(p);
                return ctx.HostBridge.ResetCounter(r.DtPath, r.RangeStart, r.RangeEnd);
            });
            RegisterAction(dispatcher, "host.generateDesigner", (p, ctx) =>
            {
                // Each generated job uses one demo run.
                LicenseRuntimeHost.EnsureRuntimeAllowed(ctx, "generateDesigner", true);
                // Reached only if the check above returns; a refusal it throws is logged by
                // RegisterAction and rethrown to the dispatcher, so nothing is generated.
                return ctx.HostBridge.GenerateDesigner(Read<DesignerGenerateRequest>(p));
            });
            RegisterAction(dispatcher, "host.createFcLayerFromSelection", (p, ctx) =>
            {
                LicenseRuntimeHost.EnsureRuntimeAllowed(ctx, "createFcLayerFromSelection", false);
                return ctx.HostBridge.CreateFcLayerFromSelection();
            });
            RegisterAction(dispatcher, "host.executeOperator", (p, ctx) =>
            {
                LicenseRuntimeHost.EnsureRuntimeAllowed(ctx, "executeOperator", false);
                // Copy counts are passed as the strings the page sent, not parsed here; any field
                // missing from the payload goes as null.
                return ctx.HostBridge.ExecuteOperator(Field(p, "operatorId"), Field(p, "copiesCyan"), Field(p, "copiesRed"), Field(p, "dtPath"));
            });
            RegisterAction(dispatcher, "host.resetActiveOperator", (p, ctx) =>
                ctx.HostBridge.ResetActiveOperator(Field(p, "operatorId"), Field(p, "dtPath")));

            // Read once, here: if diagnostics are off at this point, these commands stay
            // unregistered unless RegisterDefaults runs again.
            if (RuntimePolicy.DiagnosticsEnabled)
            {
                RegisterAction(dispatcher, "host.createHelloShapes", (p, ctx) =>
                    ctx.HostBridge.CreateHelloShapes(Field(p, "text"), Field(p, "accentHex")));
                RegisterAction(dispatcher, "host.runGeometryProbe", (p, ctx) =>
                    ctx.HostBridge.RunGeometryProbe(Field(p, "label"), Field(p, "accentHex")));
                RegisterAction(dispatcher, "host.writeGeometryDtProbe", (p, ctx) => ctx.HostBridge.WriteGeometryDtProbe());
                RegisterAction(dispatcher, "host.writeSelectionDtProbe", (p, ctx) => ctx.HostBridge.WriteSelectionDtProbe());
                RegisterAction(dispatcher, "host.writeLatestFcLayerDtProbe", (p, ctx) => ctx.HostBridge.WriteLatestFcLayerDtProbe());
            }

            // These methods already have the dispatcher's handler shape, so they bypass both the
            // task wrapping and the action log.
            dispatcher.Register("host.runtimeInfo", LicenseRuntimeHost.RuntimeInfo);
            dispatcher.Register("host.readLicenseState", LicenseRuntimeHost.ReadLicenseState);
            dispatcher.Register("host.writeLicenseState", LicenseRuntimeHost.WriteLicenseState);
            dispatcher.Register("host.writeCorelGate", LicenseRuntimeHost.WriteCorelGate);
            dispatcher.Register("host.sealSignedLicense", LicenseRuntimeHost.SealSignedLicense);
            dispatcher.Register("host.runtimeGateStatus", LicenseRuntimeHost.RuntimeGateStatus);
            dispatcher.Register("host.removeCorelGate", LicenseRuntimeHost.RemoveCorelGate);
            dispatcher.Register("host.readDemoState", LicenseRuntimeHost.ReadDemoState);
            dispatcher.Register("host.writeDemoState", LicenseRuntimeHost.WriteDemoState);
            dispatcher.Register("host.activateBand", LicenseRuntimeHost.ActivateBand);
            dispatcher.Register("host.checkBand", LicenseRuntimeHost.CheckBand);
            dispatcher.Register("host.saveLicenseRequest", LicenseRuntimeHost.SaveLicenseRequest);
        }

        private static void Register(HostCommandDispatcher dispatcher, string cmd, Func<JToken, HostCommandContext, object> run)
        {
            // run executes before Task.FromResult, so the work is done synchronously and an
            // exception leaves the handler as a throw, not as a faulted task.
            dispatcher.Register(cmd, (payload, ctx) => Task.FromResult(run(payload, ctx)));
        }

        /// <summary>
        /// For commands that act on the document or the DT folder: the outcome, ok or the error
        /// message, goes to the project action log.
        /// </summary>
        private static void RegisterAction(HostCommandDispatcher dispatcher, string cmd, Func<JToken, HostCommandContext, object> run)
        {
            Register(dispatcher, cmd, (payload, ctx) =>
            {
                try
                {
                    object result = run(payload, ctx);
                    // Logged only after run returns, under the full command name, such as
                    // host.executeOperator.
                    CorelHostBridge.WriteProjectActionLog(cmd, "ok");
                    return result;
                }
                catch (Exception ex)
                {
                    CorelHostBridge.WriteProjectActionLog(cmd, ex.Message);
                    throw;
                }
            });
        }

        /// <summary>
        /// Request classes keep the panel's raw strings; a missing payload gives an empty request.
        /// </summary>
        private static T Read<T>(JToken payload) where T : new()
        {
            JObject obj = payload as JObject;
            // An absent payload, JSON null or an array gives new T(); otherwise Json.NET matches
            // the camelCase fields to properties without regard to case.
            return obj != null ? obj.ToObject<T>() : new T();
        }

        private static string Field(JToken payload, string name)
        {
            JObject obj = payload as JObject;
            // A missing property gives null, and a number or boolean comes back as its
            // invariant-culture text, so a count sent as 2 arrives as "2"; an object or array
            // there throws.
            return obj != null ? (string)obj[name] : null;
        }
    }
}
