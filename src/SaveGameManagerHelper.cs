using UnityEngine;

// this class is never used, it's an easy way to get Unity to generate the preferences file because it won't generate it till at least one
// script has been attached to a GameObject in the scene
public class SaveGameManagerHelper : MonoBehaviour
{
	void Awake()
	{
		// Hides this component from the Inspector; it has no other behaviour.
		hideFlags = HideFlags.HideInInspector;
	}
}
