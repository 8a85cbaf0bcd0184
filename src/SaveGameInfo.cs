// One used save slot of a profile, as SaveGameMaster.GetSaveGames lists it.
public class SaveGameInfo
{
    public string name;
    public string timeStamp;
    public string sceneName;
    public int    sceneNum;
    public int    saveNum;
}
