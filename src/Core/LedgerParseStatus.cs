/*
 * Lists ledger parse outcomes; Ok is zero, so it is the default value.
 */
namespace RoguelikeUnlimitedLevelProgression.Core;

public enum LedgerParseStatus
{
    Ok,
    Corrupted,
    UnsupportedSchema,
    IdentityMismatch
}
