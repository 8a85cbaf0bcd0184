/*
 * Runs one save-and-load round trip over a hero whose HeroStats fields are all ticked for saving.
 * It builds the scene objects, saves slot 0 of profile player1 and overwrites every field. It then
 * loads the slot back and prints the values at each step, followed by the profile's listed slots.
 */
using UnityEngine;
using System;

// A component of the game whose public fields are saved.
public class HeroStats : MonoBehaviour
{
    public int        level = 1;
    public float      speed = 2.5f;
    public string     title = "Squire";
    public Vector3    position = new Vector3(1f, 2f, 3f);
    public bool       alive = true;
    public int[]      scores = new int[] { 10, 20, 30 };
    public GameObject companion;
}

// Plays the host's part: builds the scene as a scene file would, runs a frame, saves, changes the
// values, loads them back and lists the profile's slots.
public class Program
{
    public static void Main(string[] args)
    {
        // LoadLevel looks the name up in levels, so Main becomes level 0 and the save records that
        // scene.
        Application.levels = new string[] { "Main" };
        Application.LoadLevel("Main");

        new GameObject().AddComponent(typeof(SaveGameMaster));
        new GameObject().AddComponent(typeof(SaveGameManager));

        GameObject companion = new GameObject();
        companion.name = "Companion";
        // The companion has its own GameDataSaver, so the hero's companion field can be saved as a
        // GUID reference and found again after the load.
        companion.AddComponent(typeof(GameDataSaver));

        GameObject hero = new GameObject();
        hero.name = "Hero";
        HeroStats stats = hero.AddComponent(typeof(HeroStats)) as HeroStats;
        stats.companion = companion;
        GameDataSaver saver = hero.AddComponent(typeof(GameDataSaver)) as GameDataSaver;

        // ticks each field as the inspector does
        saver.BuildComponentFlagsList();
        int compIndex = saver.GetComponentIndex(stats);
        // Field indexes follow GetFields order, the order the inspector's flags use.
        for (int fieldIndex = 0; fieldIndex < typeof(HeroStats).GetFields().Length; fieldIndex++)
        {
            saver.componentFlags[compIndex].fields[fieldIndex] = true;
            saver.UpdateFieldFromFlag(compIndex, fieldIndex);
        }

        // Lets the new components' Start run before saving.
        Application.RunFrame();
        Print("before save", stats);
        SaveGameMaster.instance.Save("player1", 0, "First save");

        stats.level = 99;
        stats.speed = 0f;
        stats.title = "Nobody";
        stats.position = Vector3.zero;
        stats.alive = false;
        stats.scores = new int[] { 0 };
        // Cleared so that the companion printed after the load shows the reference was restored.
        stats.companion = null;
        Print("changed", stats);

        SaveGameMaster.instance.Load("player1", 0);
        Print("after load", stats);

        foreach (SaveGameInfo info in SaveGameMaster.GetSaveGames("player1"))
        {
            Console.WriteLine("slot " + info.saveNum + ": " + info.name + ", scene " + info.sceneName + ", " + info.timeStamp);
        }
    }

    static void Print(string when, HeroStats stats)
    {
        Console.WriteLine(when + ": level " + stats.level + ", speed " + stats.speed + ", title " + stats.title
            + ", position " + stats.position + ", alive " + stats.alive + ", scores " + string.Join(" ", stats.scores)
            + ", companion " + ((stats.companion == null) ? "none" : stats.companion.name));
    }
}
