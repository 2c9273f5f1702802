/*
 * The game's part of the host: the scene a round is played in, built in code on the stand-ins.
 * Level 0 is a moon with a small prefab, holding a named clip or two, for each creature and trap
 * the hallucinations listen to; level 1 is the company building. The local player stands at the
 * origin facing +z with a shovel in hand, a teammate close in front, a two-handed item within reach
 * to the right, and a pillar behind that sounds can hide behind.
 */
using System.Collections.Generic;
using Dissonance;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

namespace HandicappedCompany.Example
{
    /// <summary>
    /// Holds the parts of one built scene that Program drives and reports on. Build sets every
    /// field, except Teammate, which stays null when solo is true.
    /// </summary>
    public sealed class GameScene
    {
        /// <summary>
        /// Layers for player bodies, items and room geometry. Only RoomLayer is in the collider
        /// mask set in Build, so the pillar blocks line casts made with that mask while player
        /// bodies and items do not.
        /// </summary>
        public const int PlayerLayer = 3;
        public const int ItemLayer = 6;
        public const int RoomLayer = 8;

        public StartOfRound Start;
        public RoundManager Round;
        public TimeOfDay Day;
        public SoundManager Sound;
        public HUDManager Hud;
        public IngamePlayerSettings Settings;
        public LiftGammaGain Gamma;
        public VoicePlayerState Voice;
        public PlayerControllerB Local;
        public PlayerControllerB Teammate;
        public Shovel Shovel;
        public GrabbableObject Item;
        public InteractTrigger Door;
        public Terminal Terminal;
        public GameObject Pillar;

