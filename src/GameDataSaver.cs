using System;
using UnityEngine;
using System.Collections;
//reflection dependancies
using System.Reflection;
using System.Text;
using Object = UnityEngine.Object;

[ExecuteInEditMode()]
public class GameDataSaver : MonoBehaviour {
	//serialized variables - order of serialization does NOT follow declaration order here!
	public int saveOrder = 0;
	private bool isDynamic = false;
	
	private string capturedName = "";	//(gameObject.name) "Cube(Clone)" - unitys attempts to rename the instantiated prefab resuls in a seg fault for some reason... instead we will have to deal with knowing which ones are clones
										//so this will be usefull later to strip off the "Clone" portion of thier name when instatiating new ones
	
	public SaveGameMaster.SAVE_TIER saveTier = SaveGameMaster.SAVE_TIER.SAVEGAME;	//default is saveGame tier
	public string tierKey = "";	//used only as a key for profile and global tiers, ignored for saveGame tier
	public ComponentMemberList[] members;
	public ComponentMemberFlags[] componentFlags;

	private System.Guid objGUID = Guid.Empty;	//assigned once in editor, then again when an object is spawned/instantiated.
	private int dynChildIndex = -1;	//-1:parent(not a child), -2:parent doesn't have a GameDataSaver component, 0..n:child index
	private ArrayList children =  new ArrayList();

	//transient member variables - are NOT serialized
	protected UnityEngine.Object[] allComponents;	//all types int the same list - index 0 is the gameObject its self, all others offset by 1

	//little helper stuff
	protected string keyBase = "";
	protected string keyComponentBase = "";
	protected string key = "";
	protected int memberIndex;

	//work vars
	protected FieldInfo field;
	protected PropertyInfo prop;
	protected object componentRef;

	//transient
	protected static ComponentMemberListComparer memberListComparer = new ComponentMemberListComparer();	//keeps from having to create one each sort op

	protected static readonly char[] strSeparator = new char[]{'^'};	//"string"[] separator for array types BUT NOT strings

	/// <summary>
	/// The name is captured before anything can rename the object, so a spawned copy keeps its
	/// "(Clone)" suffix for StripCloneString.
	/// </summary>
	void Awake () {
		capturedName = this.gameObject.name;

		// Children register with their spawned parent here, in Awake, so the parent's children
		// list is complete before any Start or Save walks it.
		DetermineChildStatus();		//must be before any Start() calls happen
	}

	// Use this for initialization
	[ExecuteInEditMode()]
	void Start () {
		// In edit mode, a saveOrder of 0 means this object has no order yet, so it is assigned
		// once and then kept. At play time every top-level saver is added again without changing
		// its order.
		if (saveOrder == 0 && Application.isEditor == true && Application.isPlaying == false) {
			//dynamic children will call GetAddAndSortSaveObjects() when Start()'ed (ordered by SaveGameManager.GetAddAndSortSaveObjects())
			if (dynChildIndex == -1)
				saveOrder = SaveGameManager.instance.AddSaveObject(this);
		} else {
			//this is a spawned object, always add it here because it could be a dynamic parent

			if (dynChildIndex == -1)
				SaveGameManager.instance.AddSaveObject(this);
		}


			
		//used to build component flags list in editor for component member configuration in GameDataSaverEditor
		if (Application.isEditor == true && Application.isPlaying == false) {
			BuildComponentFlagsList();
		}
	}

	/// <summary>
	/// This expects capturedName to contain "(Clone)", which holds for spawned objects. For
	/// "Cube(Clone)" it returns "Cube".
	/// </summary>
	protected string StripCloneString()
	{
		return capturedName.Substring(0,capturedName.LastIndexOf("(Clone)"));
	}

	/// <summary>
	/// This sets dynChildIndex by walking up to the nearest ancestor whose name ends in "(Clone)".
	/// The object's own name is not tested, so a spawned root stays -1 and is saved as a top-level
	/// object.
	/// </summary>
	private void DetermineChildStatus()
	{
		//dynanically instantiated child may have child objects which should be considered part of thier parent
		//dynamic status determined by parents dynamic status

		Transform newParent = this.transform.parent;	//don't start with the current object, go directely to the parent

		while (newParent != null) {
			//go up the chain until we find the first instantiated/spawned object
			if (newParent.gameObject.name.EndsWith("(Clone)"))
				break;	//we found a parent clone

			newParent = newParent.parent;	//iterate
		}

		//at this point newParent is either null (we are at scene root) or a spawned object

		if (newParent != null) {
			//found a spawned parent object
			GameDataSaver parentSaver = (GameDataSaver)newParent.gameObject.GetComponent(typeof(GameDataSaver));
	
			// A spawned ancestor without a GameDataSaver cannot save this child, so the child is
			// marked -2 and is never added anywhere.
			if (parentSaver == null) {
				Debug.LogError("For EZ Game Saver to save data of objects which are child objects inside a prefab, a GameDataSaver component must also be attached to the root object of the prefab.");
				dynChildIndex = -2;	//the parent object doesn't have a GameDataSaver component
				return;
				} else {
		//we want to add ourself to the spawned object - the parent remembers which child we are by its index
				dynChildIndex = parentSaver.AddChild(this);
			}
		}
		else {
			//this object isn't a child, its just a static object
			dynChildIndex = -1;
		}
	}

	/// <summary>
	/// The returned index is the child's position in the parent's list. Save and Load turn it into
	/// the key suffix "_index", so children must be added in the same order on every run for their
	/// keys to match.
	/// </summary>
	public int AddChild(GameDataSaver child)
	{
		children.Add(child);
		return children.Count - 1;	//index of the child last added
	}

