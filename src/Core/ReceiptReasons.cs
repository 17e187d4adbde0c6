namespace RoguelikeUnlimitedLevelProgression.Core;

/// <summary>
/// Fixed skip-reason literals so a no-skill-pool level has a durable reason.
/// </summary>
public static class ReceiptReasons
{
    /// <summary>
    /// The value is stored as a reason, so changing it breaks matching of existing records.
    /// </summary>
    public const string EmptySkillPool = "empty_skill_pool";
}
