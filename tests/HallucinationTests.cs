/*
 * Paranoid's hallucinations: sounds from the level's creatures, traps and footsteps, played by
 * runners placed around the player, muffled behind colliders; the phantom worm; the clip pools
 * collected once and collected again after the round manager's teardown.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace HandicappedCompany.Tests
{
    public class HallucinationTests : RoundTest
    {
        [Theory]
        [InlineData(false, "step-concrete-1")]
        [InlineData(true, "spider-step-1")]
        public void AParanoidPlayerAfterLandingHearsTheLevelsCreatures(bool inside, string firstSound)
        {
            // The 2 s after the first hallucination let the runner go on playing, so the log holds
            // more than its opening sound.
            string log = Hallucinate(0, inside) + Play(2f);

            // Trim drops any leading blank line, so the first entry has to be the footstep, and
            // its name differs between outside and inside.
            Assert.StartsWith($"[audio] {firstSound} at", log.Trim());
            if (!inside)
                Assert.Contains("[audio] dog-scream", log);
        }

        [Theory]
        [InlineData(false, "Dog", "giant-far")]
        [InlineData(true, "Spider", "crawler-roar")]
        public void AVariantWhosePoolIsEmptyFallsBackToItsSidesOneShots(bool inside, string removed, string oneShot)
        {
            // Removing every enemy of that prefab empties the variant's clip pool on that side, so
            // the draw that would pick it has nothing to play.
            SelectableLevel moon = Scene.Start.levels[0];
            (inside ? moon.Enemies : moon.OutsideEnemies).RemoveAll(e => e.enemyType.enemyPrefab.name == removed);

            string log = Hallucinate(0, inside);

            // Exactly one sound means the fallback plays a single one-shot and does not also start
            // a runner.
            Assert.Single(Regex.Matches(log, @"\[audio\]"));
            Assert.Contains($"[audio] {oneShot} at", log);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void NothingPlaysWithoutClips(bool inside)
        {
            // A moon with no enemies and no footstep surfaces leaves every pool empty on both
            // sides.
            Scene.Start.levels = new[] { new SelectableLevel { PlanetName = "Bare moon" } };
            Scene.Start.footstepSurfaces = null;
            SetConfig("HallucinationMinInterval = 3", "HallucinationMaxInterval = 3");
            OnlyEnable(HandicapType.Paranoid);
            Roll();
            Land();
            Scene.Local.isInsideFactory = inside;

            // At a 3 s interval, 30 s gives about ten chances, and none of them may make a sound.
            Assert.DoesNotContain("[audio]", Play(30f));
        }

        [Fact]
        public void ARunnerIsMuffledWhileAColliderHidesItAndClearsOnceInSightThenGoes()
        {
            Scene.Pillar.transform.position = new Vector3(7.5f, 1f, 4.3f);
            Scene.Pillar.GetComponent<Collider>().radius = 1f;

            string log = Hallucinate(0, inside: false);
            // Setting this only after the first hallucination keeps later sounds in the log from
            // this one runner.
            State.NextHallucinationDelay = 100f;
            log += Play(2f);

            Assert.Contains("cutoff 850 Hz", log.Split('\n')[0]);
            // A range and not an exact value: once the runner is in sight the cutoff is only
            // required to open to roughly full band.
            Assert.InRange(int.Parse(Regex.Match(log, @"dog-scream .* cutoff (\d+) Hz").Groups[1].Value), 20000, 22000);
            Assert.NotNull(GameObject.Find("HandicappedCompany_PathHallucination"));
            // The runner object still exists at 2 s, and 3 s later it has to be gone.
            Play(3f);
            Assert.Null(GameObject.Find("HandicappedCompany_PathHallucination"));
        }

        [Fact]
        public void ThePhantomWormIsAStrippedTranslucentCloneInFrontThatSurfacesAndGoes()
        {
            GameObject prefab = Scene.Start.levels[0].OutsideEnemies.Single(e => e.enemyType.enemyPrefab.name == "Worm").enemyType.enemyPrefab;

            // The draw of 0.25, unlike the 0 used elsewhere, leads to the phantom worm.
            string log = Hallucinate(0.25, inside: false);
            State.NextHallucinationDelay = 100f;
            GameObject worm = GameObject.Find("HandicappedCompany_PhantomWorm");

            // The player keeps the identity rotation and faces +z, so z > 0 puts the worm in front
            // of them.
            Assert.True(worm.transform.position.z > 0f);
            Assert.Empty(worm.GetComponentsInChildren<EnemyAI>(true));
            Assert.Empty(worm.GetComponentsInChildren<EnemyAICollisionDetect>(true));
            Assert.Empty(worm.GetComponentsInChildren<NetworkObject>(true));
            Assert.Empty(worm.GetComponentsInChildren<NavMeshAgent>(true));
            Assert.Empty(worm.GetComponentsInChildren<Collider>(true));
            Assert.Empty(worm.GetComponentsInChildren<Rigidbody>(true));
            Assert.False(worm.GetComponent<AudioSource>().enabled);
            Renderer[] renderers = worm.GetComponentsInChildren<Renderer>(true);
            Material skin = renderers.Single(r => !(r is ParticleSystemRenderer)).materials[0];
            // Alpha 0.45 on the clone's own material, with render queue 3000 for the transparent
            // range, makes the body translucent, while the particle renderers are kept in the
            // opaque queue 2000.
            Assert.Equal(0.45f, skin.GetColor("_BaseColor").a);
            Assert.Equal(3000, skin.renderQueue);
            Assert.All(renderers.OfType<ParticleSystemRenderer>(), r => Assert.Equal(2000, r.materials[0].renderQueue));
            // The prefab's shared material still has alpha 1 and the prefab stays inactive, so the
            // clone was changed without touching the level's prefab.
            Assert.Equal(1f, prefab.GetComponentInChildren<Renderer>(true).sharedMaterials[0].GetColor("_BaseColor").a);
            Assert.False(prefab.activeSelf);

            // Surfacing takes up to 4.3 s, and the worm has to be gone 2.5 s after that.
            log += Play(4.3f);
            Assert.Contains("[animator] Worm body: emerge = True", log);
            Assert.Contains("[audio] worm-hit-ground", log);
            Play(2.5f);
            Assert.Null(GameObject.Find("HandicappedCompany_PhantomWorm"));
        }

        [Fact]
        public void ThePoolsAreCollectedOnceAndAgainAfterTheRoundManagersTeardown()
        {
            Assert.Contains("[audio] dog-scream", Hallucinate(0, inside: false) + Play(2f));
            // The new clip is a one-second mono clip at 44100 Hz; swapping it into the prefab
            // checks whether the pools are read again.
            Scene.Start.levels[0].OutsideEnemies[0].enemyType.enemyPrefab.GetComponent<MouthDogAI>().screamSFX =
                AudioClip.Create("new-scream", 44100, 1, 44100, false);
            // The old scream still plays, so the pools were collected once and kept.
            Assert.Contains("[audio] dog-scream", Play(3f));

            // Destroying the round manager and adding a fresh one is the teardown after which the
            // pools have to be collected again, and from then on the new clip is the one heard.
            UnityEngine.Object.DestroyImmediate(Scene.Round);
            Scene.Round = Scene.Start.gameObject.AddComponent<RoundManager>();

            Assert.Contains("[audio] new-scream", Play(5f));
        }

        /// <summary>Paranoid on the landed moon, with one hallucination every 3 s, the first one played.</summary>
        private string Hallucinate(double random, bool inside)
        {
            SetConfig("HallucinationMinInterval = 3", "HallucinationMaxInterval = 3");
            // Fixing the draw before Roll and Land keeps the first hallucination's choice
            // repeatable.
            FixRandom(random);
            OnlyEnable(HandicapType.Paranoid);
            Roll();
            Land();
            // The side is set after landing, and the first hallucination at 3 s uses it.
            Scene.Local.isInsideFactory = inside;
            // 3.1 s runs 155 frames of 0.02 s, just past the first 3 s interval.
            return Play(3.1f);
        }
    }
}
