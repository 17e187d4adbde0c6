namespace RoguelikeUnlimitedLevelProgression.Runtime
{
    /// <summary>
    /// Classifies a resident-ledger refresh outcome.
    /// </summary>
    public enum LedgerLoadStatus
    {
        /// <summary>
        /// Numbers differ from LedgerParseStatus by one, so a cast between them maps the wrong
        /// status.
        /// </summary>
        Missing = 0,
        Ok = 1,
        Corrupted = 2,
        UnsupportedSchema = 3,
        IdentityMismatch = 4,
        WriteFailure = 5,
    }
}
