/*
 * The host's part: fills ObjectDB, loads the plug-in as BepInEx does, then mines the stand-in
 * game's rocks, destroys its obsidian veins and prints what each dropped. The first argument is
 * the number of hits and veins (100).
 * Settings come from BepInEx/config/dalsalix.herecomesthevein.cfg under the working directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HereComesTheVein;
using UnityEngine;

int hits = args.Length > 0 && int.TryParse(args[0], out int given) ? given : 100;

ObjectDB objectDB = new GameObject("_GameMain").AddComponent<ObjectDB>();
foreach (string item in new[] { "CopperOre", "IronOre", "Stone", "SurtlingCore", "Coal", "TinOre", "Obsidian" })
{
    objectDB.m_items.Add(new GameObject(item));
}

HereComesTheVeinPlugin plugin = new GameObject("BepInEx_Manager").AddComponent<HereComesTheVeinPlugin>();

MineRock rock = new GameObject("rock3_copper(Clone)").AddComponent<MineRock>();
rock.m_dropItems = Table("CopperOre", "Stone");
for (int i = 0; i < hits; i++)
{
    rock.RPC_Hit(0L, new HitData(), 0);
}

MineRock5 area = new GameObject("rock4_copper(Clone)").AddComponent<MineRock5>();
area.m_dropItems = Table("CopperOre", "Stone");
for (int i = 0; i < hits; i++)
{
    area.DamageArea(i, new HitData());
}

// Each vein is destroyed once; what it drops beyond its table's two Obsidian is its bonus.
List<GameObject> veinDrops = new();
List<int> bonuses = new();
DropOnDestroyed other = new GameObject("Rock_4(Clone)").AddComponent<DropOnDestroyed>();
other.m_dropWhenDestroyed = Table("Obsidian", "Stone");
for (int i = 0; i < hits; i++)
{
    DropOnDestroyed vein = new GameObject("MineRock_Obsidian(Clone)").AddComponent<DropOnDestroyed>();
    vein.m_dropWhenDestroyed = Table("Obsidian", "Obsidian");
    vein.OnDestroyed();
    veinDrops.AddRange(vein.Dropped);
    bonuses.Add(vein.Dropped.Count - 2);
    other.OnDestroyed();
}

// A table outside any rock, as other game code asks for drops.
List<GameObject> outside = Table("CopperOre", "Stone").GetDropList();

Print($"MineRock, {hits} hits", rock.Dropped);
Print($"MineRock5, {hits} areas", area.Dropped);
Print($"MineRock_Obsidian, {hits} veins", veinDrops);
Console.WriteLine("Bonus IronOre per vein: " + string.Join(", ", bonuses.GroupBy(bonus => bonus).OrderBy(group => group.Key).Select(group => $"{group.Key} in {group.Count()} veins")));
Print($"Rock_4, destroyed {hits} times", other.Dropped);
Print("Table outside any rock", outside);

UnityEngine.Object.Destroy(plugin);
rock.Dropped.Clear();
rock.RPC_Hit(0L, new HitData(), 0);
Print("MineRock after unload, 1 hit", rock.Dropped);

DropTable Table(params string[] items)
{
    return new DropTable { m_drops = items.Select(objectDB.GetItemPrefab).ToList() };
}

static void Print(string source, List<GameObject> drops)
{
    Console.WriteLine($"{source}: " + string.Join(", ", drops.GroupBy(drop => drop.name).Select(group => $"{group.Count()} {group.Key}")));
}