	/// <summary>
	/// In allComponents, slot 0 is the GameObject itself and component n sits at n + 1.
	/// ComponentMemberList.componentIndex stores these shifted indices.
	/// </summary>
	protected void GetAllComponents()
	{
		UnityEngine.Component[] subCo = gameObject.GetComponents(typeof(UnityEngine.Component));
		
		allComponents = new UnityEngine.Object[subCo.Length + 1];
		//leave room for gameObject in the [0] position
		allComponents[0] = this.gameObject;
		subCo.CopyTo(allComponents, 1);
	}

	//returns the index of the component in allComponents, or -1 if not found
	public int GetComponentIndex(Component c)
	{
		// When GetAllComponents has not run yet, this reports "not found" rather than searching.
		if (allComponents == null)
			return -1;
		//index 0 is the gameObject, components start at 1
		for (int i = 1; i < allComponents.Length; i++)
		{
			// Slot 0 is skipped because it holds the GameObject, not a Component.
			if (allComponents[i] == c)
				return i;
		}
		return -1;
	}

	public object GetComponentAt(int index)
	{
		if (allComponents == null)
			return null;
		// Only the upper bound is checked; callers pass non-negative indices.
		if (index >= allComponents.Length)
			return null;
		return allComponents[index];
	}

	//returns the index into the member list
	//if we want to use this for removing components we have to know if it didn't find one!
	protected int GetMemberListIndex(string compName)
	{
		if (members == null)
			return -1;
		for (int i = 0; i < members.Length; i++)
		{
			// Entries are matched by type name. Two components of the same type on one object
			// therefore share the first matching entry.
			if (members[i].name == compName)
				return i;
		}
		return -1;
	}

	/// <summary>
	/// The array grows by one per call, copying the existing entries. The new entry records the
	/// type name and the shifted index of allComponents[compIndex].
	/// </summary>
	protected int AddComponentToMemberList(int compIndex)
	{
		ComponentMemberList[] copyList = members;
		
		if (copyList != null)
		{
			members = new ComponentMemberList[copyList.Length + 1];
			
			for (int i = 0; i < copyList.Length; i++)
				members[i] = copyList[i];
		} else {
			members = new ComponentMemberList[1];
		}
		
		members[members.Length - 1] = new ComponentMemberList();
		members[members.Length - 1].name = allComponents[compIndex].GetType().Name;
		members[members.Length - 1].componentIndex = compIndex;
		return members.Length - 1;	//return the index of the array we just added
	}
	
	/// <summary>
	/// This drops entries that have become empty. Surviving entries keep their relative order and
	/// are not sorted.
	/// </summary>
	protected void PruneMembersList()
	{
		ArrayList copyArray = new ArrayList();

		if (members == null) {
			return;
		}
		
		for (int i = 0; i < members.Length; i++)
		{
			if (!members[i].IsEmpty()) {
				copyArray.Add(members[i]);
			}
		}//now replace the old array with the new pruned collection

		members = (ComponentMemberList[])copyArray.ToArray(typeof(ComponentMemberList));
	}

	/// <summary>
	/// Save and Load both sort before building keys. Keys use the position of a component and of a
	/// member in these sorted lists, so both sides must sort the same way, or a value would be read
	/// back into the wrong member.
	/// </summary>
	protected void SortMemberList()
	{
		//now that we're ready to save - it's our chance to prune empty component list records.
		//pruning the array during edit would constatly re-width the array, we will do it once here in a copy array before saving
		//copy only non empty entries in a temp array of initial size required, then re-copy it to the pruned size

		ArrayList copyArray = new ArrayList();

		if (members == null) {
			return;
		}
		
		for (int i = 0; i < members.Length; i++)
		{
			if (!members[i].IsEmpty()) {
				members[i].SortMembers();	//sort it in place
				copyArray.Add(members[i]);
			}
		}//now replace the old array with the new pruned collection

		copyArray.Sort(memberListComparer);
		members = (ComponentMemberList[])copyArray.ToArray(typeof(ComponentMemberList));
	}

	#region build list of components for editor
	/// <summary>
	/// This makes one flag slot per entry in allComponents, including slot 0 for the GameObject.
	/// Each slot holds one bool per public field and per public property, in reflection order.
	/// UpdateFieldFromFlag and UpdatePropertyFromFlag read these same reflection indices back.
	/// </summary>
	public void BuildComponentFlagsList()
	{
		//used by inspector to determine tick boxes isChecked state.
		//Dynamic arrays aren't serializble so we can't use them in the inspector, maintain an identical serializble array which only exists at edit-time
		//Array bound sizes are known.

		//no editor support for child objects nested in dynamic objects

		//now we want to allocate an array of booleans for every index in every array

		GetAllComponents();
		
		componentFlags = new ComponentMemberFlags[allComponents.Length];
		
		for (int i = 0; i < allComponents.Length; i++)
		{
			if (allComponents[i] == null)
				continue;
			FieldInfo[] fields= allComponents[i].GetType().GetFields();
			PropertyInfo[] props= allComponents[i].GetType().GetProperties();
			
			componentFlags[i].fields = new bool[fields.Length];
			componentFlags[i].properties = new bool[props.Length];

			//if no components entries have been checked,
			//  ie, no ComponentMemberList entries at design time, bail here ahead of next 2 ifs (null, 0 count)
			if (members == null)
				continue;
			if (members.Length < 0)
				continue;

			// A flag is set only when its name appears in the saved member list for this component
			// type.
			memberIndex = GetMemberListIndex(allComponents[i].GetType().Name);
			if (memberIndex < 0)
				continue;
			if (members[memberIndex].IsEmpty())
				continue;

			//initialize the flags array based on the ComponentMemberList
			for (int j=0; j<fields.Length; j++) {
				if (MiscUtil.FindStringInArray(fields[j].Name, members[memberIndex].fields)) {
					componentFlags[i].fields[j] = true;
				} else {
					componentFlags[i].fields[j] = false;
				}
			}

			for (int j=0; j<props.Length; j++) {
				if (MiscUtil.FindStringInArray(props[j].Name, members[memberIndex].properties)) {
					componentFlags[i].properties[j] = true;
				} else {
					componentFlags[i].properties[j] = false;
				}
			}
		}
	}

