// Stand-in for the game's session, network and settings classes: only the members the plug-in and
// the example use, behaving as plain vanilla code. No server or network runs: the session is local.
using System.Collections.Generic;

namespace Burst2Flame
{
    public class Game
    {
        public static Game? Instance;
        public bool RoguelikeModeActive;

        /// <summary>Sets up a local, single-player roguelike session and returns its Root.</summary>
        public static Root StartRoguelikeSession()
        {
            var root = new Root();
            GlobalSettingsManager.instance = new GlobalSettingsManager();
            Instance = new Game { RoguelikeModeActive = true };
            NetworkingManager.Instance = new NetworkingManager { NetworkManager = new NetworkManager { Root = root } };
            GameLogic.instance = new GameLogic();
            RoguelikeManager.instance = new RoguelikeManager();
            PostBattleManager.instance = new PostBattleManager();
            return root;
        }
    }

    public class NetworkingManager
    {
        public static NetworkingManager? Instance;
        public NetworkManager? NetworkManager;
    }

    public class NetworkManager : Observable.Observer<Root>
    {
        public Root? Root { get; set; }
    }
}

namespace Burst2Flame.Observable
{
    public interface Observer<T> where T : class
    {
        T? Root { get; }
    }
}

public class Root
{
    public bool PlayingMultiplayer;

    /// <summary>Each controlled character under the cap gets the XP of its next level.</summary>
    public void SendGameCompleteFromServer(bool victory)
    {
        var roguelikeCharactersToLevel = new List<Character>();
        if (victory)
        {
            foreach (Character character in GameLogic.instance!.ControlledCharacters)
            {
                if (character.Level >= GlobalSettingsManager.instance!.roguelikeManager.RoguelikeMaxLevel) continue;
                character.GiveExperience(character.ExpForNextLevel, false);
                roguelikeCharactersToLevel.Add(character);
            }
        }
        PostBattleManager.instance!.OpenPostBattleMenu(victory, roguelikeCharactersToLevel);
    }
}

public class GameLogic
{
    public static GameLogic? instance;
    public readonly List<Character> ControlledCharacters = new();
    public readonly List<Character> AllMyCharacters = new();

    public void AddCharacter(Character character)
    {
        ControlledCharacters.Add(character);
        if (character.Owned) AllMyCharacters.Add(character);
    }
}

public class GlobalSettingsManager
{
    public static GlobalSettingsManager? instance;
    public RoguelikeSettings roguelikeManager = new();
    public GlobalSettings globalSettings = new();
}

public class GlobalSettings
{
    public int NumStatsPerNewLevel = 3;
}

public class RoguelikeSettings
{
    public int RoguelikeMaxLevel = 20;
}

public class PostBattleManager
{
    public static PostBattleManager? instance;
    public List<Character> LeveledCharacters = new();

    /// <summary>Opens the level-up window of each listed character that still owes a reward.</summary>
    public void OpenPostBattleMenu(bool victory, List<Character> roguelikeCharactersToLevel)
    {
        LeveledCharacters = roguelikeCharactersToLevel;
        foreach (Character character in roguelikeCharactersToLevel)
            if (RoguelikeManager.instance!.GetRoguelikeLevelsNeededCount(character) > 0)
                RoguelikeManager.instance.OpenSkillSelectWindow(character);
    }
}
