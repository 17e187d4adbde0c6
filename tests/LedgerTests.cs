/*
 * Covers the skipped-skill receipt ledger. A won battle above level 20 with nothing left to learn
 * is recorded in a per-save JSON file instead of opening a reward window, and that file is read
 * back after a reset. Other tests check that a corrupt file blocks the receipt and stays
 * untouched, and that a preset sync starts a new run only when a preset is given. The rest cover
 * how parse and load tell bad documents apart, that a refused write leaves no receipt, and how
 * save GUIDs become file names.
 */
using System.IO;
using RoguelikeUnlimitedLevelProgression.Core;
using RoguelikeUnlimitedLevelProgression.Runtime;
using Xunit;

namespace Tests;

public class LedgerTests
{
    /// <summary>
    /// Learns the three level-20 skills, which empties the skill pool under the default reward
    /// query level of 20.
    /// </summary>
    private static Character WithEveryTwentySkill(Host host, string name, float level)
    {
        Character c = host.Load(name, level);
        c.LearnedSkills.AddRange(new[] { "Golpe nv20", "Escudo nv20", "Foco nv20" });
        return c;
    }

    [Fact]
    public void EmptySkillPoolAboveTwenty_RecordsADurableReceipt_AndNoLongerAsksForTheReward()
    {
        using var host = new Host();
        Character ana = WithEveryTwentySkill(host, "Ana", 23);

        host.Battle(victory: true);

        // Ana goes from 23 to 24, so the receipt carries earned_level 24; the pending reward count
        // drops to 0 and no window is left open.
        string json = File.ReadAllText(host.ReceiptFile("save-Ana"));
        Assert.Contains("\"earned_level\": 24", json);
        Assert.Contains("\"reason\": \"empty_skill_pool\"", json);
        Assert.DoesNotContain(ana, RoguelikeManager.instance!.OpenWindows.Keys);
        Assert.Equal(0, RoguelikeManager.instance.GetRoguelikeLevelsNeededCount(ana));

        // ReceiptCount can only return 1 here by reloading the receipt from the file written
        // above.
        LedgerService.ResetAll();   // as a second start: read back from the file
        Assert.Equal(1, LedgerService.ReceiptCount(ana));
    }

    [Fact]
    public void UnusableLedger_ConsumesNothing_AndLeavesTheWindowOpen()
    {
        using var host = new Host();
        // The receipt file is filled with non-JSON text before the character loads, so the ledger
        // parses as Corrupted.
        Directory.CreateDirectory(Path.GetDirectoryName(host.ReceiptFile("save-Ana"))!);
        File.WriteAllText(host.ReceiptFile("save-Ana"), "lixo");
        Character ana = WithEveryTwentySkill(host, "Ana", 23);

        host.Battle(victory: true);

        // With the ledger unusable the reward stays owed: the window remains open, one level is
        // still pending, and the file keeps its content.
        Assert.Contains(ana, RoguelikeManager.instance!.OpenWindows.Keys);
        Assert.Equal(1, RoguelikeManager.instance.GetRoguelikeLevelsNeededCount(ana));
        Assert.Contains("Ledger de save-Ana nao utilizavel (Corrupted)", host.Output);
        Assert.Equal("lixo", File.ReadAllText(host.ReceiptFile("save-Ana")));
    }

    [Fact]
    public void PresetSync_StartsANewRun_ButNotWithoutAPreset()
    {
        using var host = new Host();
        Character ana = host.Load("Ana", 24);
        Assert.True(LedgerService.TryRecordSkippedSkill(ana, 24, out _));
        string before = File.ReadAllText(host.ReceiptFile("save-Ana"));

        // An empty preset leaves the file exactly as it was.
        ana.SyncCharacterToPreset("");
        Assert.Equal(before, File.ReadAllText(host.ReceiptFile("save-Ana")));
        Assert.Contains("SyncCharacterToPreset sem preset valido: ledger NAO foi resetado", host.Output);

        // A real preset replaces the run: the document gets a new RunId, no receipts, and the
        // preset recorded.
        ana.SyncCharacterToPreset("preset-1");
        Assert.Equal(LedgerParseStatus.Ok, LedgerDocument.Parse(before, out LedgerDocument old, out _));
        Assert.Equal(LedgerParseStatus.Ok, LedgerDocument.Parse(File.ReadAllText(host.ReceiptFile("save-Ana")), out LedgerDocument now, out _));
        Assert.NotEqual(old.RunId, now.RunId);
        Assert.Equal(0, now.SkippedSkillCount);
        Assert.Equal("preset-1", now.PresetGuid);
    }