        /// <summary>Builds the scene in the ship phase; solo leaves out the teammate.</summary>
        public static GameScene Build(bool solo)
        {
            // All manager components share one "Managers" object, and later code reaches them
            // through the scene's fields rather than by searching for them.
            var scene = new GameScene();
            var managers = new GameObject("Managers");
            managers.AddComponent<GameNetworkManager>();
            scene.Day = managers.AddComponent<TimeOfDay>();
            scene.Sound = managers.AddComponent<SoundManager>();
            scene.Round = managers.AddComponent<RoundManager>();
            scene.Start = managers.AddComponent<StartOfRound>();
            // Order matters: index 0 is the moon and index 1 the company building. Program passes
            // these indexes to GenerateNewLevelClientRpc and reads levels[0] directly when
            // rejoining.
            scene.Start.levels = new[] { Moon(), CompanyBuilding() };
            // Two surfaces: concrete with two step variants and gravel with one, each 0.3 s long.
            scene.Start.footstepSurfaces = new[]
            {
                new FootstepSurface { clips = new[] { Clip("step-concrete-1", 0.3f), Clip("step-concrete-2", 0.3f) } },
                new FootstepSurface { clips = new[] { Clip("step-gravel", 0.3f) } }
            };
            // Bit 0 plus bit 8 gives 1 + 256 = 257. HallucinationSoundRunner line-casts with this
            // mask, so only Default and RoomLayer geometry such as the pillar can muffle a phantom
            // sound.
            scene.Start.collidersAndRoomMaskAndDefault = 1 | 1 << RoomLayer;

            var comms = managers.AddComponent<DissonanceComms>();
            comms.LocalPlayerName = "Player";
            // The same VoicePlayerState object is both added to comms and kept in scene.Voice, so
            // when Program sets IsSpeaking and Amplitude on scene.Voice it changes the entry that
            // comms holds. Its name matches LocalPlayerName and the local player's username.
            scene.Voice = new VoicePlayerState { Name = "Player" };
            comms.Players.Add(scene.Voice);
            scene.Start.voiceChatModule = comms;

            var hudObject = new GameObject("HUD");
            scene.Hud = hudObject.AddComponent<HUDManager>();
            scene.Hud.HUDAnimator = hudObject.AddComponent<Animator>();
            scene.Hud.PTTIcon = hudObject.AddComponent<Image>();

            // The gamma effect sits in a profile that becomes the universal volume's shared
            // profile before the settings are loaded and applied. Program's status line reads
            // gamma.value.w from this same LiftGammaGain.
            scene.Gamma = new LiftGammaGain();
            var profile = new VolumeProfile();
            profile.components.Add(scene.Gamma);
            scene.Settings = managers.AddComponent<IngamePlayerSettings>();
            scene.Settings.universalVolume = managers.AddComponent<Volume>();
            scene.Settings.universalVolume.sharedProfile = profile;
            scene.Settings.LoadSettingsFromPrefs();
            scene.Settings.UpdateGameToMatchSettings();

            scene.Local = Player("Player", 0, Vector3.zero);
            scene.Local.gameObject.AddComponent<CharacterController>();
            scene.Local.thisController = scene.Local.GetComponent<CharacterController>();
            // Only the local player gets a camera, 1.6 units above its feet.
            // HallucinationSoundRunner uses the camera's position as the listening point and falls
            // back to 1.5 units above the player when there is none.
            scene.Local.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
            scene.Local.gameplayCamera.transform.parent = scene.Local.transform;
            scene.Local.gameplayCamera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            scene.Local.quickMenuManager = scene.Local.gameObject.AddComponent<QuickMenuManager>();
            scene.Local.cursorIcon = scene.Local.gameObject.AddComponent<Image>();
            scene.Local.cursorTip = scene.Local.gameObject.AddComponent<TextMeshProUGUI>();
            // The local player is registered here before any teammate is created, so index 0 of
            // allPlayerScripts is always the local player.
            GameNetworkManager.Instance.localPlayerController = scene.Local;
            var players = new List<PlayerControllerB> { scene.Local };
            if (!solo)
            {
                // The teammate stands 1.2 units along +z, directly in front of the local player,
                // who faces +z; this is the target of the shovel swings.
                scene.Teammate = Player("Teammate", 1, new Vector3(0f, 0f, 1.2f));
                players.Add(scene.Teammate);
                comms.Players.Add(new VoicePlayerState { Name = "Teammate" });
                scene.Start.connectedPlayersAmount = 1;
            }
            scene.Start.allPlayerScripts = players.ToArray();

            // The shovel is attached to the local player only by references, not by parenting, so
            // its position stays at the origin. Its 0.08 weight is added to carryWeight to match.
            scene.Shovel = Grabbable<Shovel>("Shovel", new Item { itemName = "Shovel", weight = 0.08f }, Vector3.zero);
            scene.Shovel.shovelHitForce = 10;
            scene.Shovel.playerHeldBy = scene.Local;
            scene.Local.currentlyHeldObjectServer = scene.Shovel;
            scene.Local.isHoldingObject = true;
            scene.Local.carryWeight += scene.Shovel.itemProperties.weight;
            // The axle sits at (2, 1.6, 0), to the right of the origin at camera height. Turning
            // the player 90 degrees about y from +z faces it.
            scene.Item = Grabbable<GrabbableObject>("Large axle", new Item { itemName = "Large axle", twoHanded = true, weight = 0.4f }, new Vector3(2f, 1.6f, 0f));
            scene.Item.tag = "PhysicsProp";
            scene.Item.gameObject.AddComponent<Collider>();

            scene.Door = new GameObject("Door").AddComponent<InteractTrigger>();
            scene.Terminal = new GameObject("Terminal").AddComponent<Terminal>();
            scene.Terminal.screenText = scene.Terminal.gameObject.AddComponent<TMP_InputField>();
            // The pillar is on RoomLayer, 5 units behind the player, with a 1.5 radius. For a
            // sound at (0, 1.6, -10), the line to the camera at (0, 1.6, 0) passes 0.6 units from
            // the pillar's centre, inside that radius, so the sound is muffled.
            scene.Pillar = new GameObject("Pillar") { layer = RoomLayer };
            scene.Pillar.transform.position = new Vector3(0f, 1f, -5f);
            scene.Pillar.AddComponent<Collider>().radius = 1.5f;
            return scene;
        }

        /// <summary>
        /// The controller object stays at the given position, and thisPlayerBody points at that
        /// same transform. That transform is what the door's Interact receives.
        /// </summary>
        private static PlayerControllerB Player(string name, ulong clientId, Vector3 position)
        {
            var player = new GameObject(name).AddComponent<PlayerControllerB>();
            player.transform.position = position;
            player.playerUsername = name;
            player.playerClientId = clientId;
            player.thisPlayerBody = player.transform;
            // The body collider is a child 1.1 units up on PlayerLayer. That layer is outside the
            // collider mask, so a player never muffles phantom sounds.
            var body = new GameObject(name + " body") { layer = PlayerLayer };
            body.transform.parent = player.transform;
            body.transform.localPosition = new Vector3(0f, 1.1f, 0f);
            body.AddComponent<Collider>().radius = 0.7f;
            return player;
        }

