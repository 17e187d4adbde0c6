using System;
using RoguelikeUnlimitedLevelProgression.Core;

namespace RoguelikeUnlimitedLevelProgression.Runtime;

// Falha de escrita do ledger: o chamador entra em fail-closed para a
// recompensa afetada.
public sealed class LedgerWriteException : Exception
{
    public LedgerWriteException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
