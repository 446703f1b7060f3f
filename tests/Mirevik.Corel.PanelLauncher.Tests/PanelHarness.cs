/*
 * Builds a full command dispatcher for each test over its own temporary profile and DT folder. It
 * wraps request sending in assertions that check the echoed ID, success or failure, and the error
 * code. Because the constructor sets process-wide variables, each harness replaces the previous
 * one's profile, so tests must create their harness before running commands. Job writes pre-made
 * HPGL jobs for the operator tests.
 */
using System;
using System.IO;
using Mirevik.Corel.PanelLauncher;
using Mirevik.Corel.PanelLauncher.Bridge;
using Newtonsoft.Json.Linq;
using Xunit;

// The profile folders are process-wide environment variables, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Joins the parts as PanelWindow.InitializeBridge does, over a fresh temporary profile
/// (XDG_CONFIG_HOME, XDG_DATA_HOME and PUBLIC are read by Mono at each call) and DT folder.
/// </summary>
internal sealed class PanelHarness
{
    /// <summary>
    /// Each harness gets its own GUID folder, so runs never share profile or DT files.
    /// </summary>
    public readonly string Root;
    public readonly string Dt;
    public readonly HostCommandDispatcher Dispatcher;
    /// <summary>
    /// Incremented by each Send, so every request has a new ID to compare with the response.
    /// </summary>
    private int _nextId;

    public PanelHarness(object app)
    {
        Root = Path.Combine(Path.GetTempPath(), "mirevik-tests", Guid.NewGuid().ToString("N"));
        // These variables are set before the bridge and commands are built so profile paths
        // resolve into Root.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("PUBLIC", Path.Combine(Root, "public"));
        Dt = Directory.CreateDirectory(Path.Combine(Root, "DT")).FullName;
        // The snapshot delegate gives getContext a fixed designer mode and accent.
        var ctx = new HostCommandContext(HostBridgeFactory.Create(app),
            () => new PanelContextSnapshot { Mode = "designer", Caption = "Designer", Accent = "#FF8000" });
        Dispatcher = new HostCommandDispatcher(ctx);
        HostCommands.RegisterDefaults(Dispatcher);
    }

    public HostResponseEnvelope Send(string cmd, object payload = null)
    {
        // A null payload is sent as a null Payload, not an empty object.
        var env = new HostCommandEnvelope { Id = ++_nextId, Cmd = cmd, Payload = payload == null ? null : JObject.FromObject(payload) };
        // Waits synchronously so tests stay plain and run in order.
        HostResponseEnvelope response = Dispatcher.DispatchAsync(env).GetAwaiter().GetResult();
        Assert.Equal(env.Id, response.Id);
        return response;
    }

    public T Ok<T>(string cmd, object payload = null)
    {
        HostResponseEnvelope response = Send(cmd, payload);
        // On failure the assertion message shows the error code and message. The cast to T throws
        // if the data is of another type.
        Assert.True(response.Ok, response.Error + ": " + response.Message);
        return (T)response.Data;
    }

    public string Fails(string cmd, object payload = null)
    {
        HostResponseEnvelope response = Send(cmd, payload);
        Assert.False(response.Ok);
        // Refusals from command handlers, including input checks, reach the panel as
        // BridgeException with the reason in Message.
        Assert.Equal(HostErrorCodes.BridgeException, response.Error);
        return response.Message;
    }

    public string Job(int id, string hpgl)
    {
        // Uses the DT/id/id layout that generateDesigner produces.
        string dir = Directory.CreateDirectory(Path.Combine(Dt, id.ToString())).FullName;
        string path = Path.Combine(dir, id.ToString());
        File.WriteAllText(path, hpgl);
        return path;
    }
}
