using System;

// A saved reference: the GUID of the referenced object's GameDataSaver and the index of the
// component in that saver's list (0 is the GameObject itself).
public class EZReferenceID
{
    public Guid objGUID = Guid.Empty;
    public int  componentIndex = -1;

    public EZReferenceID(Guid guid, int index)
    {
        objGUID = guid;
        componentIndex = index;
    }

    // Reads the text ToString writes; an empty or missing text gives the empty ID.
    public EZReferenceID(string data)
    {
        if (string.IsNullOrEmpty(data)) return;

        string[] parts = data.Split(':');
        objGUID = new Guid(parts[0]);
        componentIndex = int.Parse(parts[1]);
    }

    // Holds no '^', which joins arrays of IDs.
    public override string ToString()
    {
        return objGUID.ToString("N") + ":" + componentIndex;
    }
}
