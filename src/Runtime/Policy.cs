using RoguelikeUnlimitedLevelProgression.Core;

namespace RoguelikeUnlimitedLevelProgression.Runtime;

// Fonte unica de decisao "pode avancar de nivel" e "nivel maximo efetivo".
// Fail seguro recusa e registra com o motivo nomeado.
public static class Policy
{
    // PostfixCanLevelUp substitui o retorno: a decisao com motivo definido em
    // PolicyCore e a unica fonte de verdade do mod.
    public static bool CanAdvance(Character? character, RoguelikeSettings? settings)
    {
        // Registra, uma vez, a evidencia de que o hook esta vivo.
        PatchRegistryEvidence.FirstHook("Policy.CanAdvance");
        // 20 is used when settings are null or cannot be read, so the fallback comparison never
        // allows more than the vanilla level.
        int vanillaCap = XpCurve.VanillaCapLevel;
        try { if (settings != null) vanillaCap = settings.RoguelikeMaxLevel; }
        catch (System.Exception e)
        {
            Log.WarnOnce($"Policy.CanAdvance: settings indisponivel ({e.GetType().Name}); teto vanilla conhecido usado");
        }

        if (character == null)
        {
            // A recusa aparece como no-op seguro com motivo nomeado.
            DiagnoseUndecided("character=null");
            return false;
        }

        AdvanceInputs inputs;
        try { inputs = BuildInputs(character, vanillaCap); }
        catch (System.Exception e)
        {
            // Falha montando as entradas: comparacao vanilla pura (fail-closed).
            Log.Error($"Policy.CanAdvance: falha ao montar entradas ({e.GetType().Name}: {e.Message}); usando comparacao vanilla");
            DiagnoseUndecided($"falha ao montar entradas: {e.GetType().Name}");
            // For example, at level 20 with a cap of 20 this returns false.
            return Fallback(character, vanillaCap);
        }

        bool allow;
        AdvanceDenial denial;
        try { allow = PolicyCore.CanAdvance(in inputs, out denial); }
        catch (System.Exception e)
        {
            Log.Error($"Policy.CanAdvance: falha na decisao ({e.GetType().Name}: {e.Message}); usando comparacao vanilla");
            DiagnoseUndecided($"falha na decisao: {e.GetType().Name}");
            return Fallback(character, vanillaCap);
        }

        Diagnose(in inputs, denial, allow);
        return allow;
    }

    // Fail-closed: comparacao vanilla pura, nunca mais permissivo que o teto
    // legado efetivo.
    private static bool Fallback(Character character, int vanillaCap)
    {
        try { return character.Level < vanillaCap; }
        catch (System.Exception e)
        {
            // once is false here, so every failed read is logged again rather than only the first.
            return Log.Refuse("politica.Fallback", $"leitura do nivel falhou: {e.GetType().Name}", once: false);
        }
    }

    private static AdvanceInputs BuildInputs(Character character, int vanillaCap)
    {
        AdvanceInputs i = default;
        i.ModEnabled = PluginState.Enabled;
        i.IsAi = character.IsAI;
        i.IsRoguelikeCharacter = character.IsRoguelikeCharacter;
        // Leituras volateis de sessao: sempre sob demanda, nunca cacheadas.
        i.IsMultiplayer = GameState.IsMultiplayer();
        i.IsRoguelikeMode = GameState.IsRoguelikeMode();

        i.Level = character.Level;
        i.VanillaCap = vanillaCap;
        i.VoluntaryCap = PluginState.MaxLevelConfig;
        bool xpOk = XpBackend.EnsureReady();
        i.CurveUsable = xpOk;
        // When the curve is not ready, the representability and budget fields stay at their
        // default false.
        i.SafetyBound = xpOk ? XpBackend.SafetyBound : 0;
        if (xpOk)
        {
            i.NextLevelRepresentable = XpBackend.NextLevelRepresentable(i.Level, out _);
            int ppl = XpBackend.PointsPerLevelFor(character);
            // The budget is checked for the level about to be reached, Level+1, not for the
            // current one.
            i.StatBudgetOk = XpBackend.StatBudgetOk(i.Level + 1, ppl, out _);
        }
        // Alvos: evidencia de aplicacao completa pelo PatchRegistry. Avancar
        // de nivel e gameplay: exige o grupo INTEIRO.
        i.TargetsPresent = PluginState.GameplayGroupApplied;
        return i;
    }

    // O motivo mais recente fica sempre gravado (observavel sob demanda
    // sem Verbose); o log detalhado por chamada so e omitido para aceite Ok
    // sem Verbose.
    private static void Diagnose(in AdvanceInputs i, AdvanceDenial denial, bool allow)
    {
        PluginState.LastDenial = denial.ToString();

        // Only a plain Ok accept with Verbose off skips the detail line; every refusal is logged
        // on every call.
        if (allow && denial == AdvanceDenial.None && !PluginState.Verbose) return;
        Log.Info($"politica: allow={allow} motivo={denial} enabled={i.ModEnabled} nivel={i.Level} capVanilla={i.VanillaCap} " +
                 $"personagemRoguelike={i.IsRoguelikeCharacter} modoRoguelike={i.IsRoguelikeMode} " +
                 $"ia={i.IsAi} multiplayer={i.IsMultiplayer} alvos={i.TargetsPresent} " +
                 $"curva={i.CurveUsable} proximoRepresentavel={i.NextLevelRepresentable} orcamentoPontos={i.StatBudgetOk} " +
                 $"tetoVoluntario={i.VoluntaryCap} tetoRepresentacao={i.SafetyBound}");
    }

