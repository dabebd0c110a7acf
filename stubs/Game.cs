/*
 * A plain stand-in for the game's own classes that the plug-in patches and reads, in the global
 * namespace as the game has them. A rock drops what its table's GetDropList returns into its
 * Dropped list, where the game would spawn the items. The game methods are never inlined, so a
 * Harmony patch on them is seen by every caller.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class HitData
{
}

public sealed class DropTable
{
    public List<GameObject> m_drops = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList()
    {
        return new List<GameObject>(m_drops);
    }
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetItemPrefab(string name)
    {
        return m_items.Find(item => item.name == name);
    }
}

public sealed class MineRock : MonoBehaviour
{
    public DropTable m_dropItems;
    public readonly List<GameObject> Dropped = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        Dropped.AddRange(m_dropItems.GetDropList());
    }
}

public sealed class MineRock5 : MonoBehaviour
{
    public DropTable m_dropItems;
    public readonly List<GameObject> Dropped = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DamageArea(int hitAreaIndex, HitData hit)
    {
        Dropped.AddRange(m_dropItems.GetDropList());
        return true;
    }
}

public sealed class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed;
    public readonly List<GameObject> Dropped = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed()
    {
        Dropped.AddRange(m_dropWhenDestroyed.GetDropList());
    }
}
