// Stand-in for TDTK's ObjectPoolManager (TDTK tower-defense toolkit, global namespace): spawning instantiates,
// unspawning destroys; there is no pooling.

using UnityEngine;

/// <summary>Spawns and removes effect and projectile objects.</summary>
public static class ObjectPoolManager
{
    /// <summary>An instance of prefab at pos/rot, destroyed after lifetime seconds when lifetime &gt; 0.</summary>
    public static GameObject Spawn(GameObject prefab, Vector3 pos, Quaternion rot, float lifetime)
    {
        if (prefab == null)
        {
            return null;
        }
        GameObject go = Object.Instantiate(prefab, pos, rot);
        if (lifetime > 0f)
        {
            go.AddComponent<PoolLifetime>().left = lifetime;
        }
        return go;
    }

    /// <summary>Removes a spawned object.</summary>
    public static void Unspawn(GameObject go)
    {
        if (go != null)
        {
            Object.Destroy(go);
        }
    }
}

/// <summary>Destroys its object when its lifetime (scaled seconds) has run out.</summary>
internal class PoolLifetime : MonoBehaviour
{
    public float left;

    private void Update()
    {
        left -= Time.deltaTime;
        if (left <= 0f)
        {
            Destroy(gameObject);
        }
    }
}