	public void UpdateFieldFromFlag(int compIndex, int fieldIndex)
	{
		//if its checked, make sure its added to the members list
		//if its unchecked, make sure its removed from the member list
		if (componentFlags[compIndex].fields[fieldIndex]) {
			//find the ComponentMemberList
			memberIndex = GetMemberListIndex(allComponents[compIndex].GetType().Name);
			//if this is the first member entry in the entire GameDataSaver instance, it won't have a ComponentMemberList entry, so this will return -1
			//should be ok to create one
			if (memberIndex < 0) {
				//did not find the component record, lets create one
				memberIndex = AddComponentToMemberList(compIndex);
			}

			// The field is found again by its reflection index, so the order of GetFields must
			// match the order used when the flags were built.
			members[memberIndex].AddField(allComponents[compIndex].GetType().GetFields()[fieldIndex].Name);
			
		} else {
			//find the ComponentMemberList
			memberIndex = GetMemberListIndex(allComponents[compIndex].GetType().Name);
			if (memberIndex < 0) {
				//if it doesn't find one, its already removed, there is nothing to ger rid of
				return;
			}
			//'virtually' remove Field Member (IF its in the ComponentMemberList instance - if not there, no problem)
			members[memberIndex].RemoveField(allComponents[compIndex].GetType().GetFields()[fieldIndex].Name);
			//if this member list class and array are now empty, it is thrown away here
			PruneMembersList();
		}
	}
	
	/// <summary>
	/// This mirrors UpdateFieldFromFlag but works on public properties.
	/// </summary>
	public void UpdatePropertyFromFlag(int compIndex, int propIndex)
	{
		if (componentFlags[compIndex].properties[propIndex]) {
			//find the ComponentMemberList
			memberIndex = GetMemberListIndex(allComponents[compIndex].GetType().Name);
			//if this is the first member entry in the entire GameDataSaver instance, it won't have a ComponentMemberList entry, so this will return -1
			//should be ok to create one
			if (memberIndex < 0) {
				//did not find the component record, lets create one
				memberIndex = AddComponentToMemberList(compIndex);
			}
			
			members[memberIndex].AddProperty(allComponents[compIndex].GetType().GetProperties()[propIndex].Name);
			
		} else {
			//find the ComponentMemberList
			memberIndex = GetMemberListIndex(allComponents[compIndex].GetType().Name);
			if (memberIndex < 0) {
				//if it doesn't find one, its already removed, there is nothing to ger rid of
				return;
			}
			//remove Property Member (IF its in the ComponentMemberList instance - if not there, no problem)
			members[memberIndex].RemoveProperty(allComponents[compIndex].GetType().GetProperties()[propIndex].Name);
			//if this member list class and array are now empty, it is thrown away here
			PruneMembersList();
		}
	}
	#endregion

	#region save
	/// <summary>
	/// objID forms part of the key only for the SAVEGAME tier. PROFILE keys depend on profile and
	/// tierKey, and GLOBAL keys on tierKey alone, so every object that shares a tierKey writes to
	/// the same keys. Example: profile "bob", saveNum 2, objID "7" gives keyBase "bob.2.7.". The
	/// second saved field of the first component then goes to "bob.2.7.0.f1", and child 0 of this
	/// object is saved under objID "7_0".
	/// </summary>
	public void Save(string profile, int saveNum, string objID)
	{
		if (allComponents == null) {
			GetAllComponents();
		}

		//at Save() time, we re-pack all arrays to remove empty entries - this happens disributed per object
	
		if (members == null) {
			//this component just hasn't been configured to save anything.
			return;
		}

		// This prunes and sorts before any key is built, so the indices i, j and k line up with
		// those used in Load.
		SortMemberList();

		//default save path handling
		switch (saveTier) {
		case SaveGameMaster.SAVE_TIER.SAVEGAME: 
			keyBase = profile + "." + saveNum + "." + objID + ".";
			break;
		case SaveGameMaster.SAVE_TIER.PROFILE: 
			keyBase = profile + "." + tierKey +  ".";
			SaveGameMaster.SetProfileTierKeyEntry(profile, tierKey);
			break;
		case SaveGameMaster.SAVE_TIER.GLOBAL: 
			keyBase = "^global." + tierKey +  ".";
			SaveGameMaster.SetGlobalTierKeyEntry(tierKey);
			break;
		}

		// Only spawned objects store a name, and it is stored without the "(Clone)" suffix.
		if (IsDynamic) {
			//dynamic instantiated objects need thier name saved, because we can't cosistantly get the "proper name"
			//property for them		
			PlayerPrefs.SetString(keyBase + "name", StripCloneString() );
		}
		
		//save our GUID too - users should never have to be concerned with this, all save and restore operations happen automatically
		PlayerPrefs.SetString(keyBase + "ID", objGUID.ToString("N"));
		
		for (int i = 0; i < members.Length; i++)
		{
			//keyBase will be used as a tail fragment of data for _each_ component saved by this object, because this object has multiple components does not mean all components have all of these members set (array len can be 0)
			//each object must save its own component/member configuration seperratly - obvioulsy this allows for the same component to have data from different instances at differnet levels

			//cache it in a transient member var
			keyComponentBase = keyBase + i + ".";
			
			// The key uses j, the member's position in the sorted list. A missing field is
			// skipped, but j still advances, so the remaining keys keep their positions.
			for (int j=0; j<members[i].fields.Length; j++)
			{
				field = allComponents[members[i].componentIndex].GetType().GetField(members[i].fields[j]);
				if (field == null) {
					continue;
				}
				
				//this is the dynamic part of the key
				key = keyComponentBase + "f" + j;
				
				// Array fields are tested first, so a supported array type never reaches
				// WriteType.
				if (field.FieldType.IsArray)
				{
					WriteArrayType(key, field.GetValue(allComponents[members[i].componentIndex]) );
				}
				else if (SupportedType(field.FieldType))
				{
						WriteType(key, field.GetValue(allComponents[members[i].componentIndex]) );
				} else if (field.FieldType.IsSerializable) {
					WriteSerializableType(key, field.GetValue(allComponents[members[i].componentIndex]) );
				} else {
					//entirely unknown type
					WriteType(key, field.GetValue(allComponents[members[i].componentIndex]) );
				}
				
			} //all fields for current componnt done

			//now properties
			for (int k=0; k<members[i].properties.Length; k++)
			{
				prop = allComponents[members[i].componentIndex].GetType().GetProperty(members[i].properties[k]);
				
				if (prop == null) {
					continue;
				}
				
				key = keyComponentBase + "p" + k;
				//don't write indexed properties - which array properties are...
				ParameterInfo[] @params = prop.GetIndexParameters();
				// Indexed properties have no single value to read, so they are skipped. Their slot
				// k simply stays unused.
				if (@params.Length != 0) {
					//skip it, this is not a supported type
					continue;
				}
				
				if (prop.PropertyType.IsArray) {
					WriteArrayType(key, prop.GetValue(allComponents[members[i].componentIndex], null) );
				} else {
					WriteType(key, prop.GetValue(allComponents[members[i].componentIndex], null) );
				}
			} //all properties for current componnt done
			
		} //all members saved for this obj, return

		//save children
		for (int i = 0; i < children.Count; i++) {
			((GameDataSaver)children[i]).Save(profile, saveNum, objID + "_" + i);
		}
	}
	#endregion


