/*
 * Keeps a per-character ledger of skill rewards skipped because the skill pool was empty, keyed by
 * an identity string. Documents are loaded lazily from the store into a case-insensitive cache
 * under one lock, with a load status kept per identity. A document that fails to load is not
 * cached, so each later call retries the load and logs again. Every receipt and every run reset is
 * saved synchronously before the call returns. ConfigureDefault or ConfigureStoreForTests must run
 * first; without a store, each uncached identity is marked Corrupted and counts zero receipts.
 */
using System;
using System.Collections.Generic;
using Burst2Flame;
using RoguelikeUnlimitedLevelProgression.Core;

namespace RoguelikeUnlimitedLevelProgression.Runtime;

// Servico do ledger: identidade canonica, cache por identidade e mutex.
// Escrita imediata e sincrona por evento.
internal static class LedgerService
{
    /// <summary>
    /// The same string as Plugin.PluginGuid, so receipts live in the config path under a folder
    /// named after the mod, then receipts.
    /// </summary>
    internal const string ModFolderName = "com.obberix.roguelikeunlimitedlevelprogression";
    private static ReceiptLedgerStore? _store;

    public static ReceiptLedgerStore? Store => _store;

    public static void ConfigureDefault(string configPath)
    {
        _store = new ReceiptLedgerStore(
            System.IO.Path.Combine(configPath, ModFolderName, "receipts"));
        Log.Info($"Ledger em {_store.Directory}");
    }

    // Teste injeta store em diretorio temporario.
    public static void ConfigureStoreForTests(ReceiptLedgerStore store)
    {
        _store = store;
        // The cache is cleared after the swap so that documents loaded from the previous store are
        // never served for the new one.
        ResetAll();
    }

    // Hook de teste/reset de sessao: limpa cache e status.
    public static void ResetAll()
    {
        lock (_gate)
        {
            _cache.Clear();
            _status.Clear();
        }
    }

    // ---------------------------------------------------------------
    // Resolucao da identidade: guid do save > guid do preset >
    // dono + nome do personagem.
    // ---------------------------------------------------------------
    public static string? IdentityOf(Character? c)
    {
        // Identity order, for example: a save file guid "abc" gives "abc"; otherwise preset guid
        // "p1" gives "preset-p1"; otherwise owner 7 with a null name gives "owner7-unknown". Each
        // step swallows its own exception and falls through to the next, so null comes back only
        // when the character is null or the last read throws.
        if (c == null) return null;
        try
        {
            CharacterSaveFile? f = c.CharacterSaveFile;
            if (f != null && !string.IsNullOrEmpty(f.Guid)) return f.Guid;
        }
        catch (System.Exception) { }
        try
        {
            if (!string.IsNullOrEmpty(c.CharacterPresetFileGuid))
                return "preset-" + c.CharacterPresetFileGuid;
        }
        catch (System.Exception) { }
        try { return "owner" + c.OwnerID + "-" + (c.CharacterName ?? "unknown"); }
        catch (System.Exception) { }
        return null;
    }

    /// <summary>
    /// This returns an empty string rather than null, so the result can be handed straight to Load
    /// and NewRun.
    /// </summary>
    public static string PresetGuidOf(Character? c)
    {
        if (c == null) return "";
        try { return c.CharacterPresetFileGuid ?? ""; }
        catch (System.Exception) { return ""; }
    }

    /// <summary>
    /// Callers must hold _gate, and every caller in this class does. A Missing file yields a new
    /// in-memory document that is cached but not written until its first save.
    /// </summary>
    private static LedgerDocument? EnsureLoaded(string guid, string presetGuid)
    {
        if (_cache.TryGetValue(guid, out LedgerDocument? cached)) return cached;
        if (_store == null)
        {
            // With no store there is nothing to load from, so the identity is marked Corrupted and
            // callers refuse to record.
            _status[guid] = LedgerLoadStatus.Corrupted;
            return null;
        }
        var st = _store.Load(guid, presetGuid, out LedgerDocument? doc, out string? err);
        switch (st)
        {
            case LedgerLoadStatus.Missing:
                doc = ReceiptLedgerStore.NewRun(guid, presetGuid);
                _cache[guid] = doc;
                _status[guid] = LedgerLoadStatus.Missing;
                if (PluginState.Verbose) Log.Info($"Ledger novo para {guid} (run {doc.RunId})");
                return doc;
            case LedgerLoadStatus.Ok:
                _cache[guid] = doc!;
                _status[guid] = LedgerLoadStatus.Ok;
                return doc!;
            // Any other status is recorded but not cached, which is why the next call loads the
            // file again.
            default:
                _status[guid] = st;
                Log.Error($"Ledger de {guid} nao utilizavel ({st}): {err} - a recompensa NAO sera consumida nem convertida em recibo");
                return null;
        }
    }

    /// <summary>
    /// A null or never-seen identity reads as Missing, the same as a ledger that simply has no file
    /// yet.
    /// </summary>
    public static LedgerLoadStatus StatusOf(string? guid)
        => guid != null && _status.TryGetValue(guid, out LedgerLoadStatus st)
            ? st
            : LedgerLoadStatus.Missing;

    // ---------------------------------------------------------------
    // Contagem de recibos de skill pulada.
    // ---------------------------------------------------------------
    public static int ReceiptCount(Character? c)
        => ReceiptCountByGuid(IdentityOf(c), PresetGuidOf(c));

