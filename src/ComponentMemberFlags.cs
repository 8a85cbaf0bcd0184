using System;

// The inspector's tick boxes for one component: one per public field and property, in reflection order.
[Serializable]
public struct ComponentMemberFlags
{
    public bool[] fields;
    public bool[] properties;
}
