/*
 * Compares two key/value snapshots of a row and yields the keys whose values differ, optionally
 * narrowed to a caller-supplied set of significant keys.
 */
using System.Collections.Generic;
using System.Linq;

namespace LordeVan.XStream.Library.Internal.ReOpt
{
    static class ReOptUtilities
    {
        /// <summary>
        /// A key counts as changed when it is in only one snapshot or its values differ; e.g.
        /// {A:1,B:2} against {A:1,B:3,C:4} yields B, then C.
        /// </summary>
        public static IEnumerable<string> GetChanges(Dictionary<string,string> deletedItems, Dictionary<string, string> insertedItems) => from k in deletedItems.Keys.Concat(insertedItems.Keys).Distinct() where (!deletedItems.ContainsKey(k)|| !insertedItems.ContainsKey(k) || deletedItems[k] != insertedItems[k]) select k;

        public static IEnumerable<string> CheckIfChanges(Dictionary<string, string> deletedItems, Dictionary<string, string> insertedItems, List<string> significantItems) => from k in GetChanges(deletedItems, insertedItems) where significantItems.Contains(k) select k;
        public static IEnumerable<string> CheckIfChanges(Dictionary<string, string> deletedItems, Dictionary<string, string> insertedItems, params string[] significantItems) => CheckIfChanges(deletedItems, insertedItems, significantItems.ToList());
    }
}