    public static int ReceiptCountByGuid(string? guid, string presetGuid)
    {
        // Without an identity the count is zero and no document is created.
        if (guid == null) return 0;
        lock (_gate)
        {
            LedgerDocument? doc = EnsureLoaded(guid, presetGuid);
            return doc == null ? 0 : doc.SkippedSkillCount;
        }
    }

    // ---------------------------------------------------------------
    // Registra um recibo de skill pulada (pool de skills vazio) e grava
    // imediatamente. `earnedLevel` e o nivel em que a recompensa foi ganha.
    // ---------------------------------------------------------------
    public static bool TryRecordSkippedSkill(Character? c, int earnedLevel, out string? error)
        => TryRecordSkippedSkillByGuid(IdentityOf(c), PresetGuidOf(c), earnedLevel, out error);

    public static bool TryRecordSkippedSkillByGuid(string? guid, string presetGuid,
                                                   int earnedLevel, out string? error)
    {
        error = null;
        if (guid == null) { error = "identidade do personagem indisponivel"; return false; }
        lock (_gate)
        {
            LedgerDocument? doc = EnsureLoaded(guid, presetGuid);
            if (doc == null)
            {
                error = $"ledger nao utilizavel ({StatusOf(guid)})";
                return false;
            }
            // The ordinal comes from the document itself. When AddReceipt declines it, nothing is
            // saved and the call still reports success.
            int ordinal = doc.NextOrdinal();
            if (!doc.AddReceipt(ordinal, earnedLevel, ReceiptReasons.EmptySkillPool)) return true;
            try
            {
                // The receipt only counts as recorded once this save returns. The status then
                // becomes Ok, even for a document that started as Missing.
                _store!.Save(doc);
                _status[guid] = LedgerLoadStatus.Ok;
            }
            catch (LedgerWriteException e)
            {
                // Falhou a gravacao: desfaz a adicao em memoria para que um disco
                // restabelecido nao injete um recibo sem correspondencia.
                doc.SkippedSkillReceipts.RemoveAll(r => r.Ordinal == ordinal);
                // Only LedgerWriteException is handled here. Removing the entry by its ordinal
                // brings the in-memory count back in line with what was last written.
                error = $"falha ao gravar o recibo: {e.Message}";
                Log.Error($"Recibo de skill nao gravado para {guid}: {error}");
                return false;
            }
            Log.Info($"Recibo de skill registrado: guid={guid} ordinal={ordinal} nivel={earnedLevel} motivo={ReceiptReasons.EmptySkillPool} (S={doc.SkippedSkillCount})");
            return true;
        }
    }

    // ---------------------------------------------------------------
    // Sincronizacao com preset bem-sucedida: a recriacao consentida pelo
    // jogador e tratada como run nova; o ledger e resetado e gravado.
    // ---------------------------------------------------------------
    public static void OnPresetSyncSuccess(Character? c, string? presetGuid)
    {
        if (c == null) return;
        OnPresetSyncSuccessByGuid(IdentityOf(c), presetGuid);
    }

    /// <summary>
    /// Without a preset guid or a store the ledger is left as it is. An unusable ledger is
    /// replaced by a fresh document, and any earlier receipts are dropped.
    /// </summary>
    public static void OnPresetSyncSuccessByGuid(string? guid, string? presetGuid)
    {
        // The preset is checked before the identity, so a sync without a preset never touches any
        // ledger.
        if (string.IsNullOrEmpty(presetGuid))
        {
            Log.Warn("SyncCharacterToPreset sem preset valido: ledger NAO foi resetado");
            return;
        }
        if (guid == null) return;
        if (_store == null) { Log.Error($"Ledger sem armazenamento: run de {guid} NAO resetada"); return; }
        lock (_gate)
        {
            LedgerDocument? existing = EnsureLoaded(guid, presetGuid!);
            LedgerDocument doc;
            if (existing == null)
            {
                // Caching the fresh document here means later calls use it instead of retrying the
                // broken file, even if the save below fails.
                doc = ReceiptLedgerStore.NewRun(guid, presetGuid!);
                _cache[guid] = doc;
                Log.Warn($"Ledger de {guid} estava {StatusOf(guid)}; criando documento novo para a run");
            }
            else
            {
                // The existing cached document is reset in place under the new preset guid, so
                // every holder of that instance sees the new run.
                ReceiptLedgerStore.StartNewRun(doc = existing, presetGuid!);
            }
            try
            {
                _store!.Save(doc);
                _status[guid] = LedgerLoadStatus.Ok;
                Log.Info($"Run resetada para {guid} (run {doc.RunId})");
            }
            catch (LedgerWriteException e)
            {
                // A failed save is only logged. The reset document stays cached, so this session
                // counts from the new run while the file may still hold the earlier one.
                Log.Error($"Falha ao gravar a run resetada de {guid}: {e.Message}");
            }
        }
    }

    /// <summary>
    /// _gate guards both dictionaries. Identities compare case-insensitively, so "ABC" and "abc"
    /// share one document and one status.
    /// </summary>
    private static readonly object _gate = new();
    private static readonly Dictionary<string, LedgerDocument> _cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, LedgerLoadStatus> _status = new(StringComparer.OrdinalIgnoreCase);
}
