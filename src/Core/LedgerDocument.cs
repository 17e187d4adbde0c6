using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RoguelikeUnlimitedLevelProgression.Core;

/// <summary>
/// One skipped-skill receipt: the level-up reward it consumes, where it was earned and why.
/// </summary>
public sealed class SkippedSkillReceipt
{
    public int Ordinal { get; set; }
    public int EarnedLevel { get; set; }
    public string Reason { get; set; } = "";
}

/// <summary>
/// The per-character ledger kept beside the save, stored as JSON with snake_case names.
/// </summary>
public sealed class LedgerDocument
{
    public const int SupportedSchemaVersion = 1;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
    };

    [JsonRequired] public int SchemaVersion { get; set; }
    [JsonRequired] public string CharacterGuid { get; set; } = "";
    [JsonRequired] public string RunId { get; set; } = "";
    [JsonRequired] public string PresetGuid { get; set; } = "";
    [JsonRequired] public List<SkippedSkillReceipt> SkippedSkillReceipts { get; set; } = new();

    [JsonIgnore] public int SkippedSkillCount => SkippedSkillReceipts.Count;

    public int NextOrdinal()
    {
        int max = 0;
        foreach (var r in SkippedSkillReceipts) if (r.Ordinal > max) max = r.Ordinal;
        return max + 1;
    }

    /// <summary>
    /// Turned down, with nothing added, when the ordinal is already present or the level already
    /// has a receipt, so one reward is consumed once.
    /// </summary>
    public bool AddReceipt(int ordinal, int earnedLevel, string reason)
    {
        if (SkippedSkillReceipts.Exists(r => r.Ordinal == ordinal || r.EarnedLevel == earnedLevel)) return false;
        SkippedSkillReceipts.Add(new SkippedSkillReceipt { Ordinal = ordinal, EarnedLevel = earnedLevel, Reason = reason });
        return true;
    }

    public string Serialize() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// The schema version is read first, so a document of another version is UnsupportedSchema
    /// whatever else it holds; anything that is not a complete version-1 document is Corrupted.
    /// </summary>
    public static LedgerParseStatus Parse(string json, out LedgerDocument? doc, out string? error)
    {
        doc = null;
        error = null;
        try
        {
            using JsonDocument parsed = JsonDocument.Parse(json);
            JsonElement root = parsed.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("schema_version", out JsonElement version)
                || version.ValueKind != JsonValueKind.Number)
            {
                error = "schema_version ausente";
                return LedgerParseStatus.Corrupted;
            }
            if (!version.TryGetInt32(out int schema) || schema != SupportedSchemaVersion)
            {
                error = "schema_version " + version.GetRawText() + " nao suportado";
                return LedgerParseStatus.UnsupportedSchema;
            }
            doc = root.Deserialize<LedgerDocument>(Json);
        }
        catch (JsonException e)
        {
            error = "json invalido: " + e.Message;
            return LedgerParseStatus.Corrupted;
        }
        if (doc == null || doc.CharacterGuid == null || doc.RunId == null || doc.PresetGuid == null
            || doc.SkippedSkillReceipts == null || doc.SkippedSkillReceipts.Contains(null!))
        {
            doc = null;
            error = "campos obrigatorios nulos";
            return LedgerParseStatus.Corrupted;
        }
        return LedgerParseStatus.Ok;
    }
}
