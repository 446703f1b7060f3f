/*
 * Tests for the licensing commands: machine code, demo counter, stored licence and demo states,
 * the gate file, licence sealing, saving a licence request, and band activation against a local
 * BandLicenseServer. A fresh profile starts in demo mode with 100 runs. The gate uses one run for
 * each generateDesigner request, successful or not. When no runs are left, job commands are
 * refused before they touch DT.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using CorelDrawHost;
using Mirevik.Corel.PanelLauncher;
using Newtonsoft.Json.Linq;
using Xunit;

public class LicenseTests
{
    /// <summary>
    /// Turns the untyped response data into a JObject so tests can read fields by name.
    /// </summary>
    private static JObject Answer(PanelHarness panel, string cmd, object payload = null)
    {
        return JObject.FromObject(panel.Ok<object>(cmd, payload));
    }

    [Fact]
    public void RuntimeInfoGivesAMachineCodeAndAFreshProfileIsInDemo()
    {
        var panel = new PanelHarness(null);
        // The machine code is eight groups of four uppercase hex digits joined by hyphens.
        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){7}$", (string)Answer(panel, "host.runtimeInfo")["machineCode"]);

        JObject gate = Answer(panel, "host.runtimeGateStatus");
        Assert.True((bool)gate["allowed"]);
        Assert.Equal("demo", (string)gate["mode"]);
        Assert.Equal(100, (int)gate["demo"]["remaining"]);
    }

    [Fact]
    public void EachGeneratedJobUsesADemoRunUntilNoneIsLeft()
    {
        var panel = new PanelHarness(Program.LoadDrawing(DocumentJobTests.Drawing));
        panel.Ok<FcLayerProbeResult>("host.createFcLayerFromSelection");
        // This payload omits markShape and curveToleranceMm, which the command still accepts.
        var job = new { height = "10", thickness = "0.5", dtPath = panel.Dt, rangeStart = "1", rangeEnd = "100" };
        panel.Ok<DesignerGenerateResult>("host.generateDesigner", job);
        // One successful job lowers the remaining demo runs from 100 to 99.
        Assert.Equal(99, (int)Answer(panel, "host.runtimeGateStatus")["demo"]["remaining"]);

        // The gate runs before the bridge reads the request, so refused requests use runs too.
        for (int i = 0; i < 99; i++)
            panel.Fails("host.generateDesigner", new { height = "x" });

        // After 1 success and 99 refusals no runs are left. Both generateDesigner and
        // executeOperator are refused with demo_exhausted.
        Assert.Equal("[LICENSE] demo_exhausted", panel.Fails("host.generateDesigner", job));
        Assert.Equal("[LICENSE] demo_exhausted", panel.Fails("host.executeOperator", new { operatorId = "1", copiesCyan = "2", copiesRed = "2", dtPath = panel.Dt }));
        // Only the folder from the successful run exists, so the refused runs did not reach DT.
        Assert.Single(Directory.GetDirectories(panel.Dt));
        Assert.Equal("demo_exhausted", (string)Answer(panel, "host.runtimeGateStatus")["reason"]);
    }

    [Fact]
    public void LicenseAndDemoStatesAreWrittenAndReadBack()
    {
        var panel = new PanelHarness(null);
        // Packed text that is only whitespace is refused as empty.
        Assert.Equal("LICENSE_STATE_EMPTY", panel.Fails("host.writeLicenseState", new { packed = " " }));
        Answer(panel, "host.writeLicenseState", new { packed = "licence-state" });
        // Every stored copy that is read back has the written text.
        Assert.All(Answer(panel, "host.readLicenseState")["items"], item => Assert.Equal("licence-state", (string)item["text"]));

        // The demo state is refused when the marker is empty, even if the packed text is not.
        Assert.Equal("DEMO_STATE_EMPTY", panel.Fails("host.writeDemoState", new { packed = "demo", markerPacked = "" }));
        Answer(panel, "host.writeDemoState", new { packed = "demo-state", markerPacked = "marker" });
        JObject demo = Answer(panel, "host.readDemoState");
        Assert.All(demo["items"], item => Assert.Equal("demo-state", (string)item["text"]));
        Assert.Equal("marker", (string)demo["marker"]["packed"]);
    }

    [Fact]
    public void CorelGateIsWrittenAndRemoved()
    {
        var panel = new PanelHarness(null);
        // The gate file's text starts with COREL_ACT_V1|. Removing the gate deletes the file.
        string path = (string)Answer(panel, "host.writeCorelGate")["path"];
        Assert.StartsWith("COREL_ACT_V1|", File.ReadAllText(path));
        Answer(panel, "host.removeCorelGate");
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void SealRefusesMalformedAndWronglySignedLicences()
    {
        var panel = new PanelHarness(null);
        // Text that is not armoured is decoded as Base-64, and the decoder's message reaches the
        // panel.
        Assert.Contains("Base-64", panel.Fails("host.sealSignedLicense", new { signedLicense = "not a licence" }));

        // A well-formed signed licence whose signature bytes are all the same value. Structure
        // checks pass and the signature check fails.
        var signed = new JObject
        {
            ["schema"] = "MIREVIK-ID-CUT-LICENSE-SIGNED-V2",
            ["signatureAlgorithm"] = "RSA-SHA256-PKCS1",
            ["payload"] = new JObject { ["schema"] = "MIREVIK-ID-CUT-LICENSE-V2", ["product"] = "MIREVIK ID CUT", ["licenseType"] = "Solo" },
            ["signature"] = Convert.ToBase64String(Enumerable.Repeat((byte)7, 384).ToArray())
        };
        string text = "-----BEGIN MIREVIK LICENSE-----\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes(signed.ToString())) + "\n-----END MIREVIK LICENSE-----";
        Assert.Equal("[LICENSE] signature", panel.Fails("host.sealSignedLicense", new { licenseText = text }));

        // A refused seal leaves the profile in demo mode and writes no core activation file.
        Assert.Equal("demo", (string)Answer(panel, "host.runtimeGateStatus")["mode"]);
        Assert.False(File.Exists((string)Answer(panel, "host.runtimeInfo")["coreActPath"]));
    }

    [Fact]
    public void LicenseRequestLandsUnderTheProfileWithASafeName()
    {
        var panel = new PanelHarness(null);
        // The requested name has "../" and a space. The file still ends up under the user profile,
        // with no space in its name.
        string path = (string)Answer(panel, "host.saveLicenseRequest", new { fileName = "../my request.txt", content = "MACHINE" })["path"];
        Assert.Equal("MACHINE", File.ReadAllText(path));
        Assert.DoesNotContain(" ", Path.GetFileName(path));
        Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Path.GetFullPath(path));
    }

    [Fact]
    public void BandRefusalReachesThePageAndCheckDeletesTheGate()
    {
        using (var band = new BandLicenseServer())
        {
            // The band API address is pointed at the local server and reset in finally so other
            // tests do not use it.
            Environment.SetEnvironmentVariable("MIREVIK_COREL_BAND_API", band.BaseUrl);
            try
            {
                var panel = new PanelHarness(null);
                // A refusal from the server comes back as a successful command whose data has ok
                // false, error "license" and the HTTP status 403.
                JObject activation = Answer(panel, "host.activateBand", new { body = new { licenseKey = "BAND-KEY" } });
                Assert.False((bool)activation["ok"]);
                Assert.Equal("license", (string)activation["error"]);
                Assert.Equal(403, (int)activation["httpStatus"]);

                // A gate written before a refused band check is deleted by that check.
                string gate = (string)Answer(panel, "host.writeCorelGate")["path"];
                JObject check = Answer(panel, "host.checkBand", new { body = new { licenseId = "L1" } });
                Assert.Equal("license", (string)check["error"]);
                Assert.False(File.Exists(gate));
            }
            finally
            {
                Environment.SetEnvironmentVariable("MIREVIK_COREL_BAND_API", null);
            }
        }
    }
}
