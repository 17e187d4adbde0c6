// Stand-in for the game's character classes: only the members the plug-in and the example use,
// behaving as plain vanilla code. Harmony patches these methods for real at run time, so the
// parameter names of patched methods match the plug-in's handlers.
using System;
using System.Collections.Generic;

public class Character
{
    public Character(string name) => CharacterName = name;

    public string CharacterName;
    public int OwnerID;
    public bool Owned = true;
    public bool IsAI;
    public bool IsRoguelikeCharacter = true;
    public bool IsLoaded = true;
    public CharacterSaveFile? CharacterSaveFile;
    public string CharacterPresetFileGuid = "";
    public float OldExperience;
    public int SavesQueued;
    /// <summary>The level whose level-up rewards have all been taken.</summary>
    public int RewardedLevel;
    public readonly List<string> LearnedSkills = new();
    public readonly Dictionary<string, object> Properties = new() { ["AdditionalRoguelikeAttributesPointsPerLevel"] = 0 };

    public object this[string key] => Properties[key];

    private float _experienceLevel;
    public float ExperienceLevel
    {
        get => _experienceLevel;
        set
        {
            _experienceLevel = value;
            ExperienceLevelDidSet(value);
        }
    }

    public int Level => (int)ExperienceLevel;
    public float MaxLevel => GlobalSettingsManager.instance!.roguelikeManager.RoguelikeMaxLevel;
    public float Experience => GetExperienceFromExperienceLevel(ExperienceLevel);
    public float ExpForNextLevel => GetExperienceForNextLevel(Level);
    public float MaxExperience => GetExperienceFloorForLevel((int)MaxLevel);

    public void GiveExperience(float amount, bool showFloatingText)
    {
        ExperienceLevel = GetExperienceLevelFromExperience(Math.Min(Experience + amount, MaxExperience));
    }

    /// <summary>Keeps the legacy experience field in step and queues a save.</summary>
    public void ExperienceLevelDidSet(float val)
    {
        OldExperience = OldExperienceConverter.GetOldExperienceFromLevel(val);
        QueueCharacterSave(false);
    }

    public void QueueCharacterSave(bool immediate) => SavesQueued++;

    /// <summary>The saved level is clamped to MaxLevel while the character is not yet loaded.</summary>
    public void LoadFromSaveFile(CharacterSaveFile file)
    {
        CharacterSaveFile = file;
        IsLoaded = false;
        ExperienceLevel = Math.Min(file.ExperienceLevel, MaxLevel);
        RewardedLevel = (int)file.ExperienceLevel;
        IsLoaded = true;
    }

    /// <summary>Remakes the character from the preset; an empty guid keeps it as it is.</summary>
    public void SyncCharacterToPreset(string presetGuid)
    {
        if (string.IsNullOrEmpty(presetGuid)) return;
        CharacterPresetFileGuid = presetGuid;
        LearnedSkills.Clear();
        RewardedLevel = Level;
    }

    // Vanilla curve: cumulative XP 100*(L-1)^2 to enter level L, defined for every level.
    private static float Curve(float level) => 100f * (level - 1f) * (level - 1f);

    public static float GetExperienceFloorForLevel(int level) => Curve(level);

    public static float GetExperienceForNextLevel(int level) => Curve(level + 1) - Curve(level);

    public static int GetLevelFromExperience(float experience)
        => experience <= 0f ? 1 : 1 + (int)Math.Floor(Math.Sqrt(experience / 100.0));

    public static float GetExperienceLevelFromExperience(float experience)
    {
        int level = GetLevelFromExperience(experience);
        return level + (experience - Curve(level)) / (Curve(level + 1) - Curve(level));
    }

    public static float GetExperienceFromExperienceLevel(float level)
    {
        int whole = (int)Math.Floor(level);
        return Curve(whole) + (level - whole) * (Curve(whole + 1) - Curve(whole));
    }
}

public class CharacterSaveFile
{
    public string Guid = "";
    public float ExperienceLevel;
}

public static class OldExperienceConverter
{
    // The legacy save format counted a flat 1000 XP per level.
    public static float GetOldExperienceFromLevel(float level) => (level - 1f) * 1000f;
}

/// <summary>A decoded build code; creating its character clamps the level to the vanilla cap.</summary>
public class BuildCode
{
    public string CharacterName = "";
    public float ExperienceLevel;

    public Character CreateCharacter()
    {
        var character = new Character(CharacterName);
        character.ExperienceLevel = Math.Min(ExperienceLevel, GlobalSettingsManager.instance!.roguelikeManager.RoguelikeMaxLevel);
        character.RewardedLevel = (int)ExperienceLevel;
        return character;
    }
}
