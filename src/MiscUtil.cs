/// <summary>
/// Reports whether any element equals the sought string by ordinal comparison.
/// </summary>
public class MiscUtil
{
   public static bool FindStringInArray(string sought, string[] strings)
   {
       foreach (string str in strings)
       {
           if (str == sought) return true;
       }
       return false;
   }
}
