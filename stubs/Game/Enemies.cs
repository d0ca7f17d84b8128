// Stand-in for the game's enemies, items and hazards (the game cannot be had here): enemies with health that hits
// lower, their hit colliders, grabbable items (the walkie-talkie among them), the landmine's explosion and the
// turret's firing sound. Nothing here walks, hunts or shoots.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath
{
    Unknown,
    Gravity,
    Blast,
    Gunshots,
}

public class EnemyAI : NetworkBehaviour
{
    public int enemyHP = 3;
    public bool isEnemyDead;

    // Each hit takes force from the health; at 0 the enemy is dead.
    public virtual void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null,
        bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead)
        {
            return;
        }
        enemyHP = Mathf.Max(0, enemyHP - force);
        isEnemyDead = enemyHP <= 0;
    }
}

// On an enemy's hit collider (layer Enemies), pointing at the enemy.
public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;
}

public class PumaAI : EnemyAI
{
    // The puma no longer counts the tree, which is gone.
    public void RemoveTree(GameObject tree)
    {
        if (tree != null)
        {
            Destroy(tree);
        }
    }
}

public class PufferAI : EnemyAI
{
    public GameObject smokePrefab;
}

public class RadMechAI : EnemyAI
{
    public ParticleSystem smokeLeftLeg;
}

public class GrabbableObject : NetworkBehaviour
{
    public bool isBeingUsed;

    public void EnableItemMeshes(bool enable)
    {
        foreach (Renderer part in GetComponentsInChildren<Renderer>(true))
        {
            part.enabled = enable;
        }
    }
}

public class JetpackItem : GrabbableObject
{
    public ParticleSystem smokeTrailParticle;
}

public class WalkieTalkie : GrabbableObject
{
    public AudioClip[] startTransmissionSFX, stopTransmissionSFX;
}

public class Turret : NetworkBehaviour
{
    public AudioClip firingSFX;
}

public class Landmine : NetworkBehaviour
{
    // Players within killRange die; those within damageRange take nonLethalDamage. The effect is the override
    // prefab or the round's explosion, when there is one.
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f,
        float damageRange = 1f, int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null,
        bool goThroughCar = false)
    {
        StartOfRound round = StartOfRound.Instance;
        GameObject effect = overridePrefab != null ? overridePrefab : round != null ? round.explosionPrefab : null;
        if (spawnExplosionEffect && effect != null)
        {
            Destroy(Instantiate(effect, explosionPosition, Quaternion.identity), 5f);
        }
        if (round == null || round.allPlayerScripts == null)
        {
            return;
        }
        foreach (PlayerControllerB player in round.allPlayerScripts)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead)
            {
                continue;
            }
            float distance = Vector3.Distance(player.transform.position + Vector3.up, explosionPosition);
            if (distance < killRange)
            {
                player.DamagePlayer(100, true, true, CauseOfDeath.Blast, 0, false, Vector3.zero);
            }
            else if (distance < damageRange)
            {
                player.DamagePlayer(nonLethalDamage, true, true, CauseOfDeath.Blast, 0, false, Vector3.zero);
            }
        }
    }
}
