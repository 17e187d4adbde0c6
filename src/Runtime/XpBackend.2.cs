using System;
using UnityEngine;
using RoguelikeUnlimitedLevelProgression.Core;

namespace RoguelikeUnlimitedLevelProgression.Runtime
{
    // Ligação com o código do jogo (Character.GetExperienceFloorForLevel). Inicializa uma vez,
    // a partir do jogo carregado, os dois números da reta que governam a conversão.
    //
    // Os métodos `Try...` devolvem false (nunca valor inventado) quando o backend não está
    // pronto, quando o nível não é estendido ou quando o resultado é não finito.
    //
    // Inicialização tardia: o backend só é sondado em EnsureReady, e a sondagem é tentada de
    // novo em chamadas posteriores até ter sucesso. Durante a sondagem a flag Suppressed
    // (por thread) fica ligada.

    internal static class XpBackend
    {
        /// <summary>
        /// Per-thread flag, so suppression during the probe only affects the thread that is
        /// probing.
        /// </summary>
        [ThreadStatic]
        private static bool _suppressed;

        public static bool Ready { get; private set; }
        public static double Floor20 { get; private set; }
        public static double Transition20 { get; private set; }
        public static int SafetyBound { get; private set; }
        public static int PointsPerLevel { get; private set; }
        public static string LastError { get; private set; }
        public static string BoundFormula { get; private set; }

        public static bool Suppressed { get { return _suppressed; } }

        /// <summary>
        /// Nível até o qual as consultas de recompensa são permitidas.
        /// </summary>
        public static int CapLevelForQueries()
        {
            return PluginState.RewardQueryLevel;
        }

        // ------------------------------------------------------------------
        // Inicialização tardia + blindagem de flags
        // ------------------------------------------------------------------