	#region load
	/// <summary>
	/// This must build exactly the same keys as Save: same tier switch, same sort, and same i/j
	/// indices. It only reads, so profile and global key entries are not registered here.
	/// </summary>
	public void Load(string profile, int saveNum, string objID)
	{
		if (allComponents == null) {
			GetAllComponents();
		}

		if (members == null) {
			//nothing configured, so Save wrote nothing for this object
			return;
		}

		SortMemberList();

		//default save path handling
		switch (saveTier) {
		case SaveGameMaster.SAVE_TIER.SAVEGAME:
			keyBase = profile + "." + saveNum + "." + objID + ".";
			break;
		case SaveGameMaster.SAVE_TIER.PROFILE:
			keyBase = profile + "." + tierKey +  ".";
			break;
		case SaveGameMaster.SAVE_TIER.GLOBAL:
			keyBase = "^global." + tierKey +  ".";
			break;
		}

		//load our GUID - users should never have to be concerned with this, all save and restore operations happen automatically
		objGUID = new System.Guid(PlayerPrefs.GetString(keyBase + "ID", Guid.Empty.ToString("N")));
		
		for (int i = 0; i < members.Length; i++)
		{
			//keyBase will be used as a tail fragment of data for _each_ component saved by this object, because this object has multiple components does not mean all components have all of these members set (array len can be 0)
			//each object must save its own component/member configuration seperratly - obvioulsy this allows for the same component to have data from different instances at differnet levels

			//cache it in a transient member var
			keyComponentBase = keyBase + i + ".";
			
			for (int j=0; j<members[i].fields.Length; j++)
			{
				//at load() time, it doesn't matter if we didn't save all the values, all we need are the number of values
				//to load in each array, which MIGHT* be different that the number we are planning on saving.
				
				componentRef = allComponents[members[i].componentIndex];
				field = componentRef.GetType().GetField(members[i].fields[j]);
				if (field == null) {
					continue;
				}
				
				//this is the dynamic part of the key
				key = keyComponentBase + "f" + j;
				
				// A parse failure affects only this field. It is logged and the field keeps its
				// current value. Property loads below have no such guard.
				try
				{
					if (field.FieldType.IsArray) {
						field.SetValue(allComponents[members[i].componentIndex], ReadArrayType(key, field.FieldType));
					}else if (SupportedType(field.FieldType)) {
						field.SetValue(allComponents[members[i].componentIndex], ReadType(key, field.FieldType));
					}	
					else if (field.FieldType.IsSerializable) {
						field.SetValue(allComponents[members[i].componentIndex], ReadSerializableType(key, field.FieldType));
					}
				} catch (System.FormatException) {
					Debug.LogError("Profile has wrong format!)");
				} catch (System.Exception e) {
					Debug.LogError(e.Message);
				}
			} //all fields for current component done
			
			//must reset them all!
			field = null;
			
			//now properties
			for (int j=0; j<members[i].properties.Length; j++)
			{
				componentRef = allComponents[members[i].componentIndex];
				prop = allComponents[members[i].componentIndex].GetType().GetProperty(members[i].properties[j]);
				
				if (prop == null) {
					continue;
				}
				
				key = keyComponentBase + "p" + j;
				
				if (prop.PropertyType.IsArray) {
					prop.SetValue(allComponents[members[i].componentIndex], ReadArrayType(key, prop.PropertyType), null);
				} else {
					prop.SetValue(allComponents[members[i].componentIndex], ReadType(key, prop.PropertyType), null);
				}
				
			} //all properties for current component done
		} // all MEMBERS loaded for this obj, return

		//load children
		for (int i = 0; i < children.Count; i++) {
			((GameDataSaver)children[i]).Load(profile, saveNum, objID + "_" + i);
		}
	}
	#endregion



