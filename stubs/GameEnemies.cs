/*
 * Stand-in for the game's creatures and traps: the prefab components whose sound fields the
 * hallucinations read. They have no behaviour.
 */
using Unity.Netcode;
using UnityEngine;

public class EnemyAI : NetworkBehaviour
{
}

public class EnemyAICollisionDetect : MonoBehaviour
{
}

public class PlayAudioAnimationEvent : MonoBehaviour
{
    public AudioClip audioClip;
    public AudioClip[] randomClips;
    public AudioClip[] randomClips2;
}

public class CrawlerAI : EnemyAI
{
    public AudioClip[] longRoarSFX;
    public AudioClip[] hitWallSFX;
}

public class SpringManAI : EnemyAI
{
    public AudioClip[] springNoises;
}

public class FlowermanAI : EnemyAI
{
    public AudioClip crackNeckSFX;
    public AudioSource creatureAngerVoice;
}

public class JesterAI : EnemyAI
{
    public AudioClip popGoesTheWeaselTheme;
    public AudioClip popUpSFX;
}

public class HoarderBugAI : EnemyAI
{
    public AudioClip[] chitterSFX;
    public AudioClip[] angryScreechSFX;
}

public class SandSpiderAI : EnemyAI
{
    public AudioClip[] footstepSFX;
}

public class DressGirlAI : EnemyAI
{
    public AudioClip skipWalkSFX;
    public AudioClip breathingSFX;
    public AudioClip[] appearStaringSFX;
}

public class NutcrackerEnemyAI : EnemyAI
{
    public AudioClip aimSFX;
    public AudioClip kickSFX;
    public AudioClip[] torsoFinishTurningClips;
}

public class CentipedeAI : EnemyAI
{
    public AudioClip hitGroundSFX;
}

public class MouthDogAI : EnemyAI
{
    public AudioClip screamSFX;
    public AudioClip breathingSFX;
}

public class BaboonBirdAI : EnemyAI
{
    public AudioClip[] cawScreamSFX;
    public AudioClip[] cawLaughSFX;
}

public class SandWormAI : EnemyAI
{
    public AudioClip[] groundRumbleSFX;
    public AudioClip[] roarSFX;
    public AudioClip emergeFromGroundSFX;
    public AudioClip hitGroundSFX;
}

public class RadMechAI : EnemyAI
{
    public AudioClip[] shootGunSFX;
    public AudioSource LocalLRADAudio;
    public AudioSource LocalLRADAudio2;
    public GameObject lradAudioPrefab;
    public GameObject lradAudio2Prefab;
    public float fireRate;
    public float fireRateVariance;
}

public class ForestGiantAI : EnemyAI
{
    public AudioSource farWideSFX;
}

public class Turret : NetworkBehaviour
{
    public AudioClip detectPlayerSFX;
}

public class Landmine : NetworkBehaviour
{
    public AudioClip mineTrigger;
    public AudioClip minePress;
}
