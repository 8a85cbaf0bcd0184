/*
 * Keeps one persistent master object that stores save games, profiles and tiered named keys in
 * PlayerPrefs under dotted string keys. Save writes header keys under "profile.slot." and then
 * hands object data to SaveGameManager. Load reads the saved scene and either switches level or
 * asks the manager to load at once. Profiles, object siblings, children, property entries and
 * named-key lists are stored at consecutive indexes, and their scans stop at the first missing
 * index. Deletions therefore shift later entries down to keep each list gap-free. Static fields
 * share the last loaded scene, the loaded-save flag and the active profile between the instance
 * and static callers.
 */
using UnityEngine;
using System;
using System.Collections;

public class SaveGameMaster : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake or lazily by the instance getter; any later Awake sees it non-null
    /// and destroys its own component.
    /// </summary>
    private static SaveGameMaster s_Instance = null;

    public enum SAVE_TIER
    {
        SAVEGAME,
        PROFILE,
        GLOBAL
    }

    /// <summary>
    /// When true, quitting or pausing writes an "Autosave" into autoSaveSlot of the active profile.
    /// </summary>
    public bool      autoSaveOnExit = false;
    public int       autoSaveSlot;
    /// <summary>
    /// Filled only by Load, from the slot's header keys, and exposed through the read-only
    /// properties near the end.
    /// </summary>
    protected static string m_lastSavedSceneName  = null;
    protected static int    m_lastSavedSceneNum;
    protected static bool   m_saveGameLoaded      = false;
    /// <summary>
    /// Refreshed on Awake and after every level load, so Save records the scene currently running.
    /// </summary>
    protected static string m_lastLoadedSceneName = null;
    protected static int    m_lastLoadedSceneNum;
    [HideInInspector]
    public static int saveGameNum;
    /// <summary>
    /// Cache of the "ActiveProfile" key, written by SetActiveProfile and overwritten on every
    /// GetActiveProfile call.
    /// </summary>
    protected static string saveGameProfile = "";

    public static SaveGameMaster instance
    {
        get
        {
            // If the master cannot be found, a new GameObject is created. AddComponent runs Awake
            // on it, which registers it and marks it persistent. In the editor while not playing,
            // the error is logged and the object is still created.
            if (s_Instance == null)  
            {
				s_Instance = FindObjectOfType(typeof(SaveGameMaster)) as SaveGameMaster;
           
				if (s_Instance == null) 
                {
                 	// is the editor running/not playing then say a dynamic object failed to locate a master object...otherwise we got problems we need to track down
                	if (Application.isEditor && (Application.isPlaying == false)) Debug.LogError("Could not locate a SaveGameMaster object. You have to have exactly one GameMaster in the scene.");

                	// hmm, not in the editor, so we should assume we're dealing with runtime scene loading/unloading, let's just create a master object
                	GameObject masterGO = new GameObject();
	            	masterGO.name = "Save Game Master";
                	s_Instance = masterGO.AddComponent(typeof(SaveGameMaster)) as SaveGameMaster;
			    }
			}
			
			return s_Instance;
		}
	}
	
	public virtual void Awake() 
    {
		if (s_Instance != null)
        {
			Debug.LogError("You can only have one instance of this singleton object in existence.");
			// The master kept from an earlier load stays; this one goes before it is kept too.
			Destroy(this);
			return;
        }
        else
        {
            s_Instance = this;
        }

		// Persisting across level loads matters because Load may call Application.LoadLevel, which
		// would otherwise unload the master along with the static state it reports.
		DontDestroyOnLoad(this);

        // Recorded here so a Save made before any level change still knows its scene.
        m_lastLoadedSceneName = Application.loadedLevelName;
        m_lastLoadedSceneNum  = Application.loadedLevel;
    }

    public virtual void Start()
    {
        
    }

    void OnLevelWasLoaded()
    {
        // just to cover the case the scene is started outside of the load scene system
        m_lastLoadedSceneName = Application.loadedLevelName;
        m_lastLoadedSceneNum  = Application.loadedLevel;
    }

    public virtual void OnApplicationQuit()
    {
        if (autoSaveOnExit && SaveGameManager.Exists())
        {
            // Reads the active profile from PlayerPrefs, so it holds after a restart as well.
            Save(GetActiveProfile(), autoSaveSlot, "Autosave");
        }
    }

    /// <summary>
    /// Pausing runs the same auto-save as quitting.
    /// </summary>
    public void OnApplicationPause()
    {
        Debug.Log("Pause Application");
        OnApplicationQuit();
    }

    /// <summary>
    /// Writes header keys under "profile.saveNum." and then lets the manager write object data. For
    /// example, profile "p1" and saveNum 3 produce keys "p1.3.keyExists", "p1.3.name",
    /// "p1.3.timeStamp", "p1.3.sceneName" and "p1.3.sceneNum". The active profile and saveGameNum
    /// change even when no manager exists and nothing is written.
    /// </summary>
    public virtual void Save(string profile, int saveNum, string saveName)
    {
        SetActiveProfile(profile);

        saveGameNum = saveNum;

        string saveKey = profile + "." + saveNum + ".";

        // some manager must exist to handle dynamic objects
        if (SaveGameManager.Exists() == false) return;

        // always get rid of old save
        ClearSaveGame(profile, saveNum);

        // if save game doesn't exist already create it!
        if ((FindProfileNum(profile)) == -1) { CreateProfile(profile); }

        // saves the basic save game settings to PlayerPrefs, then lets the manager save the object settings
        PlayerPrefs.SetInt(saveKey + "keyExists", 1);
        PlayerPrefs.SetString(saveKey + "name", saveName);
        PlayerPrefs.SetString(saveKey + "timeStamp", DateTime.Now.ToString());
        PlayerPrefs.SetString(saveKey + "sceneName", m_lastLoadedSceneName);
        PlayerPrefs.SetInt(saveKey + "sceneNum", m_lastLoadedSceneNum);
        // The manager writes object data under the same profile and slot.
        if (SaveGameManager.instance != null) { SaveGameManager.instance.Save(profile, saveNum); }
	}
    /// <summary>
    /// A slot counts as used only when its "keyExists" marker is present.
    /// </summary>
    public static bool SaveGameExists(string profile, int saveNum)
    {
        return PlayerPrefs.HasKey(profile + "." + saveNum + ".keyExists");
    }
    // returns -1 if profile doesn't exist...if it exists returns profile slot
    public static int FindProfileNum(string profile)
    {       
        int slotChecking = 0;
        bool done = false;

        while (done == false)
        {
            if (PlayerPrefs.HasKey("profile" + slotChecking))
            {
                if (PlayerPrefs.GetString("profile" + slotChecking) == profile) { return slotChecking; } else { slotChecking++; }
            }
            else
            {
                done = true;
            }
        }

        // didn't find profile
        return -1;
    }

    /// <summary>
    /// Returns early for a missing slot, after already setting the active profile and saveGameNum.
    /// </summary>
    public virtual void Load(string profile, int saveNum)
    {
        SetActiveProfile(profile);

        saveGameNum = saveNum;

        // get out of here if target save game doesn't exist
        if (SaveGameExists(profile, saveNum) == false) return;

        string saveKey = profile + "." + saveNum + ".";

        m_lastSavedSceneName = PlayerPrefs.GetString(saveKey + "sceneName");
        m_lastSavedSceneNum  = PlayerPrefs.GetInt(saveKey + "sceneNum");
        // The flag is raised before any level switch, so code running after the new scene loads
        // can read saveGameLoaded and the saved scene.
        m_saveGameLoaded     = true;

        // In another scene, only the level is loaded and the manager's Load is not called here. In
        // the same scene, the manager loads object data at once.
        if (Application.loadedLevelName != m_lastSavedSceneName)
        {
            Application.LoadLevel(m_lastSavedSceneName);
        }
        else
        {
            if (SaveGameManager.instance != null) { SaveGameManager.instance.Load(profile, saveNum); }
        }
	}


    public static void ClearAllSaves(string profile)
    {
       ClearAllSaves(profile, 0);
    }
    /// <summary>
    /// Clears slots upward from 0 and stops at the first slot, at or beyond atLeastToSlot, that
    /// reports nothing cleared. This lets gaps below that slot be skipped. With atLeastToSlot 3 and
    /// slots 0 and 2 used, slots 0 to 3 are visited and the scan ends at 3. A slot holding only
    /// header keys reports false, because ClearSaveGame's result ignores those keys.
    /// </summary>
    public static void ClearAllSaves(string profile, int atLeastToSlot)
    {
       int i = 0;

       while (true)
       {
          if (!(ClearSaveGame(profile, i)))
          {
             if (i >= atLeastToSlot) return;
          }

          i++;
       }
    }


    // call once for object, then iteratively for any child objects in the tree
    protected static bool DeleteAllObjectSaveKeys(string saveKey)
    {
        string saveKeyTree;
        bool done = false;
        int siblingNum = 0;
        while (done == false)
        {
            saveKeyTree = saveKey + siblingNum;
            if (PlayerPrefs.HasKey(saveKeyTree + ".name")) { PlayerPrefs.DeleteKey(saveKeyTree + ".name"); }
            if (DeleteObjectSaveKeys(saveKeyTree) == false) 
            { 
                done = true; 
            }
            else
            { 
                siblingNum++; 
            }
        }
        return siblingNum > 0;
    }

    // call once for object, then iteratively for any child objects in the tree
    protected static bool DeleteObjectSaveKeys(string objKey)
    {
        string objChildKey;
        string specificKey;
        string specificKeyFloat;
        bool done = false;
        bool subDone = false;
        bool foundSpecificKey  = false;
        bool foundSpecificKeyF = false;
        int childNum = 0;
        
        if (PlayerPrefs.HasKey(objKey + ".ID")) 
        { 
            PlayerPrefs.DeleteKey(objKey + ".ID"); 
        }
        else
        {
            return false;
        }

        while (done == false)
        {
            objChildKey = objKey + "." + childNum + ".";
            subDone = false;
            int specificNum = 0;

            while (subDone == false)
            {
                specificKey = objChildKey + "p" + specificNum;
                specificKeyFloat = objChildKey + "f" + specificNum;
                foundSpecificKey  = PlayerPrefs.HasKey(specificKey);
                foundSpecificKeyF = PlayerPrefs.HasKey(specificKeyFloat);
                if (foundSpecificKey)  
                { 
                    PlayerPrefs.DeleteKey(specificKey); 
                }
                if (foundSpecificKeyF) 
                { 
                    PlayerPrefs.DeleteKey(specificKeyFloat); 
                }
                if ((foundSpecificKey == false) && (foundSpecificKeyF == false))
                {
                    subDone = true;
                }
                else
                {   
                    specificNum++;
                }                     
            }

            // A child with no entries ends the child loop, so later child numbers are not visited.
            if (specificNum < 1)
            {
                done = true;
            }
            else
            {   
                childNum++;
            }
                          
        }

        // Recursively deletes "objKey_0", "objKey_1", … until one has no ".ID".
        for (int siblingNum = 0; DeleteObjectSaveKeys(objKey + "_" + siblingNum);  siblingNum++) {;}

        return true;
    }

    // returns true if found and deleted key(s) but doesn't make sure other keys weren't deleted somewhere else (tree search pruning)
    protected static bool ClearNamedKeys(string saveKey)
    {
        bool done = false;
        int  i = 0;

        while (done == false)
        {
            if (PlayerPrefs.HasKey(saveKey + "named" + i))
            {
                string fullKeyPath = PlayerPrefs.GetString(saveKey + "named" + i);
                DeleteObjectSaveKeys(fullKeyPath);
                PlayerPrefs.DeleteKey( fullKeyPath );
                PlayerPrefs.DeleteKey( saveKey + "named" + i );
                i++;
            }
            else
            {
                done = true;
            }
        }
        return i > 0;
    }


	public static bool ClearSaveGame(string profile, int saveNum)
	{
        // get rid of SavedGame data
		string saveKey = profile + "." + saveNum + ".";
        bool foundFixedKeys = false;
        bool foundDynamicKeys = false;
        bool foundNamedKeys = false;

        // basic save game settings
        PlayerPrefs.DeleteKey(saveKey + "keyExists" );
        PlayerPrefs.DeleteKey(saveKey + "name"      );
        PlayerPrefs.DeleteKey(saveKey + "timeStamp" );
        PlayerPrefs.DeleteKey(saveKey + "sceneName" );
        PlayerPrefs.DeleteKey(saveKey + "sceneNum"  );

		// Fixed objects sit directly under the slot prefix, and dynamic ones under the prefix plus
		// "dyn".
		foundFixedKeys = DeleteAllObjectSaveKeys(saveKey);   // fixed game objects
		foundDynamicKeys = DeleteAllObjectSaveKeys(saveKey + "dyn");  // dynamic game objects
        foundNamedKeys = ClearNamedKeys(saveKey);
        
        return foundFixedKeys || foundDynamicKeys || foundNamedKeys;
	}

    /// <summary>
    /// Appends to the first free profile slot and makes the profile active. If the profile already
    /// exists, it returns false and leaves the active profile unchanged.
    /// </summary>
    public static bool CreateProfile(string profile)
    {
        if ((FindProfileNum(profile)) != -1) { return false; }

        PlayerPrefs.SetString( "profile" + GetNextProfileSlot(), profile );
        SetActiveProfile(profile);
        return true;    // created
    }

    public static void DeleteProfile(string profile)
    {
        DeleteProfile(profile, 0);
    }
    /// <summary>
    /// Shifts later profiles down one slot and deletes the last one. For example, profile0=a,
    /// profile1=b, profile2=c and deleting a gives profile0=b and profile1=c. When the profile is
    /// absent, the list is untouched, but its saves and profile tier keys are still cleared.
    /// </summary>
    public static void DeleteProfile(string profile, int atLeastToSlot)
    {
        int slot = FindProfileNum(profile);

        // profile found to delete?
        if (slot != -1)
        {
           	bool done = false;
            while (done == false)
            {
               if (PlayerPrefs.HasKey("profile" + (slot + 1)))
               {
                   PlayerPrefs.SetString("profile" + slot, PlayerPrefs.GetString("profile" + (slot + 1)));
                   slot++;
               }
               else
               {
                   done = true;
               }
            }
        }

        PlayerPrefs.DeleteKey("profile" + slot);
        ClearAllSaves(profile, atLeastToSlot);
        ClearProfileTierKeys(profile);

        if (GetActiveProfile() == profile) { PlayerPrefs.DeleteKey("ActiveProfile"); }
    }

    /// <summary>
    /// Returns "Empty" for slots without a name key; the same default applies to the timestamp.
    /// </summary>
    public static string GetSaveName(string profile, int saveNum)
    {
        return PlayerPrefs.GetString(profile + "." + saveNum + ".name", "Empty");
    }
    public static string GetSaveTimeStamp(string profile, int saveNum)
    {
        return PlayerPrefs.GetString(profile + "." + saveNum + ".timeStamp", "Empty");
    }
    /// <summary>
    /// Returns null rather than an empty array when no profile exists.
    /// </summary>
    public static string[] GetProfiles()
    {
        string profile;
        ArrayList list = new ArrayList();

        for (int npSlot = 0; PlayerPrefs.HasKey("profile" + npSlot); npSlot++)
        {
            profile = PlayerPrefs.GetString("profile" + npSlot);
            list.Add(profile);
        }
        if (list.Count < 1) return null;

        return (string[]) list.ToArray(typeof(string));
    }
    public static string[] GetProfilesWithSaves()
    {
        return GetProfilesWithSaves(0);
    }
    /// <summary>
    /// Returns null when there are no profiles, but an empty array when profiles exist and none has
    /// saves.
    /// </summary>
    public static string[] GetProfilesWithSaves(int atLeastToSlot)
    {
        string[] profiles = GetProfiles();
        ArrayList list = new ArrayList();

        // no profiles at all?
        if (profiles == null) return null;

        for (int i = 0; i < profiles.Length; i++)
        {
            if (GetSaveGameCount(profiles[i], atLeastToSlot) != 0) list.Add(profiles[i]);
        }
        return (string[]) list.ToArray(typeof(string));
    }


    public static SaveGameInfo[] GetSaveGames(string profile)
    {
        return GetSaveGames(profile, 0);
    }
    /// <summary>
    /// Uses the same gap rule as ClearAllSaves. Only slots with a "keyExists" marker are listed,
    /// and null is returned when none is found.
    /// </summary>
    public static SaveGameInfo[] GetSaveGames(string profile, int atLeastToSlot)
    {   
        ArrayList       list = new ArrayList();
        SaveGameInfo    sgInfo;
        string          saveKey;

        for (int i = 0; true; i++)
        {
            if (SaveGameExists(profile, i) == false)
            {
                if (i >= atLeastToSlot)
                {   
                    return (list.Count > 0) ? (SaveGameInfo[]) list.ToArray(typeof(SaveGameInfo)) : null;  
                }
            }
            else
            {   
                saveKey = profile + "." + i + ".";
                sgInfo = new SaveGameInfo();
                sgInfo.name       = PlayerPrefs.GetString(saveKey + "name");
                sgInfo.timeStamp  = PlayerPrefs.GetString(saveKey + "timeStamp");
                sgInfo.sceneName  = PlayerPrefs.GetString(saveKey + "sceneName");
                sgInfo.sceneNum   = PlayerPrefs.GetInt(saveKey    + "sceneNum");
                sgInfo.saveNum    = i;
                list.Add(sgInfo);
            }
        }
    }

    public static int GetSaveGameCount(string profile)
    {
        return GetSaveGameCount(profile, 0);
    }
    /// <summary>
    /// Counts used slots with the same stopping rule as GetSaveGames.
    /// </summary>
    public static int GetSaveGameCount(string profile, int atLeastToSlot)
    {
        int count = 0;

        for (int i = 0; true; i++)
        {
            if (SaveGameExists(profile, i) == false)
            {   
                if (i >= atLeastToSlot) { return count; }
            }
            else
            {   
                count++;
            }
        }
    }

    /// <summary>
    /// Returns the lowest unused slot, even if higher ones are used; with slots 0 and 2 used it
    /// returns 1.
    /// </summary>
    public static int GetNextSlotNum(string profile)
    {
        int slot = 0;

        while (true)
        {
            if (SaveGameExists(profile, slot) == false) return slot;
            slot++;
        }
    }


    /// <summary>
    /// Because profiles are kept contiguous from 0, the first free slot equals the count.
    /// </summary>
    public static int GetProfileCount()
    {
        return GetNextProfileSlot();
     }
     public static int GetNextProfileSlot()
     {
        int slot = 0;

        while (PlayerPrefs.HasKey( "profile" + slot ))
        { 
            slot++;
        }
        return slot;
    }

    /// <summary>
    /// Appends "profile.tierKey" to the list "profile.named0", "profile.named1", …. It returns
    /// false if the path is already listed. This list is distinct from a save slot's
    /// "profile.slot.named" list.
    /// </summary>
    public static bool SetProfileTierKeyEntry(string profile, string tierKey)
    {
        string saveKey = profile + ".";
        string fullKeyPath = profile + "." + tierKey;
        int num;

        for (num = 0; PlayerPrefs.HasKey(saveKey + "named" + num); num++)
        {
            if (fullKeyPath == PlayerPrefs.GetString(saveKey + "named" + num)) return false;
        }
        PlayerPrefs.SetString(saveKey + "named" + num, fullKeyPath);
        return true;
    }

    /// <summary>
    /// Same as the profile version, but under the "^global." prefix.
    /// </summary>
    public static bool SetGlobalTierKeyEntry(string tierKey)
    {
        string saveKey = "^global.";
        string fullKeyPath = "^global." + tierKey;
        int num;

        for (num = 0; PlayerPrefs.HasKey(saveKey + "named" + num); num++)
        {
            if (fullKeyPath == PlayerPrefs.GetString(saveKey + "named" + num)) return false;
        }
        PlayerPrefs.SetString(saveKey + "named" + num, fullKeyPath);
        return true;
    }

    public static bool DeleteProfileTierKey(string profile, string tierKey)
    {
        string saveKey = profile + ".";
        string fullKeyPath = profile + "." + tierKey;

        return DeleteNamedKeyEntry(saveKey, fullKeyPath);
    }

    public static bool DeleteGlobalTierKey(string tierKey)
    {
        string saveKey = "^global.";
        string fullKeyPath = "^global." + tierKey;

        return DeleteNamedKeyEntry(saveKey, fullKeyPath);
    }


    public static void ClearProfileTierKeys(string profile)
    {
        ClearTierKeys(profile + ".");
    }

    public static void ClearGlobalTierKeys()
    {
        ClearTierKeys("^global.");
    }

    /// <summary>
    /// Deletes each listed path's tree, the path key, its ".name" key and the list entry. Entries
    /// are read in order from 0 until one is missing.
    /// </summary>
    protected static void ClearTierKeys(string saveKey)
    {
        string fullKeyPath;
        int num;

        for (num = 0; PlayerPrefs.HasKey(saveKey + "named" + num); num++)
        {
            fullKeyPath = PlayerPrefs.GetString(saveKey + "named" + num);

            DeleteObjectSaveKeys(fullKeyPath);

            PlayerPrefs.DeleteKey(fullKeyPath);
            PlayerPrefs.DeleteKey(saveKey + "named" + num);
            PlayerPrefs.DeleteKey(fullKeyPath + ".name");
        }
    }


    /// <summary>
    /// Deletes the path and its object tree whether or not the path is listed, and returns only
    /// whether a list entry was removed. The list is then compacted: named0=A, named1=B and
    /// named2=C, after deleting B, become named0=A and named1=C.
    /// </summary>
    public static bool DeleteNamedKeyEntry(string saveKey, string fullKeyPath)
    {
        bool found = false;

        if (PlayerPrefs.HasKey(fullKeyPath)) { PlayerPrefs.DeleteKey(fullKeyPath); }

        // delete all keys under it just in case...
        DeleteObjectSaveKeys(fullKeyPath);

        // locate key in named list and remove it
        int num;
        for (num = 0; PlayerPrefs.HasKey(saveKey + "named" + num); num++)
        {
            if (fullKeyPath == PlayerPrefs.GetString(saveKey + "named" + num))
            {
                found = true;
                break;
            }
        }
        // bump up all named keys from the one deleted (compress the key lists)
        if (found == true)
        {
            bool done = false; 
            while (done == false)
            {
                if (PlayerPrefs.HasKey(saveKey + "named" + (num + 1))) 
                {
                    PlayerPrefs.SetString(saveKey + "named" + num, PlayerPrefs.GetString(saveKey + "named" + (num + 1))); 
                    num++;
                }
                else
                {
                    done = true;
                }
            }
            PlayerPrefs.DeleteKey(saveKey + "named" + num);
        }
        return found;
    }

    /// <summary>
    /// Persists the choice so GetActiveProfile returns it after a restart.
    /// </summary>
    public static void SetActiveProfile(string profile)
    {
        saveGameProfile = profile;
        PlayerPrefs.SetString("ActiveProfile", profile);
    }

    public static string GetActiveProfile()
    {
        // Reading also overwrites the cached profile. "*none*" is returned when none was set.
        saveGameProfile = PlayerPrefs.GetString("ActiveProfile", "*none*");
        return saveGameProfile;
    }

    public static string lastSavedSceneName { get { return m_lastSavedSceneName; } }

    public static int lastSavedSceneNum { get { return m_lastSavedSceneNum; } }

    public static bool saveGameLoaded { get { return m_saveGameLoaded; } }

    /// <summary>
    /// Lets callers clear the flag set by Load once the loaded save has been handled.
    /// </summary>
    public static void UnsetSaveGameLoadedFlag() { m_saveGameLoaded = false; }

}