	#region save_helpers
	/// <summary>
	/// A null array or an unrecognised element type writes nothing. Float, int and bool arrays are
	/// joined with tabs. The other types use '^' because each of their elements is itself
	/// tab-separated. A string containing '^' would split into extra elements when read back.
	/// </summary>
	protected static void WriteArrayType(string k, object value)
	{
		if (value is float[]) {
			WriteFloatArray(k, (float[])value);
		} else if (value is int[]) {
			WriteIntArray(k, (int[])value);
		} else if (value is Enum[]) {
			WriteEnumArray(k, (Enum[])value);
		} else if (value is bool[]) {
			WriteBoolArray(k, (bool[])value);
		} else if (value is string[]) {
			WriteStringArray(k, (string[])value);
		}
		else if (value is Color[]) {
			WriteColorArray(k, (Color[])value);
		} else if (value is Vector2[]) {
			WriteVector2Array(k, (Vector2[])value);
		} else if (value is Vector3[]) {
			WriteVector3Array(k, (Vector3[])value);
		} else if (value is Quaternion[]) {
			WriteQuaternionArray(k, (Quaternion[])value);
		} else if (value is Component[]) {
			WriteEZRefArray(k, (Component[])value);
		} else if (value is GameObject[]) {
			WriteEZRefArray(k, (GameObject[])value);
		}
	}

	/// <summary>
	/// Only public fields are written, and each goes under "key.FieldName". Nested serializable
	/// classes inside them are not descended into.
	/// </summary>
	protected static void WriteSerializableType(string key, object value)
	{
		FieldInfo[] fi = value.GetType().GetFields();
		foreach(FieldInfo f in fi)
		{
			string k = key + "." + f.Name;
			if (f.FieldType.IsArray)
			{
				WriteArrayType(k, f.GetValue(value));
			} else {
				WriteType(k, f.GetValue(value));
			}
		}
	}

	/// <summary>
	/// A null value, or a type not listed here, writes nothing, and the key keeps any earlier
	/// value.
	/// </summary>
	protected static void WriteType(string k, object value)
	{

		if (value is float) {
			PlayerPrefs.SetFloat(k, (float)value);
		} else if (value is int) {
			PlayerPrefs.SetInt(k, (int)value);
		} else if (value is Enum) {
			// Enums are stored by name, so renaming an enum member makes older saves fail
			// Enum.Parse.
			PlayerPrefs.SetString(k, value.ToString());	//get the enum name a ValueType has a magic conversion. 
		} else if (value is bool) {
			WriteBool(k, (bool)value);
		} else if (value is string) {
			PlayerPrefs.SetString(k, (string)value);
		} else if (value is Color) {
			WriteColor(k, (Color)value);
		} else if (value is Vector2) {
			WriteVector2(k, (Vector2)value);
		} else if (value is Vector3) {
			WriteVector3(k, (Vector3)value);
		} else if (value is Quaternion) {
			WriteQuaternion(k, (Quaternion)value);
		} else if (value is Component) {
			WriteEZRef(k, (Component)value);
		} else if (value is GameObject) {
			WriteEZRef(k, (GameObject)value);
		}
		//we don't support NestedSerializedClasses, let the caller do that

	}
	#endregion

	#region load_helpers
	//called in reflection style
	protected object ReadType(string k, System.Type t)
	{
		if (t == typeof(float)) {
	        return PlayerPrefs.GetFloat(k);
		} else if (t == typeof(int)) {
			return PlayerPrefs.GetInt(k);
		} else if (t.IsEnum) {
			return Enum.Parse(t, PlayerPrefs.GetString(k));
		} else if (t == typeof(bool)) {
			return ReadBool(k);
		} else if (t == typeof(string)) {
			return PlayerPrefs.GetString(k);
		} else if (t == typeof(Color)) {
			return ReadColor(k);
		} else if (t == typeof(Vector2)) {
			return ReadVector2(k);
		} else if (t == typeof(Vector3)) {
			return ReadVector3(k);
		} else if (t == typeof(Quaternion)) {
			return ReadQuaternion(k);
		} else if (t == typeof(Component)) {
			// This matches only the exact types Component and GameObject. The value returned is
			// always null, because the reference is registered with SaveGameManager to be resolved
			// later.
			return ReadEZRef(k);
		} else if (t == typeof(GameObject)) {
			return ReadEZRef(k);
		}
		return null;
	}

	/// <summary>
	/// The type must have a public parameterless constructor, otherwise GetConstructor returns
	/// null. The new instance replaces the whole field value.
	/// </summary>
	protected object ReadSerializableType(string k, System.Type t)
	{
		Type[] noargs = new Type[]{};
        object instance = t.GetConstructor(noargs).Invoke(null);
		FieldInfo[] fi = t.GetFields();
		foreach(FieldInfo f in fi)
		{
			string fldKey = k + "." + f.Name;
			if (f.FieldType.IsArray)
			{
				f.SetValue(instance, ReadArrayType(fldKey, f.FieldType));
			} else {
				f.SetValue(instance, ReadType(fldKey, f.FieldType));
			}
		}
		return instance;
	}

	/// <summary>
	/// Arrays are matched by exact type, so any other array type returns null and that null is
	/// assigned.
	/// </summary>
	protected object ReadArrayType(string k, System.Type t)
	{
		if (t == typeof(float[])) {
			return ReadFloatArray(k);
		} else if (t == typeof(int[])) {
			return ReadIntArray(k);
		} else if (t == typeof(Enum[])) {
			return ReadEnumArray(t, k);	//we can't parse array types, only the base type - Enum
		} else if (t == typeof(bool[])) {
			return ReadBoolArray(k);
		} else if (t == typeof(string[])) {
			return ReadStringArray(k);
		}
		else if (t == typeof(Color[])) {
			return ReadColorArray(k);
		} else if (t == typeof(Vector2[])) {
			return ReadVector2Array(k);
		} else if (t == typeof(Vector3[])) {
			return ReadVector3Array(k);
		} else if (t == typeof(Quaternion[])) {
			return ReadQuaternionArray(k);
		} else if (t == typeof(Component[])) {
			// The array returned here holds only nulls. SaveGameManager fills it later from the
			// stored IDs.
			return ReadEZRefArrayComponent(k);
		} else if (t == typeof(GameObject[])) {
			return ReadEZRefArrayGO(k);
		}
		return null;
	}

