namespace RoguelikeUnlimitedLevelProgression.Core
{
    /// <summary>Parse status of a vanilla <c>Ledger.json</c> document.</summary>
    public enum LedgerParseStatus
    {
        /// <summary>
        /// Ok is 0, so a default-initialized status reads as Ok.
        /// </summary>
        Ok = 0,
        Corrupted = 1,
        UnsupportedSchema = 2,
        IdentityMismatch = 3,
    }

    /// <summary>
    /// Reason strings a valid rewrite candidate may carry.
    /// </summary>
    public static class ReceiptReasons
    {
        public const string EmptySkillPool = "empty_skill_pool";
    }
}
