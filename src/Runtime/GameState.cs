using Burst2Flame;

namespace RoguelikeUnlimitedLevelProgression.Runtime;

// Acesso ao estado de sessao do jogo: rede, modo roguelike e settings.
internal static class GameState
{
    // Null ou falha de leitura significa "rede indisponivel/indeterminada",
    // nunca "single player confirmado". Fail-closed: trata como multiplayer
    // indeterminado (false), e os chamadores caem no caminho vanilla.
    private static bool UnknownNetwork(string reason)
    {
        Log.Refuse("rede", $"{reason}; multiplayer efetivo=True (fail-closed)");
        return false;
    }

    /// <summary>
    /// Returns true on every unknown path, so any null in the Instance to NetworkManager to Root
    /// chain sends the caller down the vanilla path.
    /// </summary>
    public static bool IsMultiplayer()
    {
        if (!TryGetMultiplayer(out bool mp)) return true;
        if (mp) Log.Refuse("rede", "Root.PlayingMultiplayer=True");
        return mp;
    }

    /// <summary>
    /// Reads Root.PlayingMultiplayer through the same chain. False when a link is null or the read
    /// throws: the session is undetermined and the refusal is logged as in IsMultiplayer.
    /// </summary>
    public static bool TryGetMultiplayer(out bool multiplayer)
    {
        // An undetermined session stays multiplayer.
        multiplayer = true;
        try
        {
            NetworkingManager? mgr = NetworkingManager.Instance;
            if (mgr == null) return UnknownNetwork("NetworkingManager.Instance=null");
            NetworkManager? net = mgr.NetworkManager;
            if (net == null) return UnknownNetwork("NetworkManager=null");
            // The Root is read through the Observer<Root> view of the NetworkManager.
            Root? root = ((Burst2Flame.Observable.Observer<Root>)net).Root;
            if (root == null) return UnknownNetwork("Root=null");
            multiplayer = root.PlayingMultiplayer;
            Log.InfoOnce($"estado de rede: Root.PlayingMultiplayer={multiplayer}");
            return true;
        }
        catch (System.Exception e)
        {
            return UnknownNetwork($"leitura indisponivel: {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>
    /// Unlike the network check this one fails the other way: any null or exception gives false,
    /// which also means "not extended".
    /// </summary>
    public static bool IsRoguelikeMode()
    {
        try
        {
            Game? g = Game.Instance;
            if (g == null) return Log.Refuse("modo", "Game.Instance=null");
            bool active = g.RoguelikeModeActive;
            Log.InfoOnce($"estado de modo: Game.RoguelikeModeActive={active}");
            if (!active) Log.Refuse("modo", "Game.RoguelikeModeActive=False");
            return active;
        }
        catch (System.Exception e)
        {
            return Log.Refuse("modo", $"leitura indisponivel: {e.GetType().Name}: {e.Message}");
        }
    }

    // GlobalSettingsManager.instance e um campo estatico simples.
    public static RoguelikeSettings? Settings()
    {
        try
        {
            GlobalSettingsManager? gsm = GlobalSettingsManager.instance;
            if (gsm == null)
            {
                Log.Refuse("settings", "GlobalSettingsManager.instance=null; usando fallback vanilla");
                return null;
            }
            RoguelikeSettings? s = gsm.roguelikeManager;
            if (s == null)
                Log.Refuse("settings", "roguelikeManager=null; usando fallback vanilla");
            return s;
        }
        catch (System.Exception e)
        {
            Log.Refuse("settings", $"leitura indisponivel: {e.GetType().Name}: {e.Message}");
            return null;
        }
    }
}
