/*
 * Exercises the save system end to end on the in-memory scene and PlayerPrefs store. Each test
 * builds a SaveGameManager, a SaveGameMaster and objects whose Stats members are ticked through
 * their GameDataSaver's flags, then runs a frame so everything registers. It then saves, changes,
 * loads and checks both the restored members and the raw PlayerPrefs keys. Other tests drive
 * SaveGameMaster's profile, slot and tier-key bookkeeping directly, along with the respawning of
 * prefab clones, autosave on quit and pause, edit-mode ordering and a load that crosses scenes.
 * The store, scene and master flags are static, so tests run one at a time and the constructor
 * resets them.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public enum Mood { Calm, Angry }

/// <summary>
/// A serializable class held in a Stats field; the load test expects its int, string and float
/// array back after a save.
/// </summary>
[Serializable]
public class Loadout
{
    public int ammo;
    public string weapon;
    public float[] weights;
}

/// <summary>
/// One public field of each kind the saver handles, plus Health, a property; Tick finds members by
/// their place in GetFields or GetProperties, the order the flags use.
/// </summary>
public class Stats : MonoBehaviour
{
    public int i;
    public float f;
    public bool b;
    public string s;
    public Mood mood;
    public Color color;
    public Vector2 v2;
    public Vector3 v3;
    public Quaternion q;
    public int[] ia;
    public float[] fa;
    public bool[] ba;
    public string[] sa;
    public Color[] ca;
    public Vector2[] v2a;
    public Vector3[] v3a;
    public Quaternion[] qa;
    public Loadout loadout;
    public GameObject target;
    public Component part;
    public GameObject[] targets;
    public Component[] parts;
    public int Health { get; set; }
}

public class SaveGameTests
{
    // Each test starts from an empty store and scene, in play mode, in Level1.
    public SaveGameTests()
    {
        // Destroying each root also destroys its children, so the scene ends up empty; prefabs are
        // skipped, as FindObjectsOfType doesn't see them.
        foreach (Transform t in Object.FindObjectsOfType(typeof(Transform)))
        {
            if (t != null && t.parent == null) Object.Destroy(t.gameObject);
        }
        // The store and the master's pending-load flag are static, so an earlier test's keys and
        // state would otherwise leak in.
        PlayerPrefs.DeleteAll();
        SaveGameMaster.UnsetSaveGameLoadedFlag();
        Application.isEditor = false;
        Application.isPlaying = true;
        Application.levels = new string[] { "Menu", "Level1", "Level2" };
        // Level1 is index 1 in levels, which the save tests expect as the slot's sceneNum.
        Application.LoadLevel("Level1");
    }

    static SaveGameMaster NewScene()
    {
        new GameObject().AddComponent(typeof(SaveGameManager));
        return new GameObject().AddComponent(typeof(SaveGameMaster)) as SaveGameMaster;
    }

    // An object with a Stats component and a GameDataSaver whose members are ticked as the inspector does it.
    static Stats NewSaved(GameObject go, params string[] members)
    {
        // Stats is added before the saver, so the component list reads GameObject 0, Transform 1,
        // Stats 2, GameDataSaver 3.
        Stats stats = go.AddComponent(typeof(Stats)) as Stats;
        GameDataSaver saver = go.AddComponent(typeof(GameDataSaver)) as GameDataSaver;
        if (members.Length > 0) Tick(saver, stats, true, members);
        return stats;
    }

    static void Tick(GameDataSaver saver, Component c, bool ticked, params string[] members)
    {
        saver.BuildComponentFlagsList();
        int ci = saver.GetComponentIndex(c);
        foreach (string member in members)
        {
            // A name is tried as a field first, and as a property only when no field has it.
            int fi = Array.FindIndex(c.GetType().GetFields(), x => x.Name == member);
            if (fi >= 0)
            {
                saver.componentFlags[ci].fields[fi] = ticked;
                saver.UpdateFieldFromFlag(ci, fi);
            }
            else
            {
                int pi = Array.FindIndex(c.GetType().GetProperties(), x => x.Name == member);
                saver.componentFlags[ci].properties[pi] = ticked;
                saver.UpdatePropertyFromFlag(ci, pi);
            }
        }
    }

    static GameDataSaver SaverOf(Component c)
    {
        return c.gameObject.GetComponent(typeof(GameDataSaver)) as GameDataSaver;
    }

    static Stats[] Spawned()
    {
        System.Collections.Generic.List<Stats> found = new System.Collections.Generic.List<Stats>();
        foreach (GameDataSaver saver in Object.FindObjectsOfType(typeof(GameDataSaver)))
        {
            // Instantiate names spawned crates Crate(Clone); sorting by i gives a fixed order
            // whatever order the scene lists them in.
            if (saver.gameObject.name == "Crate(Clone)") found.Add(saver.gameObject.GetComponent(typeof(Stats)) as Stats);
        }
        found.Sort((x, y) => x.i.CompareTo(y.i));
        return found.ToArray();
    }

    [Fact]
    public void ExampleRunsAndPrintsRestoredValues()
    {
        StringWriter output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        // Console is restored in finally, so a failing Main doesn't leave later output captured.
        try { Program.Main(new string[0]); } finally { Console.SetOut(console); }

        // The values after load equal the HeroStats defaults that the example saved, not the ones
        // it changed them to.
        Assert.Contains("after load: level 1, speed 2.5, title Squire, position (1, 2, 3), alive True, scores 10 20 30, companion Companion", output.ToString());
        Assert.Contains("slot 0: First save, scene Main", output.ToString());
    }

    [Fact]
    public void SaveWritesSlotKeysAndMembersAndCreatesProfile()
    {
        SaveGameMaster master = NewScene();
        Stats stats = NewSaved(new GameObject(), "i");
        Stats second = NewSaved(new GameObject(), "s");   // same saveOrder, registered later
        stats.i = 7;
        second.s = "two";
        Application.RunFrame();

        master.Save("p", 0, "first");

        Assert.Equal(0, SaveGameMaster.FindProfileNum("p"));
        Assert.Equal("p", SaveGameMaster.GetActiveProfile());
        Assert.Equal(1, PlayerPrefs.GetInt("p.0.keyExists"));
        Assert.Equal("first", PlayerPrefs.GetString("p.0.name"));
        Assert.Equal("Level1", PlayerPrefs.GetString("p.0.sceneName"));
        Assert.Equal(1, PlayerPrefs.GetInt("p.0.sceneNum"));
        Assert.True(PlayerPrefs.HasKey("p.0.timeStamp"));
        // The slot's first object is the first registered saver, and its ID key holds its GUID in
        // the 32-digit N form.
        Assert.Equal(SaverOf(stats).ObjGUID.ToString("N"), PlayerPrefs.GetString("p.0.0.ID"));
        // Keys run profile.slot.object.member list.member: f0 is the first ticked field, and the
        // second object is number 1 because equal saveOrders keep registration order.
        Assert.Equal(7, PlayerPrefs.GetInt("p.0.0.0.f0"));
        Assert.Equal("two", PlayerPrefs.GetString("p.0.1.0.f0"));
    }

    [Fact]
    public void LoadRestoresEveryTickedMemberAndAMissingSlotChangesNothing()
    {
        SaveGameMaster master = NewScene();
        new GameObject().AddComponent(typeof(GameDataSaver));   // nothing ticked
        Stats stats = NewSaved(new GameObject(), "i", "f", "b", "s", "mood", "color", "v2", "v3", "q",
            "ia", "fa", "ba", "sa", "ca", "v2a", "v3a", "qa", "loadout", "Health");
        Application.RunFrame();
        stats.i = 3; stats.f = 1.5f; stats.b = true; stats.s = "hi"; stats.mood = Mood.Angry;
        stats.color = new Color(1f, 0.5f, 0f, 1f); stats.v2 = new Vector2(1f, 2f); stats.v3 = new Vector3(1f, 2f, 3f);
        stats.q = new Quaternion(0f, 1f, 0f, 0f); stats.ia = new int[] { 1, 2 }; stats.fa = new float[] { 0.5f, 2f };
        stats.ba = new bool[] { true, false }; stats.sa = new string[] { "a", "b c" };
        stats.ca = new Color[] { Color.white, new Color(0f, 0f, 0f, 0.5f) };
        stats.v2a = new Vector2[] { new Vector2(3f, 4f) }; stats.v3a = new Vector3[] { Vector3.zero, new Vector3(5f, 6f, 7f) };
        stats.qa = new Quaternion[] { Quaternion.identity };
        stats.loadout = new Loadout(); stats.loadout.ammo = 12; stats.loadout.weapon = "bow"; stats.loadout.weights = new float[] { 1f, 2f };
        stats.Health = 80;
        master.Save("p", 0, "all");

        // every member back to its default before the load
        Stats blank = new Stats();
        // Copies a fresh Stats' defaults into every field; Health is reset on its own since
        // GetFields skips properties, so each assert below can only pass through the load.
        foreach (System.Reflection.FieldInfo field in typeof(Stats).GetFields()) field.SetValue(stats, field.GetValue(blank));
        stats.Health = 0;
        master.Load("p", 0);

        Assert.Equal(3, stats.i); Assert.Equal(1.5f, stats.f); Assert.True(stats.b); Assert.Equal("hi", stats.s);
        Assert.Equal(Mood.Angry, stats.mood); Assert.Equal(new Color(1f, 0.5f, 0f, 1f), stats.color);
        Assert.Equal(new Vector2(1f, 2f), stats.v2); Assert.Equal(new Vector3(1f, 2f, 3f), stats.v3);
        Assert.Equal(new Quaternion(0f, 1f, 0f, 0f), stats.q); Assert.Equal(new int[] { 1, 2 }, stats.ia);
        Assert.Equal(new float[] { 0.5f, 2f }, stats.fa); Assert.Equal(new bool[] { true, false }, stats.ba);
        Assert.Equal(new string[] { "a", "b c" }, stats.sa);
        Assert.Equal(new Color[] { Color.white, new Color(0f, 0f, 0f, 0.5f) }, stats.ca);
        Assert.Equal(new Vector2[] { new Vector2(3f, 4f) }, stats.v2a);
        Assert.Equal(new Vector3[] { Vector3.zero, new Vector3(5f, 6f, 7f) }, stats.v3a);
        Assert.Equal(new Quaternion[] { Quaternion.identity }, stats.qa);
        Assert.Equal(12, stats.loadout.ammo); Assert.Equal("bow", stats.loadout.weapon);
        Assert.Equal(new float[] { 1f, 2f }, stats.loadout.weights);
        Assert.Equal(80, stats.Health);

        stats.i = 9;
        // Slot 1 was never saved, so loading it must leave i at 9.
        master.Load("p", 1);
        Assert.Equal(9, stats.i);
    }

    [Fact]
    public void ReferencesPointAtTheSameObjectsAfterLoad()
    {
        SaveGameMaster master = NewScene();
        Stats holder = NewSaved(new GameObject(), "target", "part", "targets", "parts");
        Stats later = NewSaved(new GameObject());   // saved after the holder, its components not yet gathered
        Stats other = NewSaved(new GameObject(), "i");
        // The orders are set before the frame in which the savers register, making the holder save
        // first.
        SaverOf(holder).saveOrder = 1;
        SaverOf(later).saveOrder = 2;
        SaverOf(other).saveOrder = 3;
        Application.RunFrame();
        holder.target = later.gameObject;
        holder.part = later;
        holder.targets = new GameObject[] { other.gameObject, later.gameObject };
        // Through the fallback count in GetComponentEZRef, later's Stats is stored as its GUID
        // with index 2 and other's Transform with index 1; the GameObjects use index 0.
        holder.parts = new Component[] { other.transform, later };
        master.Save("p", 0, "refs");

        holder.target = null; holder.part = null; holder.targets = null; holder.parts = null;
        // The queued references are linked only after every saver has loaded, so Assert.Same finds
        // the very same instances by GUID.
        master.Load("p", 0);

        Assert.Same(later.gameObject, holder.target);
        Assert.Same(later, holder.part);
        Assert.Equal(new GameObject[] { other.gameObject, later.gameObject }, holder.targets);
        Assert.Equal(new Component[] { other.transform, later }, holder.parts);
    }

    [Fact]
    public void ProfileAndGlobalTiersShareTheirDataAcrossSlotsAndProfiles()
    {
        SaveGameMaster master = NewScene();
        Stats profileWide = NewSaved(new GameObject(), "i");
        Stats world = NewSaved(new GameObject(), "s");
        Stats local = NewSaved(new GameObject(), "i");
        // profileWide writes under p.stats, shared by every slot of p; world writes under
        // ^global.world, shared by all profiles; local stays per slot.
        SaverOf(profileWide).saveTier = SaveGameMaster.SAVE_TIER.PROFILE;
        SaverOf(profileWide).tierKey = "stats";
        SaverOf(world).saveTier = SaveGameMaster.SAVE_TIER.GLOBAL;
        SaverOf(world).tierKey = "world";
        Application.RunFrame();

        profileWide.i = 5; world.s = "day"; local.i = 1;
        master.Save("p", 0, "zero");
        profileWide.i = 7; local.i = 2;
        master.Save("p", 1, "one");
        world.s = "night";
        master.Save("q", 0, "other profile");
        profileWide.i = 0; world.s = ""; local.i = 0;
        // Slot 0 gives local its own 1, but profileWide 7 and world night, the last values written
        // to their shared keys by the slot 1 and profile q saves.
        master.Load("p", 0);

        Assert.Equal(7, profileWide.i);
        Assert.Equal("night", world.s);
        Assert.Equal(1, local.i);
        Assert.Equal(7, PlayerPrefs.GetInt("p.stats.0.f0"));
        Assert.Equal("night", PlayerPrefs.GetString("^global.world.0.f0"));
        // Each tier key is listed once in its namespace's named0, named1, … entries.
        Assert.Equal("p.stats", PlayerPrefs.GetString("p.named0"));
        Assert.Equal("^global.world", PlayerPrefs.GetString("^global.named0"));
        // the slot's objects are numbered without the tier savers, so ClearSaveGame finds them all
        Assert.Equal(SaverOf(local).ObjGUID.ToString("N"), PlayerPrefs.GetString("p.0.0.ID"));
    }

    [Fact]
    public void TierKeyEntriesStayUniqueAndDenseAndClearWithTheirData()
    {
        Assert.True(SaveGameMaster.SetProfileTierKeyEntry("p", "a"));
        // A second entry for the same key is refused, so the list holds no duplicates.
        Assert.False(SaveGameMaster.SetProfileTierKeyEntry("p", "a"));
        SaveGameMaster.SetProfileTierKeyEntry("p", "b");
        SaveGameMaster.SetProfileTierKeyEntry("p", "c");
        PlayerPrefs.SetString("p.a.ID", "x");
        PlayerPrefs.SetInt("p.a.0.f0", 1);

        Assert.True(SaveGameMaster.DeleteProfileTierKey("p", "a"));
        Assert.False(SaveGameMaster.DeleteProfileTierKey("p", "a"));
        // After a is removed the later entries move down one, b to named0 and c to named1, so the
        // list has no gap.
        Assert.Equal("p.b", PlayerPrefs.GetString("p.named0"));
        Assert.Equal("p.c", PlayerPrefs.GetString("p.named1"));
        Assert.False(PlayerPrefs.HasKey("p.named2"));
        Assert.False(PlayerPrefs.HasKey("p.a.0.f0"));

        PlayerPrefs.SetString("p.b.ID", "x");
        PlayerPrefs.SetInt("p.b.0.p0", 1);
        // Clears every entry of p together with the data under each, field and property keys
        // alike.
        SaveGameMaster.ClearProfileTierKeys("p");
        Assert.False(PlayerPrefs.HasKey("p.named0"));
        Assert.False(PlayerPrefs.HasKey("p.b.0.p0"));

        SaveGameMaster.SetGlobalTierKeyEntry("g");
        SaveGameMaster.SetGlobalTierKeyEntry("h");
        PlayerPrefs.SetString("^global.h.ID", "x");
        PlayerPrefs.SetInt("^global.h.0.f0", 1);
        Assert.True(SaveGameMaster.DeleteGlobalTierKey("g"));
        Assert.Equal("^global.h", PlayerPrefs.GetString("^global.named0"));
        SaveGameMaster.ClearGlobalTierKeys();
        Assert.False(PlayerPrefs.HasKey("^global.named0"));
        Assert.False(PlayerPrefs.HasKey("^global.h.0.f0"));
    }

    [Fact]
    public void ProfilesAreKeptInADenseListAndDeletedWithTheirSavesAndTierKeys()
    {
        // With no profile yet, GetProfiles gives null, not an empty array.
        Assert.Null(SaveGameMaster.GetProfiles());
        Assert.Equal(0, SaveGameMaster.GetProfileCount());
        Assert.True(SaveGameMaster.CreateProfile("a"));
        Assert.True(SaveGameMaster.CreateProfile("b"));
        Assert.True(SaveGameMaster.CreateProfile("c"));
        Assert.False(SaveGameMaster.CreateProfile("a"));
        Assert.Equal(new string[] { "a", "b", "c" }, SaveGameMaster.GetProfiles());
        Assert.Equal(2, SaveGameMaster.FindProfileNum("c"));
        Assert.Equal(-1, SaveGameMaster.FindProfileNum("d"));
        // The next free profile slot is the count of profiles, here 3.
        Assert.Equal(3, SaveGameMaster.GetNextProfileSlot());
        Assert.Equal("c", SaveGameMaster.GetActiveProfile());

        SaveGameMaster master = NewScene();
        Stats stats = NewSaved(new GameObject(), "i");
        Stats profileWide = NewSaved(new GameObject(), "i");
        SaverOf(profileWide).saveTier = SaveGameMaster.SAVE_TIER.PROFILE;
        SaverOf(profileWide).tierKey = "stats";
        Application.RunFrame();
        // Saves slot 0 for b, which also writes b's profile tier data under b.stats.
        master.Save("b", 0, "b's save");
        SaveGameMaster.SetActiveProfile("b");

        // Deleting b shifts c down to index 1 and removes b's slots, slot keys, tier entries and
        // tier data; b was active, and the active profile becomes *none*.
        SaveGameMaster.DeleteProfile("b");

        Assert.Equal(new string[] { "a", "c" }, SaveGameMaster.GetProfiles());
        Assert.Equal(1, SaveGameMaster.FindProfileNum("c"));
        Assert.Equal(2, SaveGameMaster.GetProfileCount());
        Assert.False(SaveGameMaster.SaveGameExists("b", 0));
        Assert.False(PlayerPrefs.HasKey("b.0.0.0.f0"));
        Assert.False(PlayerPrefs.HasKey("b.named0"));
        Assert.False(PlayerPrefs.HasKey("b.stats.0.f0"));
        Assert.Equal("*none*", SaveGameMaster.GetActiveProfile());
    }

    [Fact]
    public void SlotsAreListedAndCountedUpToTheFirstGapOrAtLeastToSlot()
    {
        SaveGameMaster master = NewScene();
        NewSaved(new GameObject(), "i");
        Application.RunFrame();
        master.Save("p", 0, "zero");
        // Slot 1 is left empty so that the counts below show where the gap stops a scan.
        master.Save("p", 2, "two");
        SaveGameMaster.CreateProfile("nobody");

        Assert.True(SaveGameMaster.SaveGameExists("p", 2));
        Assert.False(SaveGameMaster.SaveGameExists("p", 1));
        // Counting stops at the first empty slot, 1, so only slot 0 counts; asked to reach at
        // least slot 3, the scan passes the gap and finds slots 0 and 2.
        Assert.Equal(1, SaveGameMaster.GetSaveGameCount("p"));
        Assert.Equal(2, SaveGameMaster.GetSaveGameCount("p", 3));
        SaveGameInfo[] saves = SaveGameMaster.GetSaveGames("p", 3);
        Assert.Equal(2, saves.Length);
        Assert.Equal(2, saves[1].saveNum);
        Assert.Equal("two", saves[1].name);
        Assert.Equal("Level1", saves[1].sceneName);
        Assert.Equal(1, saves[1].sceneNum);
        Assert.Single(SaveGameMaster.GetSaveGames("p"));
        // A profile with no saves lists null, and GetProfilesWithSaves leaves it out.
        Assert.Null(SaveGameMaster.GetSaveGames("nobody"));
        Assert.Equal(1, SaveGameMaster.GetNextSlotNum("p"));
        Assert.Equal("two", SaveGameMaster.GetSaveName("p", 2));
        Assert.Equal("Empty", SaveGameMaster.GetSaveName("p", 1));
        Assert.NotEqual("Empty", SaveGameMaster.GetSaveTimeStamp("p", 0));
        Assert.Equal("Empty", SaveGameMaster.GetSaveTimeStamp("p", 1));
        Assert.Equal(new string[] { "p" }, SaveGameMaster.GetProfilesWithSaves());
    }

    [Fact]
    public void ClearingRemovesASlotsKeysAndClearAllSavesStopsAtTheFirstEmptySlotPastAtLeastToSlot()
    {
        SaveGameMaster master = NewScene();
        NewSaved(new GameObject(), "i");
        NewSaved(new GameObject(), "s");
        Application.RunFrame();
        master.Save("p", 0, "zero");
        master.Save("p", 1, "one");
        master.Save("p", 3, "three");

        Assert.True(SaveGameMaster.ClearSaveGame("p", 0));
        Assert.False(SaveGameMaster.ClearSaveGame("p", 0));
        Assert.False(SaveGameMaster.SaveGameExists("p", 0));
        // Both objects' keys go, object 0's ID and object 1's field, since slot numbering has no
        // gaps for ClearSaveGame to miss.
        Assert.False(PlayerPrefs.HasKey("p.0.0.ID"));
        Assert.False(PlayerPrefs.HasKey("p.0.1.0.f0"));

        // Slot 0 is now empty, so ClearAllSaves without a bound stops at once and slot 1 survives.
        SaveGameMaster.ClearAllSaves("p");
        Assert.True(SaveGameMaster.SaveGameExists("p", 1));

        // With 3 the scan goes on past the empty slots and clears slots 1 and 3.
        SaveGameMaster.ClearAllSaves("p", 3);
        Assert.False(SaveGameMaster.SaveGameExists("p", 1));
        Assert.False(SaveGameMaster.SaveGameExists("p", 3));
        Assert.False(PlayerPrefs.HasKey("p.3.1.0.f0"));
    }

    [Fact]
    public void QuittingAndPausingAutosave()
    {
        SaveGameMaster master = NewScene();
        Stats stats = NewSaved(new GameObject(), "i");
        Application.RunFrame();
        // The quit and pause broadcasts reach the master, which saves to slot 4 under the name
        // Autosave.
        master.autoSaveOnExit = true;
        master.autoSaveSlot = 4;
        // As after a restart: the store holds the last run's profile, the cache is still empty.
        SaveGameMaster.SetActiveProfile("");
        PlayerPrefs.SetString("ActiveProfile", "p");
        stats.i = 11;

        Application.Quit();
        Assert.Equal("Autosave", SaveGameMaster.GetSaveName("p", 4));
        // The p in the key shows that the save took its profile from the store.
        Assert.Equal(11, PlayerPrefs.GetInt("p.4.0.0.f0"));

        // Cleared first, so the Autosave name read after Pause can only come from the pause.
        SaveGameMaster.ClearSaveGame("p", 4);
        Application.Pause();
        Assert.Equal("Autosave", SaveGameMaster.GetSaveName("p", 4));
    }

    [Fact]
    public void EditModeGivesASaveOrderAndTicksAddAndRemoveMembers()
    {
        Application.isEditor = true;
        Application.isPlaying = false;
        NewScene();
        Stats first = NewSaved(new GameObject());
        // With 5 the highest saveOrder in the scene, the second saver is handed 6.
        SaverOf(first).saveOrder = 5;
        Stats stats = NewSaved(new GameObject());
        GameDataSaver saver = SaverOf(stats);
        Application.RunFrame();

        Assert.Equal(6, saver.saveOrder);
        Assert.Equal(4, saver.componentFlags.Length);   // the GameObject, its Transform, Stats and the saver

        // Ticking adds the names to one member list for Stats, with fields and properties kept
        // apart and sorted.
        Tick(saver, stats, true, "i", "s", "Health");
        Assert.Single(saver.members);
        Assert.Equal(new string[] { "i", "s" }, saver.members[0].fields);
        Assert.Equal(new string[] { "Health" }, saver.members[0].properties);
        saver.BuildComponentFlagsList();
        // Rebuilt flags are ticked again from the member list: Stats is entry 2 and i is its first
        // field.
        Assert.True(saver.componentFlags[2].fields[0]);

        Tick(saver, stats, false, "i", "s", "Health");
        // Unticking every member leaves the list empty, and the member entry is dropped.
        Assert.Empty(saver.members);
    }

    // A prefab "Crate" holding a Stats with i ticked and a child "Lid" with s ticked.
    static GameObject NewCratePrefab()
    {
        GameObject prefab = Resources.NewPrefab("Crate");
        NewSaved(prefab, "i");
        GameObject lid = new GameObject();
        lid.name = "Lid";
        // Parented before NewSaved, so the lid's components are added while it sits inside the
        // prefab and get no Awake or Start.
        lid.transform.parent = prefab.transform;
        NewSaved(lid, "s");
        return prefab;
    }

    static Stats Spawn(GameObject prefab, int i, string lid)
    {
        GameObject crate = Object.Instantiate(prefab) as GameObject;
        Stats stats = crate.GetComponent(typeof(Stats)) as Stats;
        stats.i = i;
        LidOf(stats).s = lid;
        return stats;
    }

    static Stats LidOf(Stats crate)
    {
        foreach (Stats stats in Object.FindObjectsOfType(typeof(Stats)))
        {
            if (stats.transform.parent == crate.transform) return stats;
        }
        return null;
    }

    [Fact]
    public void LoadRecreatesExactlyTheSpawnedObjectsOfTheSave()
    {
        SaveGameMaster master = NewScene();
        GameObject prefab = NewCratePrefab();
        Stats holder = NewSaved(new GameObject(), "target");
        // holder.target points at the first crate, so the load must relink it to a respawned copy.
        Stats first = Spawn(prefab, 1, "one");
        Spawn(prefab, 2, "two");
        holder.target = first.gameObject;
        Application.RunFrame();
        master.Save("p", 0, "crates");

        // Between save and load the first crate goes and two more appear; the load should leave
        // exactly the two saved crates.
        Object.Destroy(first.gameObject);
        Spawn(prefab, 3, "three");
        Spawn(prefab, 4, "four");
        Application.RunFrame();
        master.Load("p", 0);

        Stats[] crates = Spawned();
        Assert.Equal(2, crates.Length);
        Assert.Equal(1, crates[0].i);
        Assert.Equal("one", LidOf(crates[0]).s);
        Assert.Equal(2, crates[1].i);
        Assert.Equal("two", LidOf(crates[1]).s);
        // Passes only if the respawned crate carries the saved GUID that the holder's reference
        // names.
        Assert.Same(crates[0].gameObject, holder.target);
    }

    [Fact]
    public void LoadingASlotSavedWithNoneSpawnedRemovesThoseSpawnedSince()
    {
        SaveGameMaster master = NewScene();
        GameObject prefab = NewCratePrefab();
        Application.RunFrame();
        // Nothing is spawned at the save, so the slot has no dyn0 key and the load only removes
        // clones.
        master.Save("p", 0, "none");

        Spawn(prefab, 1, "one");
        Application.RunFrame();
        master.Load("p", 0);

        Assert.Empty(Spawned());
    }

    [Fact]
    public void ASaveFromAnotherSceneIsLoadedOnceThatSceneIsBuilt()
    {
        Application.LoadLevel("Level2");
        SaveGameMaster master = NewScene();
        Stats stats = NewSaved(new GameObject(), "i");
        stats.i = 42;
        Application.RunFrame();
        master.Save("p", 0, "in level 2");

        Application.LoadLevel("Level1");
        new GameObject().AddComponent(typeof(SaveGameManager));
        Application.RunFrame();
        // Loading a slot from another scene switches the level first; the values come in later.
        SaveGameMaster.instance.Load("p", 0);
        Assert.Equal("Level2", Application.loadedLevelName);

        // Each manager checks for a pending load only once, so Level2 needs its own; RunFrame
        // starts the savers before that Update, so the pending load finds them and then clears the
        // flag.
        stats = NewSaved(new GameObject(), "i");   // Level2's scene file, built by the host
        new GameObject().AddComponent(typeof(SaveGameManager));
        Application.RunFrame();

        Assert.Equal(42, stats.i);
        Assert.False(SaveGameMaster.saveGameLoaded);
        Assert.Equal("Level2", SaveGameMaster.lastSavedSceneName);
        Assert.Equal(2, SaveGameMaster.lastSavedSceneNum);
    }
}