	//Write___() helpers
	protected static void WriteBool(string k, bool b)
	{
		// A single bool is stored as the int 1 or 0. Bool arrays are instead stored as
		// "True"/"False" text.
		PlayerPrefs.SetInt(k, b ? 1 : 0);
	}
	
	protected static void WriteColor(string k, Color c)
	{
		PlayerPrefs.SetString(k, ColorToString(c));
	}
	
	protected static void WriteVector2(string k, Vector2 v)
	{
		PlayerPrefs.SetString(k, Vector2ToString(v));
	}
	
	protected static void WriteVector3(string k, Vector3 v)
	{
		PlayerPrefs.SetString(k, Vector3ToString(v));
	}
	
	protected static void WriteQuaternion(string k, Quaternion q)
	{
		PlayerPrefs.SetString(k, QuaternionToString(q));
	}

	protected static void WriteEZRef(string k, GameObject o)
	{
		EZReferenceID ez = SaveGameManager.instance.GetGOEZRef(o);
		PlayerPrefs.SetString(k, ez.ToString());
	}

	protected static void WriteEZRef(string k, Component o)
	{
		EZReferenceID ez = SaveGameManager.instance.GetComponentEZRef(o);
		PlayerPrefs.SetString(k, ez.ToString());
	}
	
	//Array Types
	protected static void WriteFloatArray(string k, float[] a)
	{
		// Null and empty arrays both leave the key untouched. On load, a missing key reads as "",
		// which splits into one empty element.
		StringBuilder sb = new StringBuilder();
		if (a == null)
			return;
		if (a.Length > 0)
			sb.Append(a[0].ToString());
		else
			return;
		
		for (int i = 1; i < a.Length; i++)
		{
			sb.AppendFormat("\t{0}", a[i].ToString());	//tab seperator increases readablility
		}
		PlayerPrefs.SetString(k, sb.ToString());	
	}
	
	protected static void WriteIntArray(string k, int[] a)
	{
		StringBuilder sb = new StringBuilder();
		if (a == null)
			return;
		if (a.Length > 0)
			sb.Append(a[0].ToString());
		else
			return;
		
		for (int i = 1; i < a.Length; i++)
		{
			sb.AppendFormat("\t{0}", a[i].ToString());	//tab seperator increases readablility
		}
		PlayerPrefs.SetString(k, sb.ToString());	
	}

	protected static void WriteEnumArray(string k, Enum[] a)
	{
		StringBuilder sb = new StringBuilder();
		if (a == null)
			return;
		if (a.Length > 0)
			sb.Append(a[0].ToString());
		else
			return;

		for (int i = 1; i < a.Length; i++) {
			// Enum arrays use '^' and the enum names, matching the separator that ReadEnumArray
			// splits on.
			sb.AppendFormat("{0}{1}", strSeparator[0], a[i].ToString());
		}
		PlayerPrefs.SetString(k, sb.ToString());	
	}
	
	protected static void WriteBoolArray(string k, bool[] a)
	{
                StringBuilder sb = new StringBuilder();
                if (a == null) {
                    return;
				}
                if (a.Length > 0) {
                    sb.Append(a[0].ToString());
				} else { 
                    return;
				}
                for(int i = 1; i < a.Length; i++)
                {
                    sb.AppendFormat("\t{0}", a[i].ToString());
                }
                PlayerPrefs.SetString(k, sb.ToString());
	}
	
	protected static void WriteStringArray(string k, string[] a)
	{
                StringBuilder sb = new StringBuilder();
                if (a == null) {
                    return;
				}
                if (a.Length > 0) {
                    sb.Append(a[0].ToString());
				} else { 
                    return;
				}
                //this string gets split with the strSeparator char
                for(int i = 1; i < a.Length; i++)
                {
					sb.AppendFormat("{0}{1}", strSeparator[0], a[i].ToString());
                }
                PlayerPrefs.SetString(k, sb.ToString());
	}
	
	protected static void WriteColorArray(string k, Color[] a)
	{
        StringBuilder sb = new StringBuilder();
        if (a == null) {
            return;
		}
        if (a.Length > 0) {
            sb.Append(ColorToString(a[0]));
		} else { 
            return;
		}
        for (int i = 1; i < a.Length; i++)
        {
            sb.AppendFormat("{0}{1}", strSeparator[0], ColorToString(a[i]));
        }
        PlayerPrefs.SetString(k, sb.ToString());
	}
	
	protected static void WriteVector2Array(string k, Vector2[] a)
	{
                StringBuilder sb = new StringBuilder();
                if (a == null) {
                    return;
				}
                if (a.Length > 0) {
                    sb.Append(Vector2ToString(a[0]));
				} else { 
                    return;
				}
                //this string gets split with the strSeparator char
                for(int i = 1; i < a.Length; i++)
                {
					sb.AppendFormat("{0}{1}", strSeparator[0], Vector2ToString(a[i]));
                }
                PlayerPrefs.SetString(k, sb.ToString());
	}

	protected static void WriteVector3Array(string k, Vector3[] a)
	{
        StringBuilder sb = new StringBuilder();
        if (a == null) {
            return;
		}
        if (a.Length > 0) {
            sb.Append(Vector3ToString(a[0]));
		} else { 
            return;
		}
        //this string gets split with the strSeparator char
        for (int i = 1; i < a.Length; i++)
        {
			sb.AppendFormat("{0}{1}", strSeparator[0], Vector3ToString(a[i]));
        }
        PlayerPrefs.SetString(k, sb.ToString());
	}

	protected static void WriteQuaternionArray(string k, Quaternion[] a)
	{
        StringBuilder sb = new StringBuilder();
        if (a == null) {
            return;
		}
        if (a.Length > 0) {
            sb.Append(QuaternionToString(a[0]));
		} else { 
            return;
		}
        for (int i = 1; i < a.Length; i++)
        {
            sb.AppendFormat("{0}{1}", strSeparator[0], QuaternionToString(a[i]) );
        }
        PlayerPrefs.SetString(k, sb.ToString());
	}

