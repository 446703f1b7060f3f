/*
 * Tests for the ID counter that picks the next free job folder under DT, and for the operator
 * commands that change the copy counts in an existing job. The tests share PanelHarness, which
 * creates a fresh DT folder for each test. Job writes HPGL files straight to DT/id/id so the
 * operator commands have a job to find. The checks cover successful runs, rewinds and skips, and
 * each kind of refusal along with its message.
 */
using System;
using System.IO;
using Mirevik.Corel.PanelLauncher;
using Xunit;

public class CounterOperatorTests
{
    [Fact]
    public void NextIdSkipsUsedFoldersAndResetRewinds()
    {
        // The DT folder starts with folders 5 and 6, so the first two IDs in the range 5–9 are
        // already taken.
        var panel = new PanelHarness(new object());
        Directory.CreateDirectory(Path.Combine(panel.Dt, "5"));
        Directory.CreateDirectory(Path.Combine(panel.Dt, "6"));

        // Reset rewinds to the start of the range: last ID is start minus one (4) and next ID is
        // the start (5). It reports 5 even though folder 5 exists, so reset does not check
        // folders.
        CounterResult reset = panel.Ok<CounterResult>("host.resetCounter", new { dtPath = panel.Dt, rangeStart = "5", rangeEnd = "9" });
        Assert.Equal(4, reset.LastId);
        Assert.Equal(5, reset.NextId);

        // The DT folder saved by the reset is used when the panel sends none.
        CounterResult next = panel.Ok<CounterResult>("host.getCounter", new { dtPath = "", rangeStart = "5", rangeEnd = "9" });
        // getCounter skips the existing folders 5 and 6. The next ID becomes 7 and the last ID
        // becomes 6.
        Assert.Equal(7, next.NextId);
        Assert.Equal(6, next.LastId);
    }

    [Fact]
    public void CounterRejectsBadRangesAndAnExhaustedRange()
    {
        var panel = new PanelHarness(new object());
        // A range start of 0 is refused, and so is an end below the start. A DT path that does not
        // exist is refused before any folders are counted.
        Assert.Equal("Неверное начало диапазона ID", panel.Fails("host.getCounter", new { dtPath = panel.Dt, rangeStart = "0", rangeEnd = "9" }));
        Assert.Equal("Неверный конец диапазона ID", panel.Fails("host.getCounter", new { dtPath = panel.Dt, rangeStart = "5", rangeEnd = "4" }));
        Assert.StartsWith("Папка DT не найдена", panel.Fails("host.getCounter", new { dtPath = Path.Combine(panel.Root, "missing"), rangeStart = "1", rangeEnd = "2" }));

        // With folders 1 and 2 present, every ID in 1–2 is taken, so the range is exhausted.
        Directory.CreateDirectory(Path.Combine(panel.Dt, "1"));
        Directory.CreateDirectory(Path.Combine(panel.Dt, "2"));
        Assert.StartsWith("[RANGE_EXCEEDED]", panel.Fails("host.getCounter", new { dtPath = panel.Dt, rangeStart = "1", rangeEnd = "2" }));
    }

    [Fact]
    public void OperatorWritesCopiesIntoJr0AndResetsThem()
    {
        var panel = new PanelHarness(new object());
        // Job writes DT/42/42. The job's JR0 command starts with both counts at 1.
        string hpgl = panel.Job(42, "IN;IP0,0,1,1;PU0,0;PD10,0;PU;JR0,1,1;JE;");

        // The red count (3) goes in the first JR0 field and the cyan count (2) in the second,
        // which gives JR0,3,2.
        OperatorPatchResult patch = panel.Ok<OperatorPatchResult>("host.executeOperator",
            new { operatorId = "42", copiesCyan = "2", copiesRed = "3", dtPath = panel.Dt });
        Assert.Equal(hpgl, patch.HpglPath);
        Assert.Equal("IN;IP0,0,1,1;PU0,0;PD10,0;PU;JR0,3,2;JE;", File.ReadAllText(hpgl));

        // Resetting the operator puts the JR0 counts back to 1,1.
        OperatorPatchResult reset = panel.Ok<OperatorPatchResult>("host.resetActiveOperator", new { operatorId = "42", dtPath = panel.Dt });
        Assert.True(reset.Reset);
        Assert.Contains("JR0,1,1;", File.ReadAllText(hpgl));

        // ID 43 has no job folder. Resetting it is not an error: the command returns Skipped.
        OperatorPatchResult skipped = panel.Ok<OperatorPatchResult>("host.resetActiveOperator", new { operatorId = "43", dtPath = panel.Dt });
        Assert.True(skipped.Skipped);

        // The action log under the real user profile records each successful command with an "ok"
        // status.
        string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Переброска", "Master_panel_ID_Cut", "CorelDRAW", "PoC", "corel_panel_actions.log");
        Assert.Contains("host.executeOperator | ok", File.ReadAllText(log));
    }

    [Fact]
    public void OperatorRefusesBadInputMissingJobsAndJobsWithoutJr0()
    {
        var panel = new PanelHarness(new object());
        // This job has no JR0 command, so it cannot be edited.
        string hpgl = panel.Job(8, "IN;PU0,0;PD10,0;PU;JE;");

        // The checks run in this order: copy counts must be at least 1, the ID must be at least 1,
        // the job folder must exist, and the file must contain JR0.
        Assert.Equal("Количество копий: введите целое число >= 1",
            panel.Fails("host.executeOperator", new { operatorId = "8", copiesCyan = "0", copiesRed = "1", dtPath = panel.Dt }));
        Assert.Equal("Номер ID: введите целое число >= 1",
            panel.Fails("host.executeOperator", new { operatorId = "-8", copiesCyan = "1", copiesRed = "1", dtPath = panel.Dt }));
        Assert.Equal("ID не найден",
            panel.Fails("host.executeOperator", new { operatorId = "9", copiesCyan = "1", copiesRed = "1", dtPath = panel.Dt }));
        Assert.Equal("Отредактировать невозможно.",
            panel.Fails("host.executeOperator", new { operatorId = "8", copiesCyan = "1", copiesRed = "1", dtPath = panel.Dt }));
        // A refused edit leaves the HPGL file byte for byte unchanged.
        Assert.Equal("IN;PU0,0;PD10,0;PU;JE;", File.ReadAllText(hpgl));
    }
}
