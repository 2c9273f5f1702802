/*
 * Stand-in for the game's round, level and manager classes: plain holders of the fields the
 * plug-in reads, each manager reachable through a static Instance set in Awake. The host plays the
 * round by setting their fields and calling their methods.
 */
using System;
using System.Collections.Generic;
using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }

    public bool currentDayTimeStarted;

    private void Awake() => Instance = this;
}

public class SoundManager : NetworkBehaviour
{
    private float _earsRingingTimer;

    public static SoundManager Instance { get; private set; }

    /// <summary>Prints when the ringing is raised; it runs down in Update.</summary>
    public float earsRingingTimer
    {
        get => _earsRingingTimer;
        set
        {
            if (value > _earsRingingTimer)
                Console.WriteLine($"[sound] ears ringing for {value:0.00} s");
            _earsRingingTimer = value;
        }
    }

    private void Awake() => Instance = this;

    public void Update() => _earsRingingTimer = Mathf.Max(0f, _earsRingingTimer - Time.deltaTime);
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public SelectableLevel[] levels;
    public SelectableLevel currentLevel;
    public int currentLevelID;
    public int randomMapSeed;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public int connectedPlayersAmount;
    public DissonanceComms voiceChatModule;
    public float fearLevel;
    public int collidersAndRoomMaskAndDefault;
    public FootstepSurface[] footstepSurfaces;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];

    private void Awake() => Instance = this;

    public void Update()
    {
    }

    public void EndOfGame() => Console.WriteLine("[round] the round ended");

    /// <summary>Brings the dead players back at full health.</summary>
    public void ReviveDeadPlayers()
    {
        foreach (PlayerControllerB player in allPlayerScripts)
        {
            if (!player.isPlayerDead)
                continue;
            player.isPlayerDead = false;
            player.health = 100;
            Console.WriteLine($"[round] {player.playerUsername} revived");
        }
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public SelectableLevel currentLevel;

    private void Awake() => Instance = this;

    /// <summary>Sets the round's level and seed here and on StartOfRound.</summary>
    public void GenerateNewLevelClientRpc(int randomSeed, int levelID)
    {
        // In this stub the call runs at once on this object and sets the fields itself, with no
        // server or clients involved; in Unity Netcode, a method marked as a client RPC (such
        // methods must end in ClientRpc) is instead sent by the server to run on each client.
        StartOfRound start = StartOfRound.Instance;
        currentLevel = start.levels[levelID];
        start.currentLevel = currentLevel;
        start.currentLevelID = levelID;
        start.randomMapSeed = randomSeed;
        Console.WriteLine($"[round] new level: {currentLevel.PlanetName} (seed {randomSeed})");
    }

    public void OnDestroy()
    {
    }
}

public class SelectableLevel
{
    public string PlanetName;
    public string sceneName;
    public bool spawnEnemiesAndScrap = true;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public SpawnableMapObject[] spawnableMapObjects = new SpawnableMapObject[0];
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
}

public class EnemyType
{
    public GameObject enemyPrefab;
}

public class SpawnableMapObject
{
    public GameObject prefabToSpawn;
}

public class FootstepSurface
{
    public AudioClip[] clips;
}
