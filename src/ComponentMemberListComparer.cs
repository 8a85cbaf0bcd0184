using System.Collections;

// Orders ComponentMemberList entries by component index, then type name, so Save and Load build the same keys.
public class ComponentMemberListComparer : IComparer
{
    public int Compare(object x, object y)
    {
        ComponentMemberList a = (ComponentMemberList) x;
        ComponentMemberList b = (ComponentMemberList) y;

        if (a.componentIndex != b.componentIndex) return a.componentIndex.CompareTo(b.componentIndex);
        return string.CompareOrdinal(a.name, b.name);
    }
}
