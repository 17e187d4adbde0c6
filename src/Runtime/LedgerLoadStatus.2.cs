using BepInEx;
using RoguelikeUnlimitedLevelProgression.Core;

namespace RoguelikeUnlimitedLevelProgression.Runtime;

public enum LedgerLoadStatus
{
    /// <summary>
    /// Missing is distinct from Corrupted: no ledger exists yet, which is not a failure.
    /// </summary>
    Missing,
    Ok,
    Corrupted,
    UnsupportedSchema,
    IdentityMismatch,
    WriteFailure
}
