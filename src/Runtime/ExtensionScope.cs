namespace RoguelikeUnlimitedLevelProgression.Runtime;

// Escopo de extensao POR PERSONAGEM, com estado thread-static e Push/Pop
// tolerante a desequilibrio. Centraliza a decisao de alvo.
internal static class ExtensionScope
{
    [System.ThreadStatic] private static int _depth;
    [System.ThreadStatic] private static Character? _owner;

    public static bool Active => _depth > 0;
    public static Character? Owner => _owner;
    public static int Depth => _depth;

    // Decisao de alvo em fonte unica: mod ligado + personagem nao-IA +
    // personagem roguelike + modo roguelike + singleplayer.
    public static bool AppliesTo(Character? c)
    {
        if (!TryGetSession(c, out bool networked)) return false;
        if (networked) return Log.Refuse("escopo", "multiplayer efetivo=True");
        return true;
    }

    /// <summary>
    /// The same checks as AppliesTo up to the network: false, with the refusal logged, when the
    /// character is outside the extension or the session is undetermined; otherwise true, with
    /// <paramref name="networked"/> telling that a networked session is being played.
    /// </summary>
    public static bool TryGetSession(Character? c, out bool networked)
    {
        networked = false;
        if (c == null) return Log.Refuse("escopo", "character=null");
        try
        {
            if (!PluginState.Enabled) return Log.Refuse("escopo", "General.Enabled=False");
            if (c.IsAI) return Log.Refuse("escopo", "IsAI=True");
            if (!c.IsRoguelikeCharacter) return Log.Refuse("escopo", "IsRoguelikeCharacter=False");
        }
        catch (System.Exception e)
        {
            return Log.Refuse("escopo", $"leitura do personagem falhou: {e.GetType().Name}: {e.Message}");
        }
        if (!GameState.IsRoguelikeMode()) return Log.Refuse("escopo", "modo roguelike=False");
        if (!GameState.TryGetMultiplayer(out networked)) return Log.Refuse("escopo", "rede indeterminada");
        return true;
    }

    // Incremento incondicional para todo personagem nao nulo, mesmo que a
    // decisao de alvo recuse a extensao; o Pop correspondente mantem o par.
    public static bool Push(Character? c)
    {
        if (c == null) return Log.Refuse("escopo.Push", "character=null");
        if (_depth == 0) _owner = c;
        _depth++;
        return true;
    }

    /// <summary>
    /// A Pop with nothing open is ignored, so an extra Pop cannot drive the depth below zero.
    /// </summary>
    public static void Pop()
    {
        if (_depth <= 0) return;
        _depth--;
        if (_depth == 0) _owner = null;
    }

    // Retorna o dono apenas quando o escopo esta ativo E o dono e alvo valido;
    // qualquer outro caso cai no comportamento vanilla.
    public static Character? CurrentExtended()
    {
        if (_depth <= 0)
        {
            Log.Refuse("escopo.CurrentExtended", "escopo inativo");
            return null;
        }
        Character? c = _owner;
        if (c == null)
        {
            Log.Refuse("escopo.CurrentExtended", "owner=null");
            return null;
        }
        if (!AppliesTo(c)) return null;        // AppliesTo ja registrou a recusa
        return c;
    }

    // Hook do harness: isola testes do estado acumulado por thread.
    public static void ResetForTests()
    {
        _depth = 0;
        _owner = null;
    }
}