    [Fact]
    public void Parse_AndLoad_TellCorruptForeignAndMismatchedDocuments()
    {
        // A JSON array and an object with only schema_version are both Corrupted, while an unknown
        // version is UnsupportedSchema and the error names it.
        Assert.Equal(LedgerParseStatus.Corrupted, LedgerDocument.Parse("[1, 2]", out _, out _));
        Assert.Equal(LedgerParseStatus.Corrupted, LedgerDocument.Parse("{\"schema_version\": 1}", out _, out _));
        Assert.Equal(LedgerParseStatus.UnsupportedSchema, LedgerDocument.Parse("{\"schema_version\": 2}", out _, out string error));
        Assert.Contains("schema_version 2", error);

        string dir = Directory.CreateTempSubdirectory("rulp-store-").FullName;
        try
        {
            var store = new ReceiptLedgerStore(dir);
            LedgerDocument doc = ReceiptLedgerStore.NewRun("a/b", "p1");
            // Receipts are unique by ordinal and by earned level: a second receipt for level 24 is
            // refused under a new ordinal, and ordinal 1 is refused at level 25.
            Assert.True(doc.AddReceipt(doc.NextOrdinal(), 24, ReceiptReasons.EmptySkillPool));
            Assert.False(doc.AddReceipt(2, 24, ReceiptReasons.EmptySkillPool));
            Assert.False(doc.AddReceipt(1, 25, ReceiptReasons.EmptySkillPool));
            store.Save(doc);

            Assert.Equal(LedgerLoadStatus.Ok, store.Load("a/b", "p1", out LedgerDocument back, out _));
            Assert.Equal(24, back.SkippedSkillReceipts[0].EarnedLevel);
            // Load checks the stored identity, so the same GUID with a different preset is a
            // mismatch.
            Assert.Equal(LedgerLoadStatus.IdentityMismatch, store.Load("a/b", "p2", out _, out _));
            // "a.b" shares the file name with "a/b" but not the identity.
            Assert.Equal(LedgerLoadStatus.IdentityMismatch, store.Load("a.b", "", out _, out error));
            Assert.Equal("character_guid divergente", error);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void RefusedWrite_RollsTheReceiptBack()
    {
        string file = Path.GetTempFileName();
        try
        {
            // The store folder lies under a regular file, so the directory can't be created and
            // every save fails.
            LedgerService.ConfigureStoreForTests(new ReceiptLedgerStore(Path.Combine(file, "receipts")));

            Assert.False(LedgerService.TryRecordSkippedSkillByGuid("save-Ana", "", 24, out string error));
            Assert.StartsWith("falha ao gravar o recibo", error);
            // The failed save leaves the count at 0, so the receipt that was added in memory was
            // undone.
            Assert.Equal(0, LedgerService.ReceiptCountByGuid("save-Ana", ""));
        }
        finally
        {
            File.Delete(file);
            // The test store is cleared in finally so it does not stay configured for later tests.
            LedgerService.ConfigureStoreForTests(null);
        }
    }

    [Fact]
    public void SafeName_KeepsEveryLedgerInsideItsFolder()
    {
        // Dots and slashes become underscores, so "../etc/passwd" keeps no path parts and both
        // "a/b" and "a.b" map to "a_b". Null becomes "unknown", and letters, digits, '-' and '_'
        // are kept.
        Assert.Equal("___etc_passwd", ReceiptLedgerStore.SafeName("../etc/passwd"));
        Assert.Equal("unknown", ReceiptLedgerStore.SafeName(null));
        Assert.Equal("save-Ana_1", ReceiptLedgerStore.SafeName("save-Ana_1"));
    }
}
