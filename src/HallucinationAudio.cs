/*
 * Collects creature and trap sounds into pools by scanning every level's enemy and map-object
 * prefabs once, then on each call picks a random scare for the given player and places it on the
 * navigation mesh nearby. The collection runs lazily from the entry point, and ResetCache clears
 * it so the next call rebuilds it. Inside and outside rolls go to separate switch tables, and any
 * case whose pool came up empty falls through to a one-shot from that side's general pool. The
 * placement helpers pick a start point, a walk path or a visible spot and hand it to a runner
 * component on a new GameObject, or, for the worm, to a stripped, translucent clone of the game's
 * prefab.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace HandicappedCompany
{
    /// <summary>
    /// All state is static, so every call shares the same pools, cached clips and collected flag
    /// until ResetCache runs.
    /// </summary>
    internal static class HallucinationAudio
    {
        // Categorized, deduped clip pools collected from enemy & prefab assets (built once until reset).
        private static readonly List<AudioClip> SpiderFootsteps = new List<AudioClip>();
        private static readonly List<AudioClip> NutcrackerFootsteps = new List<AudioClip>();
        private static readonly List<AudioClip> NutcrackerTurnClips = new List<AudioClip>();
        private static readonly List<AudioClip> HoarderChitters = new List<AudioClip>();
        private static readonly List<AudioClip> HoarderScreeches = new List<AudioClip>();
        private static readonly List<AudioClip> CoilSprings = new List<AudioClip>();
        private static readonly List<AudioClip> InsideOneShots = new List<AudioClip>();
        private static readonly List<AudioClip> BaboonCaws = new List<AudioClip>();
        private static readonly List<AudioClip> OldBirdShots = new List<AudioClip>();
        private static readonly List<AudioClip> OldBirdBrainwash = new List<AudioClip>();
        /// <summary>
        /// Defaults used for the salvo until a RadMechAI prefab is scanned; collection overwrites
        /// the rate only when the prefab's value exceeds 0.05, but always overwrites the variance.
        /// </summary>
        private static float _oldBirdFireRate = 0.70f;
        private static float _oldBirdFireRateVariance = 0.4f;
        private static readonly List<AudioClip> WormRumbles = new List<AudioClip>();
        private static readonly List<AudioClip> WormRoars = new List<AudioClip>();
        private static readonly List<AudioClip> OutsideOneShots = new List<AudioClip>();
        private static readonly List<AudioClip> GenericFootsteps = new List<AudioClip>();

        /// <summary>
        /// Set only after a collection pass that found StartOfRound and its level list, so a call
        /// made before those exist tries again next time.
        /// </summary>
        private static bool _collected;

        // ── cached single sounds ──
        private static AudioClip _jesterTheme;
        private static AudioClip _jesterPopUp;
        private static AudioClip _girlSkip;
        private static AudioClip _girlBreathing;
        private static AudioClip _girlAppear;
        private static AudioClip _nutcrackerAim;
        private static AudioClip _dogScream;
        private static AudioClip _dogBreathing;
        private static AudioClip _wormEmerge;
        private static AudioClip _wormHitGround;
        /// <summary>
        /// The first SandWormAI enemy prefab seen; it serves as the template for the phantom clone,
        /// and the outside worm cases are skipped while it is null.
        /// </summary>
        private static GameObject _sandWormPrefab;

        /// <summary>
        /// Empties every pool and cached clip so the next EnsureCollected rescans the assets; the
        /// two fire-rate fields are not touched here, so they keep their last values until a scan
        /// overwrites them.
        /// </summary>
        public static void ResetCache()
        {
            _collected = false;
            SpiderFootsteps.Clear();
            _jesterTheme = _jesterPopUp = null;
            _girlSkip = _girlBreathing = _girlAppear = null;
            NutcrackerFootsteps.Clear();
            NutcrackerTurnClips.Clear();
            _nutcrackerAim = null;
            HoarderChitters.Clear();
            HoarderScreeches.Clear();
            CoilSprings.Clear();
            InsideOneShots.Clear();
            _dogScream = _dogBreathing = null;
            BaboonCaws.Clear();
            OldBirdShots.Clear();
            OldBirdBrainwash.Clear();
            WormRumbles.Clear();
            WormRoars.Clear();
            _wormEmerge = _wormHitGround = null;
            _sandWormPrefab = null;
            OutsideOneShots.Clear();
            GenericFootsteps.Clear();
        }

        // ─────────────────────────────────────────────────────────────────────
        //  One-time collection of audio clips from every enemy & map asset
        // ─────────────────────────────────────────────────────────────────────

        private static void EnsureCollected()
        {
            // Later calls return at once, so the full asset scan happens once per reset.
            if (_collected)
                return;

            var start = StartOfRound.Instance;
            // Returning without setting _collected leaves the pools as they are and lets a later
            // call retry the scan.
            if (start == null || start.levels == null)
                return;

            if (start.footstepSurfaces != null)
            {
                foreach (FootstepSurface surface in start.footstepSurfaces)
                {
                    // Footstep clips from every surface type share one pool; they stand in for the
                    // steps of creatures whose own sounds are not walk sounds.
                    AddClips(GenericFootsteps, surface?.clips);
                }
            }

            // One set is shared by all three enemy lists and the map objects of every level, so a
            // prefab that appears in many levels, or in both the inside and outside lists, is
            // scanned only once, under whichever list reached it first.
            var seenPrefabs = new HashSet<GameObject>();
            foreach (SelectableLevel level in start.levels)
            {
                if (level == null)
                    continue;

                // Daytime enemies are treated as outside creatures, so they are checked only for
                // the outside component types.
                CollectFromEnemyList(level.Enemies, seenPrefabs, isOutside: false);
                CollectFromEnemyList(level.OutsideEnemies, seenPrefabs, isOutside: true);
                CollectFromEnemyList(level.DaytimeEnemies, seenPrefabs, isOutside: true);

                if (level.spawnableMapObjects == null)
                    continue;

                foreach (SpawnableMapObject spawn in level.spawnableMapObjects)
                {
                    if (spawn?.prefabToSpawn == null)
                        continue;

                    // HashSet.Add returns false for a prefab already scanned, which skips the
                    // repeated GetComponentInChildren searches.
                    if (!seenPrefabs.Add(spawn.prefabToSpawn))
                        continue;

                    // The true argument makes the search include inactive children, since prefab
                    // parts may be disabled.
                    var turret = spawn.prefabToSpawn.GetComponentInChildren<Turret>(true);
                    if (turret != null)
                    {
                        // Turret and mine sounds join the general inside pool and play only as
                        // single sounds, never as footsteps.
                        AddClip(InsideOneShots, turret.detectPlayerSFX);
                    }

                    var mine = spawn.prefabToSpawn.GetComponentInChildren<Landmine>(true);
                    if (mine != null)
                    {
                        AddClip(InsideOneShots, mine.mineTrigger);
                        AddClip(InsideOneShots, mine.minePress);
                    }
                }
            }

            _collected = true;
        }

        private static void CollectFromEnemyList(List<SpawnableEnemyWithRarity> enemies,
            HashSet<GameObject> seen, bool isOutside)
        {
            if (enemies == null)
                return;

            foreach (SpawnableEnemyWithRarity entry in enemies)
            {
                // Null-conditional access skips entries with no enemy type or prefab without
                // throwing.
                GameObject prefab = entry?.enemyType?.enemyPrefab;
                // The null check runs first, so null prefabs are never added to the shared set.
                if (prefab == null || !seen.Add(prefab))
                    continue;

                // Each prefab is checked only for the component types of its side, so an inside
                // creature's sounds never reach the outside pools and the reverse.
                if (isOutside)
                {
                    var dog = prefab.GetComponentInChildren<MouthDogAI>(true);
                    if (dog != null)
                    {
                        // The ??= assignments keep the first non-null clip found, so later prefabs
                        // of the same kind never replace a cached single sound.
                        _dogScream ??= dog.screamSFX;
                        _dogBreathing ??= dog.breathingSFX;
                        AddClip(OutsideOneShots, dog.screamSFX);
                    }

                    var baboon = prefab.GetComponentInChildren<BaboonBirdAI>(true);
                    if (baboon != null)
                    {
                        AddClips(BaboonCaws, baboon.cawScreamSFX);
                        AddClips(BaboonCaws, baboon.cawLaughSFX);
                    }

                    var worm = prefab.GetComponentInChildren<SandWormAI>(true);
                    if (worm != null)
                    {
                        // The whole enemy prefab is kept rather than the child holding SandWormAI,
                        // because SpawnPhantomWorm clones the full object.
                        _sandWormPrefab ??= prefab;
                        AddClips(WormRumbles, worm.groundRumbleSFX);
                        AddClips(WormRoars, worm.roarSFX);
                        _wormEmerge ??= worm.emergeFromGroundSFX;
                        _wormHitGround ??= worm.hitGroundSFX;
                    }

                    var oldBird = prefab.GetComponentInChildren<RadMechAI>(true);
                    if (oldBird != null)
                    {
                        AddClips(OldBirdShots, oldBird.shootGunSFX);
                        // The two LRAD sources may be null, in which case null is passed and
                        // AddClip ignores it.
                        AddClip(OldBirdBrainwash, oldBird.LocalLRADAudio?.clip);
                        AddClip(OldBirdBrainwash, oldBird.LocalLRADAudio2?.clip);
                        // Clips are also taken from every AudioSource in the two LRAD prefabs,
                        // inactive children included, so the pool fills even when the local
                        // sources carry no clip.
                        CollectAudioSourceClips(OldBirdBrainwash, oldBird.lradAudioPrefab);
                        CollectAudioSourceClips(OldBirdBrainwash, oldBird.lradAudio2Prefab);
                        // A rate of 0.05 or less keeps the earlier value, so the salvo never gets
                        // a near-zero interval from a prefab.
                        if (oldBird.fireRate > 0.05f) _oldBirdFireRate = oldBird.fireRate;
                        _oldBirdFireRateVariance = oldBird.fireRateVariance;
                    }

                    var giant = prefab.GetComponentInChildren<ForestGiantAI>(true);
                    if (giant != null)
                    {
                        // Only the giant's far-range sound is kept, and only when that AudioSource
                        // exists and holds a clip.
                        AddClip(OutsideOneShots, giant.farWideSFX?.clip);
                    }
                }
                else
                {
                    var crawler = prefab.GetComponentInChildren<CrawlerAI>(true);
                    if (crawler != null)
                    {
                        AddClips(InsideOneShots, crawler.longRoarSFX);
                        AddClips(InsideOneShots, crawler.hitWallSFX);
                    }

                    var spring = prefab.GetComponentInChildren<SpringManAI>(true);
                    if (spring != null)
                    {
                        AddClips(CoilSprings, spring.springNoises);
                    }

                    var flower = prefab.GetComponentInChildren<FlowermanAI>(true);
                    if (flower != null)
                    {
                        AddClip(InsideOneShots, flower.crackNeckSFX);
                        AddClip(InsideOneShots, flower.creatureAngerVoice?.clip);
                    }

                    var jester = prefab.GetComponentInChildren<JesterAI>(true);
                    if (jester != null)
                    {
                        _jesterTheme ??= jester.popGoesTheWeaselTheme;
                        _jesterPopUp ??= jester.popUpSFX;
                    }

                    var hoarder = prefab.GetComponentInChildren<HoarderBugAI>(true);
                    if (hoarder != null)
                    {
                        AddClips(HoarderChitters, hoarder.chitterSFX);
                        AddClips(HoarderScreeches, hoarder.angryScreechSFX);
                    }

                    var spider = prefab.GetComponentInChildren<SandSpiderAI>(true);
                    if (spider != null)
                    {
                        AddClips(SpiderFootsteps, spider.footstepSFX);
                    }

                    var girl = prefab.GetComponentInChildren<DressGirlAI>(true);
                    if (girl != null)
                    {
                        _girlSkip ??= girl.skipWalkSFX;
                        _girlBreathing ??= girl.breathingSFX;
                        // Only the first staring clip is cached, and only when the array has at
                        // least one entry.
                        if (_girlAppear == null && girl.appearStaringSFX != null && girl.appearStaringSFX.Length > 0)
                            _girlAppear = girl.appearStaringSFX[0];
                    }

                    var nut = prefab.GetComponentInChildren<NutcrackerEnemyAI>(true);
                    if (nut != null)
                    {
                        _nutcrackerAim ??= nut.aimSFX;
                        AddClips(NutcrackerTurnClips, nut.torsoFinishTurningClips);
                        AddClip(InsideOneShots, nut.aimSFX);
                        AddClip(InsideOneShots, nut.kickSFX);

                        // Every PlayAudioAnimationEvent anywhere under the nutcracker prefab adds
                        // its clips to the footstep pool, so any clip those events play counts as
                        // a step.
                        foreach (PlayAudioAnimationEvent anim in prefab.GetComponentsInChildren<PlayAudioAnimationEvent>(true))
                        {
                            AddClips(NutcrackerFootsteps, anim.randomClips);
                            AddClips(NutcrackerFootsteps, anim.randomClips2);
                            AddClip(NutcrackerFootsteps, anim.audioClip);
                        }
                    }

                    var centipede = prefab.GetComponentInChildren<CentipedeAI>(true);
                    if (centipede != null)
                    {
                        AddClip(InsideOneShots, centipede.hitGroundSFX);
                    }
                }
            }
        }

        /// <summary>
        /// Skips null clips and duplicates; List.Contains is a linear scan, and insertion order is
        /// kept, which the pools' random indexing does not depend on.
        /// </summary>
        private static void AddClip(List<AudioClip> list, AudioClip clip)
        {
            if (clip != null && !list.Contains(clip))
                list.Add(clip);
        }

        /// <summary>
        /// A null array adds nothing; null entries inside a non-null array are dropped one by one
        /// by AddClip.
        /// </summary>
        private static void AddClips(List<AudioClip> list, AudioClip[] clips)
        {
            if (clips == null)
                return;
            foreach (AudioClip clip in clips)
                AddClip(list, clip);
        }

        /// <summary>
        /// Looks through inactive children too, and adds only the sources that have a clip
        /// assigned.
        /// </summary>
        private static void CollectAudioSourceClips(List<AudioClip> list, GameObject prefab)
        {
            if (prefab == null)
                return;
            foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
            {
                AddClip(list, source.clip);
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Main entry
        // ─────────────────────────────────────────────────────────────────────

        public static void PlayRandomHallucination(PlayerControllerB player)
        {
            // A null player does nothing and also skips collection.
            if (player == null)
                return;

            // Collection runs before the roll, so the first call of a round fills the pools and
            // may also play from them.
            EnsureCollected();

            // Every choice below and in the placement helpers draws from this one generator.
            System.Random rng = HandicapState.Instance.Rng;

            if (player.isInsideFactory)
            {
                PlayInsideHallucination(player, rng);
            }
            else
            {
                PlayOutsideHallucination(player, rng);
            }
        }

        // ── Inside-facility pass ──────────────────────────────────

        private static void PlayInsideHallucination(PlayerControllerB player, System.Random rng)
        {
            // Next(0, 11) yields 0 to 10; rolls 9 and 10 match no case and go straight to the
            // one-shot pool, as does any case whose pool is empty.
            int roll = rng.Next(0, 11);
            switch (roll)
            {
                case 0:
                case 1:
                    if (SpiderFootsteps.Count > 0)
                    {
                        // Spider steps are the fastest walker: about 14 to 23 steps at a 0.085 s
                        // interval, and the only walker with multiLegOverlay on.
                        SpawnPathWalker(
                            player,
                            stepClips: SpiderFootsteps.ToArray(),
                            endClip: null,
                            speed: 4.2f,
                            stepInterval: 0.085f,
                            stepCount: rng.Next(14, 24),
                            minStartDist: 8f, maxStartDist: 15f,
                            volume: 0.88f,
                            preferBehindWall: rng.NextDouble() < 0.5,
                            multiLegOverlay: true);
                        return;
                    }
                    break;

                case 2:
                case 3:
                    if (_jesterTheme != null)
                    {
                        // Also has two of the eleven rolls, but plays a wind-up at a point hidden
                        // from the player instead of a walk.
                        SpawnJesterWindup(player, rng);
                        return;
                    }
                    break;

                case 4:
                    if (NutcrackerFootsteps.Count > 0)
                    {
                        // The end clip is chosen in two stages: 45% of runs get one, and of those
                        // 60% take a random turn clip if any exist, else the aim clip; for example
                        // a roll of 0.3 then 0.7 picks the aim clip, which may itself be null and
                        // so leave no end sound.
                        AudioClip turnClip = null;
                        if (rng.NextDouble() < 0.45)
                        {
                            turnClip = NutcrackerTurnClips.Count > 0 && rng.NextDouble() < 0.6
                                ? NutcrackerTurnClips[rng.Next(0, NutcrackerTurnClips.Count)]
                                : _nutcrackerAim;
                        }
                        SpawnPathWalker(
                            player,
                            stepClips: NutcrackerFootsteps.ToArray(),
                            endClip: turnClip,
                            speed: 3f,
                            stepInterval: 0.52f,
                            stepCount: rng.Next(5, 9),
                            minStartDist: 7f, maxStartDist: 14f,
                            volume: 0.9f,
                            preferBehindWall: rng.NextDouble() < 0.55);
                        return;
                    }
                    break;

                case 5:
                    // A screech follows 35% of hoarder walks; the rest end silent after 3 to 5
                    // chitters.
                    if (HoarderChitters.Count > 0)
                    {
                        AudioClip screech = HoarderScreeches.Count > 0 && rng.NextDouble() < 0.35
                            ? HoarderScreeches[rng.Next(0, HoarderScreeches.Count)]
                            : null;
                        SpawnPathWalker(
                            player,
                            stepClips: HoarderChitters.ToArray(),
                            endClip: screech,
                            speed: 3f,
                            stepInterval: 0.65f,
                            stepCount: rng.Next(3, 6),
                            minStartDist: 7f, maxStartDist: 14f,
                            volume: 0.9f,
                            preferBehindWall: true);
                        return;
                    }
                    break;

                case 6:
                    // Both pools are needed: generic footsteps supply the fast run at speed 8.5,
                    // and the random spring clip plays at the end.
                    if (CoilSprings.Count > 0 && GenericFootsteps.Count > 0)
                    {
                        AudioClip spring = CoilSprings[rng.Next(0, CoilSprings.Count)];
                        SpawnPathWalker(
                            player,
                            stepClips: GenericFootsteps.ToArray(),
                            endClip: spring,
                            speed: 8.5f,
                            stepInterval: 0.16f,
                            stepCount: rng.Next(5, 9),
                            minStartDist: 9f, maxStartDist: 15f,
                            volume: 0.85f,
                            preferBehindWall: false);
                        return;
                    }
                    break;

                case 7:
                    if (_girlSkip != null)
                    {
                        // 65% of these runs play the skip clip once as a one-step walker; the rest
                        // play a single stationary sound.
                        bool playSkip = rng.NextDouble() < 0.65;
                        if (playSkip)
                        {
                            // The step interval is the clip's length plus 0.15 s with a floor of
                            // 1.2 s, so the single step is not cut short: a 0.8 s clip gives 1.2
                            // s, a 2.0 s clip gives 2.15 s.
                            float estStep = Mathf.Max(1.2f, _girlSkip.length + 0.15f);
                            SpawnPathWalker(
                                player,
                                stepClips: new[] { _girlSkip },
                                endClip: null,
                                speed: 3.2f,
                                stepInterval: estStep,
                                stepCount: 1,
                                minStartDist: 6f, maxStartDist: 12f,
                                volume: 0.8f,
                                preferBehindWall: rng.NextDouble() < 0.4);
                        }
                        else
                        {
                            // Breathing is chosen half the time when cached, otherwise the appear
                            // clip; if that choice is null the skip clip is played instead, which
                            // is non-null in this branch.
                            AudioClip breathing = rng.NextDouble() < 0.5 && _girlBreathing != null
                                ? _girlBreathing
                                : _girlAppear;
                            SpawnOneShot(player, breathing ?? _girlSkip, minDist: 5f, maxDist: 10f, preferBehindWall: false);
                        }
                        return;
                    }
                    break;

                case 8:
                    if (GenericFootsteps.Count > 0)
                    {
                        SpawnPathWalker(
                            player,
                            stepClips: GenericFootsteps.ToArray(),
                            endClip: null,
                            speed: 4f,
                            stepInterval: 0.42f,
                            stepCount: rng.Next(5, 10),
                            minStartDist: 6f, maxStartDist: 13f,
                            volume: 0.8f,
                            preferBehindWall: rng.NextDouble() < 0.5);
                        return;
                    }
                    break;
            }

            // Reached by unmatched rolls and by any case that broke out for lack of clips; with
            // this pool empty too, the call does nothing.
            if (InsideOneShots.Count > 0)
            {
                AudioClip clip = InsideOneShots[rng.Next(0, InsideOneShots.Count)];
                SpawnOneShot(
                    player,
                    clip,
                    minDist: 6f,
                    maxDist: 15f,
                    preferBehindWall: rng.NextDouble() < 0.6);
            }
        }

        // ── Outside-facility pass ─────────────────────────────────

        private static void PlayOutsideHallucination(PlayerControllerB player, System.Random rng)
        {
            // Next(0, 8) yields 0 to 7; roll 7 has no case and always uses the outside one-shot
            // pool.
            int roll = rng.Next(0, 8);
            switch (roll)
            {
                case 0:
                case 1:
                    if (_dogScream != null)
                    {
                        // Without footsteps the scream still plays, as a one-shot at a similar
                        // distance.
                        if (GenericFootsteps.Count > 0)
                        {
                            SpawnPathWalker(
                                player,
                                stepClips: GenericFootsteps.ToArray(),
                                endClip: _dogScream,
                                speed: 4.5f,
                                stepInterval: 0.38f,
                                stepCount: rng.Next(4, 8),
                                minStartDist: 10f, maxStartDist: 18f,
                                volume: 0.9f,
                                preferBehindWall: false);
                        }
                        else
                        {
                            SpawnOneShot(player, _dogScream, minDist: 9f, maxDist: 18f, preferBehindWall: false);
                        }
                        return;
                    }
                    break;

                case 2:
                case 3:
                    if (_sandWormPrefab != null)
                    {
                        // Two of the eight rolls; needs only the prefab, since missing worm clips
                        // are passed on as null.
                        SpawnPhantomWorm(player, rng);
                        return;
                    }
                    break;

                case 4:
                    if (OldBirdShots.Count > 0)
                    {
                        SpawnOldBirdSalvo(player, rng);
                        return;
                    }
                    break;

                case 5:
                    if (BaboonCaws.Count > 0)
                    {
                        SpawnPathWalker(
                            player,
                            stepClips: BaboonCaws.ToArray(),
                            endClip: null,
                            speed: 4.5f,
                            stepInterval: 0.7f,
                            stepCount: rng.Next(2, 5),
                            minStartDist: 10f, maxStartDist: 20f,
                            volume: 0.85f,
                            preferBehindWall: false);
                        return;
                    }
                    break;

                case 6:
                    if (GenericFootsteps.Count > 0)
                    {
                        // The dog breathing end clip may be null, in which case the walk ends
                        // without it.
                        SpawnPathWalker(
                            player,
                            stepClips: GenericFootsteps.ToArray(),
                            endClip: _dogBreathing,
                            speed: 4.2f,
                            stepInterval: 0.32f,
                            stepCount: rng.Next(5, 9),
                            minStartDist: 9f, maxStartDist: 16f,
                            volume: 0.85f,
                            preferBehindWall: false);
                        return;
                    }
                    break;
            }

            if (OutsideOneShots.Count > 0)
            {
                AudioClip clip = OutsideOneShots[rng.Next(0, OutsideOneShots.Count)];
                SpawnOneShot(
                    player,
                    clip,
                    minDist: 9f,
                    maxDist: 20f,
                    preferBehindWall: false);
            }
        }

        private static void SpawnJesterWindup(PlayerControllerB player, System.Random rng)
        {
            Vector3 pos;
            // Hidden points are tried first across the full circle; when none is found the
            // fallback still prefers points behind walls, but within its own behind-and-sides arc.
            if (!TryFindOccludedHallucinationPoint(player, 8f, 16f, out pos))
                pos = FindHallucinationPoint(player, 8f, 16f, true);

            var go = new GameObject("HandicappedCompany_JesterHallucination") { transform = { position = pos } };
            var runner = go.AddComponent<HallucinationSoundRunner>();

            // The wind-up lasts 4.5 s up to just under 7.5 s; for example a draw of 0.5 gives 6.0
            // s.
            float windup = (float)(rng.NextDouble() * 3.0 + 4.5);
            // In 45% of runs the pop-up clip is passed after the theme; otherwise null is passed.
            bool withJackReveal = rng.NextDouble() < 0.45;
            runner.StartJesterWindup(player, _jesterTheme, withJackReveal ? _jesterPopUp : null, windup, forceMuffled: true);
        }

        private static void SpawnOldBirdSalvo(PlayerControllerB player, System.Random rng)
        {
            // Placed farther out than any other sound, 16 to 30 m, with no wall preference.
            Vector3 pos = FindHallucinationPoint(player, 16f, 30f, false);
            var go = new GameObject("HandicappedCompany_OldBirdHallucination") { transform = { position = pos } };
            var runner = go.AddComponent<HallucinationSoundRunner>();

            // Next(4, 7) gives four to six shots, fired at the fire rate and variance taken from
            // the prefab or the defaults.
            int shots = rng.Next(4, 7);
            // The brainwash clip is optional; an empty pool passes null to the runner.
            AudioClip brainwash = OldBirdBrainwash.Count > 0
                ? OldBirdBrainwash[rng.Next(0, OldBirdBrainwash.Count)]
                : null;
            runner.StartBurst(player, OldBirdShots.ToArray(), brainwash, shots,
                _oldBirdFireRate, _oldBirdFireRateVariance, 0.92f, 65f);
        }

        /// <summary>
        /// Clones a sandworm prefab with all functional AI/netcode stripped out and its materials
        /// made translucent — a pure visual hallucination.
        /// </summary>
        private static void SpawnPhantomWorm(PlayerControllerB player, System.Random rng)
        {
            // Unlike the sound placements, this point lies in front of the player so the clone can
            // be seen.
            Vector3 pos = FindOutsideVisiblePoint(player, 14f, 26f, rng);

            // Keep the clone inactive while its components are stripped, then restore the prefab's state.
            bool wasActive = _sandWormPrefab.activeSelf;
            // Deactivating the prefab makes Instantiate create the clone inactive, so none of its
            // components wake before they are removed; the prefab's own state is restored right
            // after, because the same asset is cloned on later calls.
            _sandWormPrefab.SetActive(false);
            GameObject clone = Object.Instantiate(_sandWormPrefab, pos, Quaternion.Euler(0f, (float)(rng.NextDouble() * 360.0), 0f));
            _sandWormPrefab.SetActive(wasActive);
            clone.name = "HandicappedCompany_PhantomWorm";

            // DestroyImmediate is used because Destroy would wait until the end of the frame,
            // after the clone is activated below; every enemy, network, navigation, collision and
            // physics component is removed first so the clone cannot act, be hit or be registered.
            foreach (SandWormAI ai in clone.GetComponentsInChildren<SandWormAI>(true))
                Object.DestroyImmediate(ai);
            foreach (EnemyAI enemyAi in clone.GetComponentsInChildren<EnemyAI>(true))
                Object.DestroyImmediate(enemyAi);
            foreach (EnemyAICollisionDetect detect in clone.GetComponentsInChildren<EnemyAICollisionDetect>(true))
                Object.DestroyImmediate(detect);
            foreach (Unity.Netcode.NetworkBehaviour nb in clone.GetComponentsInChildren<Unity.Netcode.NetworkBehaviour>(true))
                Object.DestroyImmediate(nb);
            foreach (Unity.Netcode.NetworkObject no in clone.GetComponentsInChildren<Unity.Netcode.NetworkObject>(true))
                Object.DestroyImmediate(no);
            foreach (NavMeshAgent agent in clone.GetComponentsInChildren<NavMeshAgent>(true))
                Object.DestroyImmediate(agent);
            foreach (Collider col in clone.GetComponentsInChildren<Collider>(true))
                Object.DestroyImmediate(col);
            foreach (Rigidbody rb in clone.GetComponentsInChildren<Rigidbody>(true))
                Object.DestroyImmediate(rb);
            // Audio sources are only disabled, not destroyed, so the clone's own sounds stay
            // silent while the runner plays the chosen clips.
            foreach (AudioSource src in clone.GetComponentsInChildren<AudioSource>(true))
                src.enabled = false;

            // Every non-particle material is switched to transparent blending at 45% alpha.
            foreach (Renderer rend in clone.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers keep their materials and are not made translucent.
                if (rend is ParticleSystemRenderer)
                    continue;
                // Reading Renderer.materials gives this renderer its own material instances, so
                // these edits never reach the prefab's shared materials; the array must be
                // assigned back for the changes to apply.
                Material[] mats = rend.materials;
                for (int m = 0; m < mats.Length; m++)
                {
                    // Each property is set only when the shader has it, so materials on other
                    // shaders are left with whatever of these settings they lack.
                    if (mats[m] == null)
                        continue;
                    Material mat = mats[m];
                    if (mat.HasProperty("_SurfaceType"))
                        mat.SetFloat("_SurfaceType", 1f);
                    if (mat.HasProperty("_BlendMode"))
                        mat.SetFloat("_BlendMode", 0f);
                    if (mat.HasProperty("_AlphaCutoffEnable"))
                        mat.SetFloat("_AlphaCutoffEnable", 0f);
                    if (mat.HasProperty("_SrcBlend"))
                        mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    if (mat.HasProperty("_DstBlend"))
                        mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    if (mat.HasProperty("_ZWrite"))
                        mat.SetFloat("_ZWrite", 0f);
                    // The keyword and the transparent render queue are applied to every non-null
                    // material, whatever properties its shader has.
                    mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                    // Alpha 0.45 goes into _BaseColor when present, otherwise into _Color; a
                    // material with neither keeps its original alpha.
                    if (mat.HasProperty("_BaseColor"))
                    {
                        Color c = mat.GetColor("_BaseColor");
                        c.a = 0.45f;
                        mat.SetColor("_BaseColor", c);
                    }
                    else if (mat.HasProperty("_Color"))
                    {
                        Color c = mat.GetColor("_Color");
                        c.a = 0.45f;
                        mat.SetColor("_Color", c);
                    }
                    // Lets HDRP rebuild the material's keywords and pass state from the values
                    // just written, which the property writes alone do not do.
                    UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(mat);
                }
                rend.materials = mats;
            }

            // The runner is added while the clone is still inactive, then the clone is activated,
            // so it wakes with the enemy parts already gone.
            var runner = clone.AddComponent<PhantomWormRunner>();
            clone.SetActive(true);

            // Rumble and roar are each picked at random, or null when their pool is empty, along
            // with the cached emerge and ground-hit clips, which may also be null.
            AudioClip rumble = WormRumbles.Count > 0 ? WormRumbles[rng.Next(0, WormRumbles.Count)] : null;
            AudioClip roar = WormRoars.Count > 0 ? WormRoars[rng.Next(0, WormRoars.Count)] : null;
            runner.Run(rumble, _wormEmerge, roar, _wormHitGround);
        }

        private static Vector3 FindOutsideVisiblePoint(PlayerControllerB player, float minDist, float maxDist, System.Random rng)
        {
            // Used when ten samples miss the navigation mesh: straight ahead at minDist, not
            // snapped to the mesh.
            Vector3 fallback = player.transform.position + player.transform.forward * minDist;
            for (int i = 0; i < 10; i++)
            {
                // Yaw spans -75 to 75 degrees around the player's facing, a 150-degree arc in
                // front, so the clone appears where the player is looking.
                float yaw = (float)(rng.NextDouble() * 150.0 - 75.0);
                float dist = (float)(minDist + rng.NextDouble() * (maxDist - minDist));
                Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * player.transform.forward;
                Vector3 probe = player.transform.position + dir.normalized * dist;
                // The wide 6 m snap radius matches open ground, and the snapped position is
                // returned without any raise.
                if (NavMesh.SamplePosition(probe, out NavMeshHit hit, 6f, NavMesh.AllAreas))
                {
                    return hit.position;
                }
            }
            return fallback;
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Placement helpers
        // ─────────────────────────────────────────────────────────────────────

        private static void SpawnPathWalker(
            PlayerControllerB player,
            AudioClip[] stepClips,
            AudioClip endClip,
            float speed,
            float stepInterval,
            int stepCount,
            float minStartDist,
            float maxStartDist,
            float volume,
            bool preferBehindWall,
            bool multiLegOverlay = false)
        {
            // The start point comes from the shared placement helper, then a path is built from it
            // toward a spot near the player.
            Vector3 startPos = FindHallucinationPoint(player, minStartDist, maxStartDist, preferBehindWall);
            // The returned array always has at least two points, so waypoints[0] below is safe.
            Vector3[] waypoints = BuildNavMeshPath(player, startPos, maxStartDist);

            var go = new GameObject("HandicappedCompany_PathHallucination") { transform = { position = waypoints[0] } };
            var runner = go.AddComponent<HallucinationSoundRunner>();
            runner.StartPathWalker(
                player,
                waypoints,
                stepClips,
                endClip,
                speed,
                stepInterval,
                stepCount,
                volume,
                multiLegOverlay);
        }

        private static void SpawnOneShot(
            PlayerControllerB player,
            AudioClip clip,
            float minDist,
            float maxDist,
            bool preferBehindWall)
        {
            // A null clip spawns nothing, so callers can pass cached clips that were never found.
            if (clip == null)
                return;

            Vector3 pos = FindHallucinationPoint(player, minDist, maxDist, preferBehindWall);
            var go = new GameObject("HandicappedCompany_OneShotHallucination") { transform = { position = pos } };
            var runner = go.AddComponent<HallucinationSoundRunner>();
            runner.StartOneShot(player, clip, 0.88f);
        }

        /// <summary>
        /// Jester wound-up theme: reject spawns that have line-of-sight to the player's eyes (unrealistic).
        /// </summary>
        private static bool TryFindOccludedHallucinationPoint(
            PlayerControllerB player,
            float minDist,
            float maxDist,
            out Vector3 result)
        {
            System.Random rng = HandicapState.Instance.Rng;
            // Uses the game's collider and room mask when a round exists, so trigger volumes and
            // other layers do not count as cover.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -5;
            // The line-of-sight check targets the camera when there is one, otherwise a point 1.5
            // m above the player's feet.
            Vector3 eye = player.gameplayCamera != null
                ? player.gameplayCamera.transform.position
                : player.transform.position + Vector3.up * 1.5f;

            const int attempts = 16;
            for (int i = 0; i < attempts; i++)
            {
                // Yaw covers the full circle around the player's facing, so the hidden point may
                // lie in front.
                float yaw = (float)(rng.NextDouble() * 360.0);
                float dist = (float)(minDist + rng.NextDouble() * (maxDist - minDist));
                Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * player.transform.forward;
                Vector3 probe = player.transform.position + dir.normalized * dist;

                if (!NavMesh.SamplePosition(probe, out NavMeshHit hit, 5f, NavMesh.AllAreas))
                    continue;

                // The candidate is raised 0.9 m above the mesh, so the linecast starts at about
                // body height and not at the floor.
                Vector3 candidate = hit.position + Vector3.up * 0.9f;
                // Linecast returns true when something blocks the line from candidate to eye, so
                // the first blocked candidate is accepted.
                if (Physics.Linecast(candidate, eye, mask, QueryTriggerInteraction.Ignore))
                {
                    result = candidate;
                    return true;
                }
            }

            // After 16 misses the result is default and false tells the caller to use its
            // fallback.
            result = default;
            return false;
        }

        private static Vector3 FindHallucinationPoint(
            PlayerControllerB player,
            float minDist,
            float maxDist,
            bool preferBehindWall)
        {
            System.Random rng = HandicapState.Instance.Rng;
            // Used only if every sample misses the mesh: minDist straight behind the player and
            // raised 1.1 m, without snapping.
            Vector3 fallback = player.transform.position - player.transform.forward * minDist + Vector3.up * 1.1f;
            bool haveFallback = false;

            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -5;
            Vector3 eye = player.gameplayCamera != null
                ? player.gameplayCamera.transform.position
                : player.transform.position + Vector3.up * 1.5f;

            const int attempts = 10;
            for (int i = 0; i < attempts; i++)
            {
                // Yaw runs from 60 to 300 degrees off the player's facing, which leaves out a
                // 120-degree cone in front, so points fall at the sides or behind.
                float yaw = (float)(rng.NextDouble() * 240.0 + 60.0); // behind the player
                float dist = (float)(minDist + rng.NextDouble() * (maxDist - minDist));
                Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * player.transform.forward;
                Vector3 probe = player.transform.position + dir.normalized * dist;

                if (!NavMesh.SamplePosition(probe, out NavMeshHit hit, 5f, NavMesh.AllAreas))
                    continue;

                Vector3 candidate = hit.position + Vector3.up * 0.9f;
                // The first candidate on the mesh is kept, so when no hidden point turns up the
                // result is at least on walkable ground.
                if (!haveFallback)
                {
                    fallback = candidate;
                    haveFallback = true;
                }

                bool occluded = Physics.Linecast(candidate, eye, mask, QueryTriggerInteraction.Ignore);
                // Without the preference the first candidate on the mesh is returned at once; with
                // it, only a blocked line of sight ends the search early.
                if (!preferBehindWall || occluded)
                {
                    return candidate;
                }
            }

            return fallback;
        }

        private static Vector3[] BuildNavMeshPath(PlayerControllerB player, Vector3 startPos, float searchRadius)
        {
            System.Random rng = HandicapState.Instance.Rng;

            for (int attempt = 0; attempt < 6; attempt++)
            {
                // The target's direction is taken around world forward, not the player's facing,
                // in any direction, at 3.5 to 8 m from the player; for example a draw of 0.5 gives
                // 5.75 m.
                float yaw = (float)(rng.NextDouble() * 360.0);
                float targetDist = (float)(3.5 + rng.NextDouble() * 4.5);
                Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                Vector3 target = player.transform.position + dir * targetDist;

                if (NavMesh.SamplePosition(target, out NavMeshHit hit, 4f, NavMesh.AllAreas))
                {
                    var path = new NavMeshPath();
                    // Only a path with at least two corners is accepted, so the walker always has
                    // a leg to move along.
                    if (NavMesh.CalculatePath(startPos, hit.position, NavMesh.AllAreas, path)
                        && path.corners != null
                        && path.corners.Length >= 2)
                    {
                        var corners = new Vector3[path.corners.Length];
                        for (int c = 0; c < path.corners.Length; c++)
                        {
                            // Corners are raised 0.8 m so steps play above the floor rather than
                            // at mesh height.
                            corners[c] = path.corners[c] + Vector3.up * 0.8f;
                        }
                        return corners;
                    }
                }
            }

            // After six failed tries, a straight two-point path runs from the start to a point on
            // the line toward the player, min(4, 0.4 × searchRadius) from the player; every caller
            // passes a radius of 12 or more, so this distance is always 4 m.
            Vector3 fallbackTarget = player.transform.position
                + (startPos - player.transform.position).normalized * Mathf.Min(4f, searchRadius * 0.4f);
            return new[] { startPos, fallbackTarget };
        }
    }
}
