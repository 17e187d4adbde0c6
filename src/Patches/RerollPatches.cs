namespace RoguelikeUnlimitedLevelProgression.Patches
{
    /* Reroll de skills: mesma substituicao do nivel consultado que as escolhas de skill. */
    public static class RerollPatches
    {
        public static void PrefixRerollSkill(Character character, ref int level)
        {
            RewardQueryPatches.Substitute("reroll", character, ref level);
        }
    }
}
