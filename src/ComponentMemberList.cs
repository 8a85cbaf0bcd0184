using System;
using System.Collections;

// The public fields and properties ticked for one component of a GameDataSaver's object.
[Serializable]
public class ComponentMemberList
{
    public string name = "";
    // index into GameDataSaver's component list, where 0 is the GameObject itself
    public int componentIndex;
    public string[] fields = new string[0];
    public string[] properties = new string[0];

    public bool IsEmpty()
    {
        return (fields.Length == 0) && (properties.Length == 0);
    }

    // Save and Load number the members by their place in these sorted arrays.
    public void SortMembers()
    {
        Array.Sort(fields, StringComparer.Ordinal);
        Array.Sort(properties, StringComparer.Ordinal);
    }

    public void AddField(string fieldName) { fields = AddName(fields, fieldName); }
    public void RemoveField(string fieldName) { fields = RemoveName(fields, fieldName); }
    public void AddProperty(string propName) { properties = AddName(properties, propName); }
    public void RemoveProperty(string propName) { properties = RemoveName(properties, propName); }

    protected static string[] AddName(string[] names, string newName)
    {
        ArrayList list = new ArrayList(names);
        if (list.Contains(newName) == false) { list.Add(newName); }
        return (string[]) list.ToArray(typeof(string));
    }

    protected static string[] RemoveName(string[] names, string oldName)
    {
        ArrayList list = new ArrayList(names);
        list.Remove(oldName);
        return (string[]) list.ToArray(typeof(string));
    }
}
