/*
 * Holds the extended XP curve above XpCurve.VanillaCapLevel. EnsureReady reads the game's
 * experience floors at the cap level and the level after it, with Suppressed set during the reads,
 * and checks them with XpCurve.CurveUsable. It then caches the floor, the transition, the points
 * per level and a safety bound in static properties. The Try methods evaluate XpCurve from those
 * cached values without calling the game again, and return false when the backend is not ready,
 * the input is outside its range or the result is unusable. NextLevelRepresentable and
 * StatBudgetOk decide whether one more level fits in double, int and exact float integers. The
 * test helpers set this state directly.
 */
using System;
using RoguelikeUnlimitedLevelProgression.Core;
using UnityEngine;

namespace RoguelikeUnlimitedLevelProgression.Runtime
{
    // Estado único da curva de XP estendida. Construído uma vez (EnsureReady) e
    // reutilizado em progressões arbitrariamente profundas.
    internal static class XpBackend
    {
        /// <summary>
        /// Ready becomes true only after every other property is assigned. From then on EnsureReady
        /// returns at once, so the game curve is sampled once unless ResetForTests clears it.
        /// </summary>
        public static bool Ready { get; private set; }
        public static double Floor20 { get; private set; }
        public static double Transition20 { get; private set; }
        public static int SafetyBound { get; private set; }
        public static int PointsPerLevel { get; private set; }
        public static string LastError { get; private set; }
        public static string BoundFormula { get; private set; }

        [ThreadStatic] private static bool _suppressed;

        // True enquanto Character.GetExperienceFloorForLevel deve ser lido sem os
        // postfixes. Por thread, para não vazar supressão entre threads.
        public static bool Suppressed { get { return _suppressed; } }

        public static int CapLevelForQueries()
        {
            return PluginState.RewardQueryLevel;
        }

        public static bool EnsureReady()
        {
            if (Ready) return true;
            try
            {
                // The flag is cleared in finally so that it cannot stay set if a floor read
                // throws. The outer catch clears it again.
                _suppressed = true;
                float f20, f21;
                try
                {
                    f20 = Character.GetExperienceFloorForLevel(XpCurve.VanillaCapLevel);
                    f21 = Character.GetExperienceFloorForLevel(XpCurve.VanillaCapLevel + 1);
                }
                finally { _suppressed = false; }

                double floor20 = f20;
                // The transition is computed in double from the two float floors. For example,
                // floors 1000 and 1100 give Transition20 = 100.
                double transition = f21 - floor20;
                if (!XpCurve.CurveUsable(floor20, transition))
                {
                    LastError = "parametros vanilla invalidos: F20=" + f20.ToString("R") +
                                " F21=" + f21.ToString("R") + " D20=" + transition.ToString("R") +
                                " (exigidos: finitos, D20>0, F21>F20)";
                    Log.WarnOnce("XP estendido indisponivel: " + LastError);
                    return false;
                }

                Floor20 = floor20;
                Transition20 = transition;
                // Assigned before SafetyBound because the bound depends on it.
                PointsPerLevel = DefaultPointsPerLevel();
                SafetyBound = XpCurve.SafetyBoundLevel(floor20, transition, PointsPerLevel);
                // This string is only logged. It describes the bound but plays no part in
                // computing it.
                BoundFormula = "min(20+floor((1e30-F20)/D20), 1+2^24/pontosPorNivel, 1+(int.MaxValue-2)/pontosPorNivel) com F20=" +
                    floor20.ToString("R") + " D20=" + transition.ToString("R") + " pontosPorNivel=" + PointsPerLevel.ToString() +
                    " => " + SafetyBound.ToString();
                Ready = true;
                Log.InfoOnce("XP estendido pronto: F20=" + floor20.ToString("R") + " D20=" + transition.ToString("R") +
                             " teto de representacao=" + SafetyBound.ToString());
                Log.Info("Formula do teto de representacao: " + BoundFormula);
                return true;
            }
            catch (Exception ex)
            {
                _suppressed = false;
                LastError = ex.GetType().Name + ": " + ex.Message;
                Log.WarnOnce("XP estendido indisponivel: " + LastError);
                return false;
            }
        }

