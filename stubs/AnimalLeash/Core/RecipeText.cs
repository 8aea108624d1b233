// Replacement of the animal leash plug-in: the text form of recipe costs and stations.
using System.Collections.Generic;

namespace AnimalLeash.Core
{
    /// <summary>Reads "Item:amount, Item:amount" costs and "station:level" places.</summary>
    public static class RecipeText
    {
        /// <summary>The items and amounts of a cost; a part without a name or a positive amount is skipped.</summary>
        public static List<KeyValuePair<string, int>> Parse(string text)
        {
            var list = new List<KeyValuePair<string, int>>();
            foreach (string part in (text ?? "").Split(','))
            {
                string[] kv = part.Split(':');
                if (kv.Length == 2 && kv[0].Trim().Length > 0 && int.TryParse(kv[1].Trim(), out int n) && n > 0)
                    list.Add(new KeyValuePair<string, int>(kv[0].Trim(), n));
            }
            return list;
        }

        /// <summary>The station prefab and its level; a missing or unreadable level is 1.</summary>
        public static KeyValuePair<string, int> Station(string text)
        {
            string[] kv = (text ?? "").Split(':');
            int level = kv.Length > 1 && int.TryParse(kv[1].Trim(), out int n) ? n : 1;
            return new KeyValuePair<string, int>(kv[0].Trim(), level);
        }
    }
}