	protected static void WriteEZRefArray(string k, Component[] a)
	{
		StringBuilder sb = new StringBuilder();
		if (a == null) {
			return;
		}
		EZReferenceID ez;
		if (a.Length > 0) {
			ez = SaveGameManager.instance.GetComponentEZRef(a[0]);
			sb.Append(ez.ToString());
		} else { 
			return;
		}
		for (int i = 1; i < a.Length; i++)
		{
			ez = SaveGameManager.instance.GetComponentEZRef(a[i]);
			sb.AppendFormat("{0}{1}", strSeparator[0], ez.ToString());
		}
		PlayerPrefs.SetString(k, sb.ToString());
	}
	
	protected static void WriteEZRefArray(string k, GameObject[] a)
	{
		StringBuilder sb = new StringBuilder();
		if (a == null) {
			return;
		}
		EZReferenceID ez;
		if (a.Length > 0) {
			ez = SaveGameManager.instance.GetGOEZRef(a[0]);
			sb.Append(ez.ToString());
		} 
		for (int i = 1; i < a.Length; i++)
		{
			ez = SaveGameManager.instance.GetGOEZRef(a[i]);
			sb.AppendFormat("{0}{1}", strSeparator[0], ez.ToString());
		}
		PlayerPrefs.SetString(k, sb.ToString());
	}
	
	
	//Read___ Types
	protected static bool ReadBool(string k)
	{
		// Any value other than 1, including a missing key (0), reads as false.
		int ret = PlayerPrefs.GetInt(k);
		return (1 == ret);
	}

	protected static Color ReadColor(string k)
	{
		return ParseColor(PlayerPrefs.GetString(k));
	}
	
	protected static Vector2 ReadVector2(string k)
	{
		return ParseVector2(PlayerPrefs.GetString(k));
	}
	
	protected static Vector3 ReadVector3(string k)
	{
		return ParseVector3(PlayerPrefs.GetString(k));
	}
	
	protected static Quaternion ReadQuaternion(string k)
	{
		return ParseQuaternion(PlayerPrefs.GetString(k));
	}

	protected object ReadEZRef(string k)
	{
		return LoadEZRef(PlayerPrefs.GetString(k));
	}

	//returns float[], etc -  untyped, must cast upon return to loader, the loader ASSIGNs the refernce to the field/prop in inspector
	
	//Array Types
	protected static float[] ReadFloatArray(string k)
	{
		// float.Parse uses the current culture, the same as ToString on write. Example:
		// "1.5\t2\t3" gives {1.5, 2, 3}.
		string[] strAry = PlayerPrefs.GetString(k).Split('\t');
		float[] a = new float[strAry.Length];
		for (int i = 0; i < a.Length; i++)
		{
			a[i] = float.Parse(strAry[i]);
		}	
		return a;
	}
	
	protected static int[] ReadIntArray(string k)
	{
		string[] strAry = PlayerPrefs.GetString(k).Split('\t');
		int[] a = new int[strAry.Length];
		for (int i = 0; i < a.Length; i++)
		{
			a[i] = int.Parse(strAry[i]);
		}	
		return a;
	}
	
	protected static Enum[] ReadEnumArray(Type type, string k)
	{
		string[] strAry = PlayerPrefs.GetString(k).Split(strSeparator);
		Enum[] a = new Enum[strAry.Length];
		
		for (int i = 0;i<strAry.Length; i++)
		{
			// type is the array type here, as passed from ReadArrayType.
			a[i] = (Enum)System.Enum.Parse(type, strAry[i]);
		}
		
		return a;
	}

    protected static bool[] ReadBoolArray(string k)
    {
            string[] strAry = PlayerPrefs.GetString(k).Split('\t');
            bool[] a = new bool[strAry.Length];
            for (int i = 0; i < a.Length; i++)
            {
                    a[i] = bool.Parse(strAry[i]);
            }	
            return a;
    }

    protected static string[] ReadStringArray(string k)
    {
            // An empty stored value gives a one-element array holding "".
            return PlayerPrefs.GetString(k).Split(strSeparator);
    }
	
	protected static Color[] ReadColorArray(string k)
	{
		string[] strAry = PlayerPrefs.GetString(k).Split(strSeparator);
		Color[] a = new Color[strAry.Length];
		for (int i = 0; i < a.Length; i++)
		{
			a[i] = ParseColor(strAry[i]);
		}	
		return a;
	}
	
	protected static Vector2[] ReadVector2Array(string k)
	{
		string[] strAry = PlayerPrefs.GetString(k).Split(strSeparator);
		Vector2[] a = new Vector2[strAry.Length];
		for (int i = 0; i < a.Length; i++)
		{
			a[i] = ParseVector2(strAry[i]);
		}	
		return a;
	}

	protected static Vector3[] ReadVector3Array(string k)
	{
		string[] strAry = PlayerPrefs.GetString(k).Split(strSeparator);
		Vector3[] a = new Vector3[strAry.Length];
		for (int i = 0; i < a.Length; i++)
		{
			a[i] = ParseVector3(strAry[i]);
		}	
		return a;
	}

	protected static Quaternion[] ReadQuaternionArray(string k)
	{
		string[] strAry = PlayerPrefs.GetString(k).Split(strSeparator);
		Quaternion[] a = new Quaternion[strAry.Length];
		for (int i = 0; i < a.Length; i++)
		{
			a[i] = ParseQuaternion(strAry[i]);
		}	
		return a;
	}
	
	protected Component[] ReadEZRefArrayComponent(string k)
	{
		string[] strAry = PlayerPrefs.GetString(k).Split(strSeparator);
		UnityEngine.Component[] a = new Component[strAry.Length];

		// The container is whichever member is currently being loaded. This is why Load clears
		// field before it handles properties.
		object refContainer = (field != null) ? field : prop;

		SaveGameManager.instance.AddEZRefArray(refContainer, strAry, componentRef);
	
		return a;
	}
	