        // Pontos por nível padrão das configurações globais; 1 quando indisponível.
        private static int DefaultPointsPerLevel()
        {
            int n = 0;
            try
            {
                GameState.Settings();
                var gsm = GlobalSettingsManager.instance;
                if (gsm != null && gsm.globalSettings != null)
                {
                    n = gsm.globalSettings.NumStatsPerNewLevel;
                }
            }
            catch (Exception) { n = 0; }
            // A missing setting, an exception or a zero or negative value all yield 1.
            if (n <= 0) n = 1;
            return n;
        }

        /// <summary>
        /// Adds the character's indexer value to the cached base, which is 1 before priming. Read
        /// errors are ignored, and the sum is kept at 1 or more. For example, base 3 with an extra
        /// of -5 gives -2, so 1 is returned.
        /// </summary>
        public static int PointsPerLevelFor(Character c)
        {
            int ppl = PointsPerLevel > 0 ? PointsPerLevel : 1;
            try
            {
                if ((object)c != null) ppl += (int)c["AdditionalRoguelikeAttributesPointsPerLevel"];
            }
            catch (Exception) { }
            if (ppl <= 0) return 1;
            return ppl;
        }

        // True apenas para nível inteiro > 20 com valor finito usável.
        public static bool TryFloor(int level, out double value)
        {
            value = 0.0;
            // Levels at or below the cap always return false with value 0.
            if (!Ready || level <= XpCurve.VanillaCapLevel) return false;
            value = XpCurve.Floor(Floor20, Transition20, level);
            return XpCurve.IsUsableNumber(value);
        }

        // Transição do nível inteiro > 20; true apenas com valor finito e positivo.
        public static bool TryTransition(int level, out double value)
        {
            value = 0.0;
            if (!Ready || level <= XpCurve.VanillaCapLevel) return false;
            value = XpCurve.Transition(Transition20, level);
            return XpCurve.IsUsableNumber(value) && value > 0.0;
        }

        // Inversa de F estendida de xp, nível retornado como double.
        public static bool TryLevelFromXp(float xp, out double level)
        {
            level = 0.0;
            if (!Ready) return false;
            double x = xp;
            // XP below Floor20 is refused, so the inverse is used only at or above the cap floor.
            if (!XpCurve.IsUsableNumber(x) || x < Floor20) return false;
            level = XpCurve.LevelFromXp(Floor20, Transition20, x);
            return XpCurve.IsUsableNumber(level);
        }

        // Forward estendida: F(floor(L)) + frac*D20.
        // NUNCA chama Character.GetExperienceFloorForLevel.
        public static bool TryXpFromLevel(float level)
        {
            // Reports only whether the extended value is usable; XpFromLevel returns the value
            // itself.
            if (!Ready) return false;
            if (!XpCurve.IsUsableNumber(level) || level <= XpCurve.VanillaCapLevel) return false;
            // The whole part selects the integer floor and the fraction scales one transition. For
            // example, level 22.5 gives F(22) + 0.5 * Transition20.
            int n = (int)Math.Floor(level);
            double frac = level - n;
            double v = XpCurve.Floor(Floor20, Transition20, n) + frac * Transition20;
            return XpCurve.IsUsableNumber(v);
        }

        // Versão que retorna o valor.
        public static double XpFromLevel(float level)
        {
            // Applies no Ready or range checks, so callers must first confirm the input with
            // TryXpFromLevel.
            int n = (int)Math.Floor(level);
            double frac = level - n;
            return XpCurve.Floor(Floor20, Transition20, n) + frac * Transition20;
        }