        /// <summary>
        /// Sets the layer, position and Item data on a new object. Callers add any tag or collider
        /// they need afterwards.
        /// </summary>
        private static T Grabbable<T>(string name, Item item, Vector3 position) where T : GrabbableObject
        {
            var grabbable = new GameObject(name) { layer = ItemLayer }.AddComponent<T>();
            grabbable.transform.position = position;
            grabbable.itemProperties = item;
            return grabbable;
        }

        /// <summary>
        /// Unlike the moon, this level has spawnEnemiesAndScrap set to false and lists no creatures
        /// or map objects.
        /// </summary>
        private static SelectableLevel CompanyBuilding() =>
            new SelectableLevel { PlanetName = "Company Building", sceneName = "CompanyBuilding", spawnEnemiesAndScrap = false };

        /// <summary>
        /// Creatures go into three lists (inside, outside and daytime), each as an inactive prefab
        /// carrying the clips or audio sources set on it here.
        /// </summary>
        private static SelectableLevel Moon()
        {
            var moon = new SelectableLevel { PlanetName = "Example Moon", sceneName = "ExampleMoon" };

            // Clips() makes every clip 0.5 s long, while Clip() takes an explicit length.
            moon.Enemies.Add(Enemy<CrawlerAI>("Crawler", c => { c.longRoarSFX = Clips("crawler-roar"); c.hitWallSFX = Clips("crawler-hit-wall"); }));
            moon.Enemies.Add(Enemy<SpringManAI>("Coil head", c => c.springNoises = Clips("spring-1", "spring-2")));
            moon.Enemies.Add(Enemy<FlowermanAI>("Bracken", c =>
            {
                c.crackNeckSFX = Clip("crack-neck", 1f);
                c.creatureAngerVoice = Source(c.gameObject, "bracken-anger");
            }));
            // The 40 s theme is long enough for the wind-up to play only its tail. With a 40 s
            // theme, RunJesterWindup starts playback between 24 and 36.5 s.
            moon.Enemies.Add(Enemy<JesterAI>("Jester", c => { c.popGoesTheWeaselTheme = Clip("jester-theme", 40f); c.popUpSFX = Clip("jester-pop", 1.5f); }));
            moon.Enemies.Add(Enemy<HoarderBugAI>("Hoarder", c => { c.chitterSFX = Clips("chitter-1", "chitter-2"); c.angryScreechSFX = Clips("hoarder-screech"); }));
            moon.Enemies.Add(Enemy<SandSpiderAI>("Spider", c => c.footstepSFX = Clips("spider-step-1", "spider-step-2")));
            moon.Enemies.Add(Enemy<DressGirlAI>("Girl", c =>
            {
                c.skipWalkSFX = Clip("girl-skip", 0.8f);
                c.breathingSFX = Clip("girl-breathing", 2f);
                c.appearStaringSFX = Clips("girl-stare");
            }));
            moon.Enemies.Add(Enemy<NutcrackerEnemyAI>("Nutcracker", c =>
            {
                c.aimSFX = Clip("nutcracker-aim", 1f);
                c.kickSFX = Clip("nutcracker-kick", 0.5f);
                c.torsoFinishTurningClips = Clips("nutcracker-turn");
                // The step clips sit on a PlayAudioAnimationEvent on a child "Legs" object, not on
                // the AI component itself.
                var legs = new GameObject("Legs");
                legs.transform.parent = c.transform;
                legs.AddComponent<PlayAudioAnimationEvent>().randomClips = Clips("nutcracker-step-1", "nutcracker-step-2");
            }));
            moon.Enemies.Add(Enemy<CentipedeAI>("Centipede", c => c.hitGroundSFX = Clip("centipede-drop", 0.6f)));

            moon.OutsideEnemies.Add(Enemy<MouthDogAI>("Dog", c => { c.screamSFX = Clip("dog-scream", 1.5f); c.breathingSFX = Clip("dog-breathing", 2f); }));
            // The worm's setup is long enough to live in its own method, passed here as the setUp
            // delegate.
            moon.OutsideEnemies.Add(Enemy<SandWormAI>("Worm", Worm));
            moon.OutsideEnemies.Add(Enemy<RadMechAI>("Old bird", c =>
            {
                c.shootGunSFX = Clips("old-bird-shot-1", "old-bird-shot-2");
                c.LocalLRADAudio = Source(c.gameObject, "old-bird-brainwash");
                // If these values reach StartBurst, each gap is 0.5 s plus an offset within ±0.15
                // s, so it falls between 0.35 and 0.65 s, all above the 0.28 s floor.
                c.fireRate = 0.5f;
                c.fireRateVariance = 0.3f;
            }));
            moon.DaytimeEnemies.Add(Enemy<BaboonBirdAI>("Baboon hawk", c => { c.cawScreamSFX = Clips("baboon-scream"); c.cawLaughSFX = Clips("baboon-laugh"); }));
            moon.DaytimeEnemies.Add(Enemy<ForestGiantAI>("Giant", c => c.farWideSFX = Source(c.gameObject, "giant-far")));

            // Map objects store the prefab's GameObject, not the Turret or Landmine component that
            // Prefab returns.
            moon.spawnableMapObjects = new[]
            {
                new SpawnableMapObject { prefabToSpawn = Prefab<Turret>("Turret", t => t.detectPlayerSFX = Clip("turret-detect", 0.8f)).gameObject },
                new SpawnableMapObject { prefabToSpawn = Prefab<Landmine>("Landmine", m => { m.mineTrigger = Clip("mine-trigger", 0.5f); m.minePress = Clip("mine-press", 0.3f); }).gameObject }
            };
            return moon;
        }