	protected GameObject[] ReadEZRefArrayGO(string k)
	{
		string[] strAry = PlayerPrefs.GetString(k).Split(strSeparator);
		UnityEngine.GameObject[] a = new GameObject[strAry.Length];

		object refContainer = (field != null) ? field : prop;
		
		SaveGameManager.instance.AddEZRefArray(refContainer, strAry, componentRef);
		
		return a;
	}


	//Misc Parser helpers
	protected static string ColorToString(Color c)
	{
                // This produces four tab-separated floats in r, g, b, a order, which ParseColor
                // expects. Example: "1\t0.5\t0\t1".
                return c.r + "\t" + c.g + "\t" + c.b + "\t" + c.a;
	}
	
	protected static string Vector2ToString(Vector2 v)
	{
                return string.Format("{0}\t{1}", v.x.ToString(), v.y.ToString());
	}

	protected static string Vector3ToString(Vector3 v)
	{
        return string.Format("{0}\t{1}\t{2}", v.x.ToString(), v.y.ToString(), v.z.ToString());
	}
	
	protected static string QuaternionToString(Quaternion q)
	{
                return q.x + "\t" + q.y + "\t" + q.z + "\t" + q.w;
	}

	//Parsers
	protected static Color ParseColor(string s)
	{
                string[] words = s.Split('\t');
                // A missing or malformed value falls back to white instead of throwing. Each part
                // must still parse as a float.
                if (words.Length != 4)
                    return Color.white;

                Color ret = new Color(float.Parse(words[0]), float.Parse(words[1]), float.Parse(words[2]), float.Parse(words[3]));
                return ret;
	}
	
	protected static Vector2 ParseVector2(string s)
	{
                string[] words = s.Split('\t');
                // A value without exactly two parts becomes Vector2.zero.
                if (words.Length != 2)
                    return Vector2.zero;

                Vector2 ret = new Vector2(float.Parse(words[0]), float.Parse(words[1]));
                return ret;
	}

	protected static Vector3 ParseVector3(string s)
	{
                string[] words = s.Split('\t');
                // A value without exactly three parts becomes Vector3.zero.
                if (words.Length != 3)
                    return Vector3.zero;

                Vector3 ret = new Vector3(float.Parse(words[0]), float.Parse(words[1]), float.Parse(words[2]));
                return ret;
	}
	
	protected static Quaternion ParseQuaternion(string s)
	{
                string[] words = s.Split('\t');
                // A value without exactly four parts becomes the identity rotation. The stored
                // order is x, y, z, w.
                if (words.Length != 4)
                    return Quaternion.identity;

                Quaternion ret = new Quaternion(float.Parse(words[0]), float.Parse(words[1]), float.Parse(words[2]), float.Parse(words[3]));
                return ret;
	}


	/// <summary>
	/// An empty GUID or a component index of -1 is treated as a null reference and is not
	/// registered. Otherwise the reference is queued with SaveGameManager against the current
	/// member and component.
	/// </summary>
	protected object LoadEZRef(string data)
	{
        EZReferenceID ezrv = new EZReferenceID(data);
		
        if(ezrv.objGUID == System.Guid.Empty)
        {
                return null;
        }
		
        if(ezrv.componentIndex == -1)
        {
                return null;
        }

		if (field != null) {
			SaveGameManager.instance.AddEZRef(field, ezrv, componentRef);
		} else {
			SaveGameManager.instance.AddEZRef(prop, ezrv, componentRef);			
		}

		//the reference is resolved later by the SaveGameManager
		return null;
	}

	#endregion

	//properties
	public string CapturedName {
		get { return capturedName; }
	}
	
	public bool IsDynamic {
		get { return isDynamic; }
		set { isDynamic = value; }
	}
	
	public System.Guid ObjGUID {
		get { return objGUID; }
		// Setting a GUID gives every child that still has the empty GUID a fresh one. Each child's
		// setter then does the same for its own children, so the whole tree gets IDs.
		set { objGUID = value; 
			//children without a GUID get a new one as well
			for (int i = 0; i < children.Count; i++) {
				if (((GameDataSaver)children[i]).ObjGUID == Guid.Empty)
					((GameDataSaver)children[i]).ObjGUID = Guid.NewGuid();
			}
		}
	}

	/// <summary>
	/// This is used by Save and Load to decide how a field is written and read, and by the editor
	/// to decide which members can be ticked. Enums are matched by IsEnum, while Component and
	/// GameObject must match exactly; subclasses are not included.
	/// </summary>
	public static bool SupportedType(System.Type t)
	{
		//used by inspector editor to supply GUI options to configure this save instance

		// float, int, Enum, bool, string, Colour, Vector2, Vector3, Quaternion, Component, GameObject, and arrays of these

		if (t == typeof(float) || 
		    t == typeof(int) || 
		    t == typeof(bool) || 
		    t == typeof(string) || 
		    t == typeof(Color) || 
		    t == typeof(Vector2) || 
		    t == typeof(Vector3) || 
		    t == typeof(Quaternion) || 
		    t == typeof(float[]) || 
		    t == typeof(int[]) || 
		    t == typeof(bool[]) || 
		    t == typeof(string[]) || 
		    t == typeof(Color[]) || 
		    t == typeof(Vector2[]) || 
		    t == typeof(Vector3[]) || 
		    t == typeof(Quaternion[]) || 

				//Enum and Component and GameObject and array variations of are trues for enableing the GUI
		    t.IsEnum ||
		    t == typeof(Component) ||
		    t == typeof(Component[]) ||
		    t == typeof(GameObject) ||
		    t == typeof(GameObject[]))
		{
			return true;
		}
		return false;
	}
}
