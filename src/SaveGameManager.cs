/*
 * Keeps the scene's GameDataSavers in one list ordered by saveOrder and passes a profile slot's
 * Save and Load to each with its own key suffix: "0", "1", … for scene objects and "dyn0", "dyn1",
 * … for spawned clones. Load removes every clone, reloads the scene savers, respawns the saved
 * clones from Resources and only then links references, which are queued during the load as
 * member, ID and target. A reference is kept as the owning object's GUID plus a component index
 * and resolved by searching the scene's savers for that GUID.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Reflection;

public class SaveGameManager : MonoBehaviour
{
    private static SaveGameManager s_Instance = null;

    // Registered savers in saveOrder; equal orders stay in the order they registered.
    protected ArrayList saveObjects = new ArrayList();
    // References read during a load, as {member, EZReferenceID or string[] of IDs, component}.
    protected ArrayList pendingRefs = new ArrayList();
    private bool m_pendingLoadChecked = false;

    public static SaveGameManager instance
    {
        get
        {
            if (s_Instance == null)
            {
                s_Instance = FindObjectOfType(typeof(SaveGameManager)) as SaveGameManager;

                if (s_Instance == null)
                {
                    GameObject managerGO = new GameObject();
                    managerGO.name = "Save Game Manager";
                    s_Instance = managerGO.AddComponent(typeof(SaveGameManager)) as SaveGameManager;
                }
            }

            return s_Instance;
        }
    }

    public static bool Exists()
    {
        return FindObjectOfType(typeof(SaveGameManager)) != null;
    }

    public virtual void Awake()
    {
        if (s_Instance != null)
        {
            Debug.LogError("You can only have one instance of this singleton object in existence.");
        }
        else
        {
            s_Instance = this;
        }
    }

    // Completes a load that SaveGameMaster.Load started from another scene, in the first frame,
    // once every saver of this scene has registered in its Start.
    void Update()
    {
        // The check runs once per manager, in its first Update; RunFrame calls every pending Start
        // before any Update, so the scene's savers have registered by then.
        if (m_pendingLoadChecked) return;
        m_pendingLoadChecked = true;

        if (SaveGameMaster.saveGameLoaded && Application.loadedLevelName == SaveGameMaster.lastSavedSceneName)
        {
            Load(SaveGameMaster.GetActiveProfile(), SaveGameMaster.saveGameNum);
            SaveGameMaster.UnsetSaveGameLoadedFlag();
        }
    }

    public int AddSaveObject(GameDataSaver saver)
    {
        // in the editor, hand out the next saveOrder after every one the scene uses
        if (Application.isEditor && (Application.isPlaying == false))
        {
            // Nothing is registered in edit mode; the saver only learns an order one above the
            // highest in the scene, so with 5 the highest present it gets 6.
            int lastOrder = 0;
            foreach (GameDataSaver other in FindObjectsOfType(typeof(GameDataSaver)))
            {
                if (other.saveOrder > lastOrder) { lastOrder = other.saveOrder; }
            }
            return lastOrder + 1;
        }

        if (saveObjects.Contains(saver) == false)
        {
            // Walks back only past savers with a greater saveOrder, so with orders [1, 3, 3] a new
            // 2 goes in at index 1 and a new 3 after both 3s.
            int i = saveObjects.Count;
            while (i > 0 && ((GameDataSaver) saveObjects[i - 1]).saveOrder > saver.saveOrder) { i--; }
            saveObjects.Insert(i, saver);
        }
        // Instantiate names copies with a (Clone) suffix, which marks them as spawned; a GUID is
        // made only while the saver has none.
        if (saver.CapturedName.EndsWith("(Clone)")) { saver.IsDynamic = true; }
        if (saver.ObjGUID == Guid.Empty) { saver.ObjGUID = Guid.NewGuid(); }
        return saver.saveOrder;
    }

    public virtual void Save(string profile, int saveNum)
    {
        int objNum = 0;
        int dynNum = 0;

        // Scene savers and spawned savers are numbered separately; a saver that doesn't write to
        // the slot is still called but leaves its number to the next one.
        foreach (GameDataSaver saver in LiveSaveObjects())
        {
            if (saver.IsDynamic)
            {
                saver.Save(profile, saveNum, "dyn" + dynNum);
                if (SavesToSlot(saver)) { dynNum++; }
            }
            else
            {
                saver.Save(profile, saveNum, "" + objNum);
                if (SavesToSlot(saver)) { objNum++; }
            }
        }
    }

    public virtual void Load(string profile, int saveNum)
    {
        string saveKey = profile + "." + saveNum + ".";
        int objNum = 0;

        pendingRefs.Clear();

        // the spawned objects present go, and those of the save are made again from their prefabs
        foreach (GameDataSaver saver in FindObjectsOfType(typeof(GameDataSaver)))
        {
            // All current clones go first, including ones spawned after the save, so only the
            // save's spawned objects exist afterwards.
            if (saver.CapturedName.EndsWith("(Clone)")) { Destroy(saver.gameObject); }
        }

        // Same numbering rule as Save, so each scene saver reads the suffix it wrote, provided the
        // scene's savers and orders are unchanged.
        foreach (GameDataSaver saver in LiveSaveObjects())
        {
            saver.Load(profile, saveNum, "" + objNum);
            if (SavesToSlot(saver)) { objNum++; }
        }

        // Stops at the first missing dynN.ID, which is why Save numbers spawned savers without
        // gaps.
        for (int dynNum = 0; PlayerPrefs.HasKey(saveKey + "dyn" + dynNum + ".ID"); dynNum++)
        {
            GameObject prefab = Resources.Load(PlayerPrefs.GetString(saveKey + "dyn" + dynNum + ".name")) as GameObject;
            GameObject spawned = Instantiate(prefab) as GameObject;
            GameDataSaver saver = spawned.GetComponent(typeof(GameDataSaver)) as GameDataSaver;
            AddSaveObject(saver);
            saver.Load(profile, saveNum, "dyn" + dynNum);
        }

        // Runs last, so references to objects respawned just above can be resolved.
        LinkReferences();
    }

    // Only savers that write their ID under the slot take a number, so that the numbers stay
    // without gaps for SaveGameMaster.ClearSaveGame.
    protected static bool SavesToSlot(GameDataSaver saver)
    {
        return (saver.saveTier == SaveGameMaster.SAVE_TIER.SAVEGAME) && (saver.members != null);
    }

    protected ArrayList LiveSaveObjects()
    {
        ArrayList live = new ArrayList();
        foreach (GameDataSaver saver in saveObjects)
        {
            if (saver != null) { live.Add(saver); }
        }
        saveObjects = live;
        return saveObjects;
    }

    public EZReferenceID GetGOEZRef(GameObject go)
    {
        GameDataSaver saver = (go == null) ? null : go.GetComponent(typeof(GameDataSaver)) as GameDataSaver;
        // An object without a GameDataSaver is stored as the empty ID, which FindReference turns
        // back into null.
        if (saver == null) { return new EZReferenceID(""); }

        return new EZReferenceID(saver.ObjGUID, 0);
    }

    public EZReferenceID GetComponentEZRef(Component c)
    {
        GameDataSaver saver = (c == null) ? null : c.gameObject.GetComponent(typeof(GameDataSaver)) as GameDataSaver;
        if (saver == null) { return new EZReferenceID(""); }

        // a saver gathers its components only when it saves or loads; until then count them the same way here
        int index = saver.GetComponentIndex(c);
        // Counts as the saver will: index 0 is the GameObject, so on an object holding a
        // Transform, Stats and GameDataSaver, Stats is 1 + 1 = 2.
        if (index == -1) { index = Array.IndexOf(c.gameObject.GetComponents(typeof(Component)), c) + 1; }
        return new EZReferenceID(saver.ObjGUID, index);
    }

    public void AddEZRef(object member, EZReferenceID id, object component)
    {
        pendingRefs.Add(new object[] { member, id, component });
    }

    public void AddEZRefArray(object member, string[] ids, object component)
    {
        pendingRefs.Add(new object[] { member, ids, component });
    }

    protected void LinkReferences()
    {
        foreach (object[] pending in pendingRefs)
        {
            FieldInfo field = pending[0] as FieldInfo;
            PropertyInfo prop = pending[0] as PropertyInfo;
            Type type = (field != null) ? field.FieldType : prop.PropertyType;
            object value;

            if (pending[1] is string[])
            {
                string[] ids = (string[]) pending[1];
                // Rebuilds an array of the member's element type with one resolved entry per
                // stored ID, so an ID that finds no object leaves a null entry.
                Array array = Array.CreateInstance(type.GetElementType(), ids.Length);
                for (int i = 0; i < ids.Length; i++) { array.SetValue(FindReference(new EZReferenceID(ids[i])), i); }
                value = array;
            }
            else
            {
                value = FindReference((EZReferenceID) pending[1]);
            }

            if (field != null) { field.SetValue(pending[2], value); } else { prop.SetValue(pending[2], value, null); }
        }
        pendingRefs.Clear();
    }

    protected object FindReference(EZReferenceID id)
    {
        if (id.objGUID == Guid.Empty) return null;

        foreach (GameDataSaver saver in FindObjectsOfType(typeof(GameDataSaver)))
        {
            if (saver.ObjGUID == id.objGUID) { return saver.GetComponentAt(id.componentIndex); }
        }
        return null;
    }
}