    // Registro do trilho de diagnostico para as saidas que NAO decidem nivel:
    // nunca silencioso.
    private static void DiagnoseUndecided(string reason)
    {
        PluginState.LastDenial = reason;
        Log.Refuse("politica", $"chamada sem decisao: {reason}", once: false);
    }

    /// <summary>
    /// The level a build-code import keeps: the declared one when BuildCodePolicyCore allows it,
    /// else null, the refusal logged, and the game's clamped level stays.
    /// </summary>
    public static double? BuildCodeLevelOverride(double declared, double assigned)
    {
        try
        {
            BuildCodeLevelInputs i = default;
            i.ModEnabled = PluginState.Enabled;
            i.TargetsPresent = PluginState.GameplayGroupApplied;
            i.CurveUsable = XpBackend.EnsureReady();
            i.NetworkKnown = GameState.TryGetMultiplayer(out bool multiplayer) && !multiplayer;
            i.IsRoguelikeMode = GameState.IsRoguelikeMode();
            i.VanillaCap = XpCurve.VanillaCapLevel;
            i.SafetyBound = i.CurveUsable ? XpBackend.SafetyBound : 0;
            i.VoluntaryCap = PluginState.MaxLevelConfig;
            i.BuildCodeLevel = declared;
            i.AssignedLevel = assigned;
            if (BuildCodePolicyCore.ShouldPreserve(in i, out BuildCodeDenial denial)) return declared;
            Log.Refuse("buildcode", $"nivel declarado {declared} nao preservado: {denial} (atribuido={assigned})", once: false);
            return null;
        }
        catch (System.Exception e)
        {
            Log.Refuse("buildcode", $"falha na decisao: {e.GetType().Name}: {e.Message}; clamp vanilla mantido", once: false);
            return null;
        }
    }

    // Ponto unico que troca o valor vanilla do nivel maximo pelo teto efetivo;
    // qualquer recusa ou falha mantem o valor vanilla.
    public static double EffectiveMaxLevel(Character? character, double vanillaValue)
    {
        if (character == null)
        {
            Log.Refuse("MaxLevel", "character=null");
            return vanillaValue;
        }
        try
        {
            // Guardas identicas ao caminho do comparador: AI, roguelike marker e enabled.
            if (character.IsAI)
            {
                Log.Refuse("MaxLevel", "IsAI=True");
                return vanillaValue;
            }
            if (!character.IsRoguelikeCharacter)
            {
                Log.Refuse("MaxLevel", "IsRoguelikeCharacter=False");
                return vanillaValue;
            }
            if (!PluginState.Enabled)
            {
                Log.Refuse("MaxLevel", "General.Enabled=False");
                return vanillaValue;
            }

            // Leitura de carga: CharacterSaveFile.ExperienceLevel enquanto o
            // personagem ainda nao esta carregado.
            bool isLoading = !character.IsLoaded;
            double saved = 0.0;
            if (isLoading)
            {
                CharacterSaveFile? sf = character.CharacterSaveFile;
                if (sf != null) saved = sf.ExperienceLevel;
            }

            if (!PluginState.GameplayGroupApplied) Log.Refuse("MaxLevel", "GameplayGroupApplied=False");
            // Any missing condition zeroes the voluntary and safety caps, which leaves only the
            // vanilla value with the load floor.
            bool attachReady = PluginState.GameplayGroupApplied && !GameState.IsMultiplayer() && XpBackend.EnsureReady();
            if (!attachReady) Log.Refuse("MaxLevel", "extensao indisponivel; usando teto vanilla com piso de carga");

            AdvanceInputs i = new AdvanceInputs
            {
                // Entradas neutras de politica; so o teto efetivo depende da
                // extensao estar disponivel.
                ModEnabled = PluginState.Enabled,
                IsAi = false,                  // guardas ja validadas acima
                IsRoguelikeCharacter = true,
                IsMultiplayer = false,         // multiplayer ja entra em attachReady
                IsRoguelikeMode = true,
                Level = character.Level,
                VanillaCap = XpCurve.VanillaCapLevel,
                VoluntaryCap = attachReady ? PluginState.MaxLevelConfig : 0,
                SafetyBound = attachReady ? XpBackend.SafetyBound : 0,
                VanillaMaxLevel = vanillaValue,
                IsLoading = isLoading,
                SavedLoadLevel = saved,
                CurveUsable = true,            // forca o CAMINHO do teto (nao vanilla)
                NextLevelRepresentable = true,
                StatBudgetOk = true,
                TargetsPresent = true,
            };

            double r = PolicyCore.EffectiveMaxLevel(in i);

            // Se o teto calculado nao for um numero utilizavel, cai no
            // comportamento vanilla.
            if (!XpCurve.IsUsableNumber(r))
            {
                Log.Refuse("MaxLevel", "teto calculado nao finito; mantendo vanilla");
                return vanillaValue;
            }
            return r;
        }
        catch (System.Exception e)
        {
            Log.WarnOnce($"EffectiveMaxLevel: falha ({e.GetType().Name}: {e.Message}); mantendo valor vanilla");
            return vanillaValue;
        }
    }
}