        public static bool EnsureReady()
        {
            if (Ready) return true;
            try
            {
                // Suppression is set just before the two game calls and cleared in finally, so it
                // is off again even if they throw.
                _suppressed = true;
                float f20, f21;
                try
                {
                    f20 = Character.GetExperienceFloorForLevel(20);
                    f21 = Character.GetExperienceFloorForLevel(21);
                }
                finally { _suppressed = false; }

                double d20 = (double)f20;
                // The curve is a straight line from level 20: F20 plus the fixed step D20 = F21 -
                // F20 for each level. For example, F20=1000 and F21=1100 give D20=100.
                double m = (double)f21 - (double)f20;
                if (!XpCurve.CurveUsable(d20, m))
                {
                    LastError = "parametros vanilla invalidos: F20=" + f20.ToString("R") + " F21=" + f21.ToString("R")
                        + " D20=" + m.ToString("R") + " (exigidos: finitos, D20>0, F21>F20)";
                    Log.WarnOnce("XP estendido indisponivel: " + LastError);
                    return false;
                }

                Floor20 = d20;
                Transition20 = m;
                // PointsPerLevel is read once, in the same probe; it must be set before
                // SafetyBound because the bound depends on it.
                PointsPerLevel = DefaultPointsPerLevel();
                SafetyBound = XpCurve.SafetyBoundLevel(d20, m, PointsPerLevel);
                BoundFormula = "min(20+floor((1e30-F20)/D20), 1+2^24/pontosPorNivel, 1+(int.MaxValue-2)/pontosPorNivel)"
                    + " com F20=" + d20.ToString("R") + " D20=" + m.ToString("R")
                    + " pontosPorNivel=" + PointsPerLevel.ToString()
                    + " => " + SafetyBound.ToString();
                // Ready is set last, so the Try methods never see partly set parameters.
                Ready = true;

                Log.InfoOnce("XP estendido pronto: F20=" + d20.ToString("R") + " D20=" + m.ToString("R")
                    + " teto de representacao=" + SafetyBound.ToString());
                Log.Info("Formula do teto de representacao: " + BoundFormula);
                return true;
            }
            catch (Exception ex)
            {
                // The flag is cleared again here in case the exception happened outside the inner
                // finally.
                _suppressed = false;
                LastError = ex.GetType().Name + ": " + ex.Message;
                Log.WarnOnce("XP estendido indisponivel: " + LastError);
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Parâmetros por personagem (Character.get_Item, chave real do runtime)
        // ------------------------------------------------------------------

        private static int DefaultPointsPerLevel()
        {
            int ppl = 0;
            try
            {
                GameState.Settings();
                var gsm = GlobalSettingsManager.instance;
                if (gsm != null && gsm.globalSettings != null) ppl = gsm.globalSettings.NumStatsPerNewLevel;
            }
            catch (Exception) { ppl = 0; }
            // Zero, negative or unreadable settings fall back to 1 point per level.
            if (ppl <= 0) ppl = 1;
            return ppl;
        }

        /// <summary>
        /// NumStatsPerNewLevel (global, padrão 1) + AdditionalRoguelikeAttributesPointsPerLevel
        /// (por personagem, chave real do runtime).
        /// </summary>
        public static int PointsPerLevelFor(Character c)
        {
            int ppl = PointsPerLevel > 0 ? PointsPerLevel : 1;
            // Any failure reading the per-character key is ignored and the global value is used.
            try { if (c != null) ppl += (int)c["AdditionalRoguelikeAttributesPointsPerLevel"]; }
            catch (Exception) { }
            if (ppl <= 0) ppl = 1;
            return ppl;
        }

        // ------------------------------------------------------------------
        // Try* — devolvem false em qualquer falha; o chamador nunca recebe um valor inventado.
        // ------------------------------------------------------------------

        public static bool TryFloor(int level, out double value)
        {
            value = 0d;
            // Levels up to 20 belong to the game's own curve; this method only covers levels above
            // 20.
            if (!Ready || level <= 20) return false;
            value = XpCurve.Floor(Floor20, Transition20, level);
            return XpCurve.IsUsableNumber(value);
        }

        public static bool TryTransition(int level, out double value)
        {
            value = 0d;
            if (!Ready || level <= 20) return false;
            value = XpCurve.Transition(Transition20, level);
            return XpCurve.IsUsableNumber(value) && value > 0d;
        }

        public static bool TryLevelFromXp(float xp, out double level)
        {
            level = 0d;
            if (!Ready) return false;
            double x = xp;
            // XP below F20 is outside the extended line, so it returns false instead of giving a
            // level below 20.
            if (!XpCurve.IsUsableNumber(x) || x < Floor20) return false;
            level = XpCurve.LevelFromXp(Floor20, Transition20, x);
            return XpCurve.IsUsableNumber(level);
        }

        public static bool TryXpFromLevel(float level)
        {
            if (!Ready) return false;
            if (!XpCurve.IsUsableNumber((double)level) || level <= 20f) return false;
            // The level is split into a whole part and a fraction. For example, 22.5 gives F(22) +
            // 0.5*D20.
            int bucket = (int)Math.Floor((double)level);
            double frac = (double)level - bucket;
            double xp = XpCurve.Floor(Floor20, Transition20, bucket) + frac * Transition20;
            return XpCurve.IsUsableNumber(xp);
        }

        /// <summary>
        /// Unlike TryXpFromLevel, there are no checks here; it needs Ready and a level above 20
        /// from the caller.
        /// </summary>
        public static double XpFromLevel(float level)
        {
            int bucket = (int)Math.Floor((double)level);
            double frac = (double)level - bucket;
            return XpCurve.Floor(Floor20, Transition20, bucket) + frac * Transition20;
        }

        /// <summary>
        /// Check de representabilidade do próximo nível: F(L) e F(L+1) finitos, estritamente
        /// crescentes, e a reta inversa deve voltar ao mesmo nível.
        /// </summary>
        public static bool NextLevelRepresentable(int currentLevel, out string detail)
        {
            detail = null;
            if (!Ready) { detail = "backend nao pronto"; return false; }
            // The upper limit leaves room for next+1 without int overflow.
            if (currentLevel < 0 || currentLevel >= int.MaxValue - 2)
            { detail = "nivel atual fora de faixa: " + currentLevel.ToString(); return false; }

            int next = currentLevel + 1;
            double f;
            // A failed TryFloor only counts as an error above 20, because levels up to 20 are
            // always "not extended".
            if (!TryFloor(next, out f) && next > 20)
            { detail = "F(" + next.ToString() + ") nao finito"; return false; }
            double fNext;
            if (!TryFloor(next + 1, out fNext) && next + 1 > 20)
            { detail = "F(" + (next + 1).ToString() + ") nao finito"; return false; }
            if (next > 20 && !(fNext > f))
            { detail = "F(" + next.ToString() + ")=" + f.ToString("R") + " nao e estritamente menor que F("
                + (next + 1).ToString() + ")=" + fNext.ToString("R"); return false; }

            if (next > 20)
            {
                // Round trip: inverting F(next+1) must give the same whole level and be within
                // 1e-6 of it, otherwise float precision can no longer tell the levels apart.
                double inv = XpCurve.LevelFromXp(Floor20, Transition20, fNext);
                int invIdx = XpCurve.LevelIndexFromXp(Floor20, Transition20, fNext);
                if (invIdx != next + 1)
                { detail = "inversa de F(" + (next + 1).ToString() + ") devolveu " + invIdx.ToString(); return false; }
                if (System.Math.Abs(inv - (next + 1)) > 1e-6)
                { detail = "inversa analitica imprecisa em L=" + (next + 1).ToString() + ": " + inv.ToString("R"); return false; }
            }
            return true;
        }

        public static bool StatBudgetOk(int nextLevel, int pointsPerLevel, out string detail)
        {
            detail = null;
            if (nextLevel < 1) { detail = "nivel invalido"; return false; }
            // Total points over levels 2..next are worked out in long to avoid overflow. For
            // example, next=11 with 3 points per level gives 30.
            long total = (long)(nextLevel - 1) * (long)pointsPerLevel;
            if (total > int.MaxValue - 2)
            { detail = "soma de pontos excede int32: " + total.ToString(); return false; }
            // Above 2^24 a float can no longer hold every integer exactly.
            if (total > 16777216L)
            { detail = "soma de pontos excede o inteiro exato de float (2^24): " + total.ToString(); return false; }
            return true;
        }

        // ------------------------------------------------------------------
        // Testes (objetos isolados, sem patch nem caminho real do jogo)
        // ------------------------------------------------------------------

        public static void ResetForTests()
        {
            Ready = false; Floor20 = 0d; Transition20 = 0d; SafetyBound = 0;
            PointsPerLevel = 0; LastError = null; BoundFormula = null; _suppressed = false;
        }

        /// <summary>
        /// Prepara o backend SEM tocar no jogo. Devolve false — e mantém o backend
        /// indisponível — quando os parâmetros violam CurveUsable.
        /// </summary>
        public static bool PrimeForTests(double floor20, double transition, int pointsPerLevel)
        {
            // The reset runs first, so a rejected setup leaves the backend not Ready.
            ResetForTests();
            if (!XpCurve.CurveUsable(floor20, transition)) return false;
            Floor20 = floor20; Transition20 = transition;
            PointsPerLevel = pointsPerLevel > 0 ? pointsPerLevel : 1;
            SafetyBound = XpCurve.SafetyBoundLevel(floor20, transition, PointsPerLevel);
            Ready = true;
            return true;
        }
    }
}
