/*
 * Tests that run with no host application to check what the dispatcher answers on its own. Ping,
 * info and context still respond, and getInfo reports a selection count of -1 plus the bridge
 * error. Envelope and command errors come back as dispatcher error codes, not bridge exceptions.
 */
using System.Threading.Tasks;
using Mirevik.Corel.PanelLauncher;
using Mirevik.Corel.PanelLauncher.Bridge;
using Xunit;

public class DispatcherTests
{
    [Fact]
    public void PingInfoAndContextAnswerWithoutAHost()
    {
        // A null app makes the harness build a bridge with no live application.
        var panel = new PanelHarness(null);
        Assert.True(panel.Send("host.ping").Ok);

        HostInfo info = panel.Ok<HostInfo>("host.getInfo");
        Assert.Equal(-1, info.SelectionCount);
        Assert.Contains("No explicit VGApplication reference", info.BridgeError);

        // The context comes from the snapshot delegate that PanelHarness passes to
        // HostCommandContext.
        PanelContextSnapshot context = panel.Ok<PanelContextSnapshot>("host.getContext");
        Assert.Equal("designer", context.Mode);
        Assert.Equal("#FF8000", context.Accent);
    }

    [Fact]
    public async Task DispatcherReportsItsOwnErrors()
    {
        var panel = new PanelHarness(null);

        // A null envelope has no ID to echo, so the response ID is 0.
        HostResponseEnvelope none = await panel.Dispatcher.DispatchAsync(null);
        Assert.Equal(HostErrorCodes.BadEnvelope, none.Error);
        Assert.Equal(0, none.Id);

        // An envelope with an ID but no command echoes its ID (7) with BadEnvelope.
        HostResponseEnvelope noCmd = await panel.Dispatcher.DispatchAsync(new HostCommandEnvelope { Id = 7 });
        Assert.Equal(HostErrorCodes.BadEnvelope, noCmd.Error);
        Assert.Equal(7, noCmd.Id);

        Assert.Equal(HostErrorCodes.UnknownCommand, panel.Send("host.noSuchCommand").Error);
        // Probe commands exist only behind the diagnostics switch.
        Assert.Equal(HostErrorCodes.UnknownCommand, panel.Send("host.writeGeometryDtProbe").Error);

        // Document commands reach the bridge, which fails because it has no live application.
        Assert.Contains("no live VGApplication reference", panel.Fails("host.createFcLayerFromSelection"));
    }
}