        // Próximo nível representável. Recusa quando F(L+1) ou F(L+2) sai
        // de double usável, quando F(L+1) não é estritamente menor que F(L+2) ou quando
        // a inversa em F(L+2) não devolve L+2 dentro de +/-1e-6.
        public static bool NextLevelRepresentable(int currentLevel, out string detail)
        {
            detail = null;
            if (!Ready)
            {
                detail = "backend nao pronto";
                return false;
            }
            // The limit keeps currentLevel + 2 from overflowing. currentLevel 2147483644 is
            // accepted, with next + 1 = 2147483646, while 2147483645 is refused.
            if (currentLevel < 0 || currentLevel >= 2147483645)
            {
                detail = "nivel atual fora de faixa: " + currentLevel.ToString();
                return false;
            }
            int next = currentLevel + 1;
            double fNext;
            // TryFloor is false for any level at or below the cap, so such levels pass here with a
            // floor of 0. Only levels above the cap must have a finite extended floor.
            if (!TryFloor(next, out fNext) && next > XpCurve.VanillaCapLevel)
            {
                detail = "F(" + next.ToString() + ") nao finito";
                return false;
            }
            double fNext2;
            if (!TryFloor(next + 1, out fNext2) && next + 1 > XpCurve.VanillaCapLevel)
            {
                detail = "F(" + (next + 1).ToString() + ") nao finito";
                return false;
            }
            // Strict growth is required only when next is above the cap. When next equals the cap,
            // only F(next + 1) is checked.
            if (next > XpCurve.VanillaCapLevel && !(fNext2 > fNext))
            {
                detail = "F(" + next.ToString() + ")=" + fNext.ToString("R") +
                         " nao e estritamente menor que F(" + (next + 1).ToString() + ")=" + fNext2.ToString("R");
                return false;
            }
            if (next > XpCurve.VanillaCapLevel)
            {
                double inv = XpCurve.LevelFromXp(Floor20, Transition20, fNext2);
                int idx = XpCurve.LevelIndexFromXp(Floor20, Transition20, fNext2);
                // The inverse must return both the exact level index and an analytic level within
                // 1e-6 of next + 1.
                if (idx != next + 1)
                {
                    detail = "inversa de F(" + (next + 1).ToString() + ") devolveu " + idx.ToString();
                    return false;
                }
                // the inverse error must stay bounded around the representable target.
                if (Math.Abs(inv - (next + 1)) > 1e-6)
                {
                    detail = "inversa analitica imprecisa em L=" + (next + 1).ToString() + ": " + inv.ToString("R");
                    return false;
                }
            }
            return true;
        }

        // O stat budget do próximo nível fica dentro de int.MaxValue-2 usando
        // acumulação em long.
        public static bool StatBudgetOk(int nextLevel, int pointsPerLevel, out string detail)
        {
            detail = null;
            // nextLevel 1 is allowed and needs 0 points, while 0 or a negative value is refused.
            if (nextLevel < 1)
            {
                detail = "nivel invalido";
                return false;
            }
            // Multiplying in long prevents int overflow. For example, nextLevel 10,000,000 with 2
            // points gives 19,999,998, which passes the int check but fails the float limit of
            // 2^24 = 16,777,216.
            long pts = (long)(nextLevel - 1) * pointsPerLevel;
            if (pts > 2147483645L)
            {
                detail = "soma de pontos excede int32: " + pts.ToString();
                return false;
            }
            // Campos de stat são float e só representam inteiros exatos até 2^24.
            if (pts > XpCurve.FloatExactIntegerLimit)
            {
                detail = "soma de pontos excede o inteiro exato de float (2^24): " + pts.ToString();
                return false;
            }
            return true;
        }

        // Só para testes.
        public static void ResetForTests()
        {
            // Clears all cached state, but clears the suppression flag only for the calling
            // thread.
            Ready = false;
            Floor20 = 0.0;
            Transition20 = 0.0;
            SafetyBound = 0;
            PointsPerLevel = 0;
            LastError = null;
            BoundFormula = null;
            _suppressed = false;
        }

        // Prepara o backend com parâmetros conhecidos para testes.
        public static bool PrimeForTests(double floor20, double transition, int pointsPerLevel)
        {
            // Skips sampling the game. If the curve is unusable, it returns false and leaves the
            // reset state with Ready false. A points value of 0 or less becomes 1.
            ResetForTests();
            if (!XpCurve.CurveUsable(floor20, transition)) return false;
            Floor20 = floor20;
            Transition20 = transition;
            PointsPerLevel = pointsPerLevel > 0 ? pointsPerLevel : 1;
            SafetyBound = XpCurve.SafetyBoundLevel(floor20, transition, PointsPerLevel);
            Ready = true;
            return true;
        }
    }
}