        /// <summary>The worm has every part the phantom worm's stripping takes away or keeps.</summary>
        private static void Worm(SandWormAI worm)
        {
            // Rumble and roar come as arrays, while emerge and hit-ground are single clips of 1.5
            // s and 1.2 s.
            worm.groundRumbleSFX = Clips("worm-rumble");
            worm.roarSFX = Clips("worm-roar-1", "worm-roar-2");
            worm.emergeFromGroundSFX = Clip("worm-emerge", 1.5f);
            worm.hitGroundSFX = Clip("worm-hit-ground", 1.2f);
            GameObject root = worm.gameObject;
            root.AddComponent<NetworkObject>();
            root.AddComponent<NavMeshAgent>();
            root.AddComponent<Collider>().radius = 3f;
            root.AddComponent<Rigidbody>();
            // The returned source is not kept; it stays on the root as its only AudioSource, with
            // a 2 s idle clip.
            Source(root, "worm-idle");
            // The body child carries the Animator that PhantomWormRunner finds with
            // GetComponentInChildren to set its "emerge" flag.
            var body = new GameObject("Worm body");
            body.transform.parent = root.transform;
            body.AddComponent<EnemyAICollisionDetect>();
            body.AddComponent<Animator>();
            var skin = new Material("Worm skin");
            skin.SetColor("_BaseColor", new Color(0.45f, 0.35f, 0.3f, 1f));
            skin.SetFloat("_SurfaceType", 0f);
            body.AddComponent<Renderer>().sharedMaterials = new[] { skin };
            // This creates two particle systems, so PhantomWormRunner has one for its rumble cue
            // and one for its emerge cue. Each has its own renderer and its own "Dirt" material.
            foreach (string name in new[] { "Dirt burst", "Dirt cloud" })
            {
                var dirt = new GameObject(name);
                dirt.transform.parent = root.transform;
                dirt.AddComponent<ParticleSystem>();
                dirt.AddComponent<ParticleSystemRenderer>().sharedMaterials = new[] { new Material("Dirt") };
            }
        }

        /// <summary>
        /// Wraps the prefab in an EnemyType inside a SpawnableEnemyWithRarity, without setting a
        /// rarity.
        /// </summary>
        private static SpawnableEnemyWithRarity Enemy<T>(string name, System.Action<T> setUp) where T : EnemyAI =>
            new SpawnableEnemyWithRarity { enemyType = new EnemyType { enemyPrefab = Prefab(name, setUp).gameObject } };

        /// <summary>Prefabs are kept inactive, as assets are: they take no part in the round.</summary>
        private static T Prefab<T>(string name, System.Action<T> setUp) where T : Component
        {
            var prefab = new GameObject(name);
            // The object is deactivated before the component is added, so setUp configures a
            // component on an object that is inactive from the start.
            prefab.SetActive(false);
            T component = prefab.AddComponent<T>();
            setUp(component);
            return component;
        }

        /// <summary>
        /// Adds a new AudioSource on every call, each with a 2 s clip, and returns it so callers
        /// can assign it to a field.
        /// </summary>
        private static AudioSource Source(GameObject owner, string clipName)
        {
            var source = owner.AddComponent<AudioSource>();
            source.clip = Clip(clipName, 2f);
            return source;
        }

        private static AudioClip[] Clips(params string[] names) => System.Array.ConvertAll(names, name => Clip(name, 0.5f));

        /// <summary>
        /// Mono at 44100 Hz, with seconds × 44100 samples truncated to an int; 1.5 s gives 66150
        /// samples.
        /// </summary>
        private static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false);
    }
}
