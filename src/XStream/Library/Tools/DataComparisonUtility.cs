/*
 * Static helpers that compare two column-name-to-value dictionaries, one holding a row's old
 * values and one its new values. They look only at the columns listed in colNames. hasDataChanged
 * combines three checks: a column present only in the new values, a column present only in the old
 * values, or a column present in both with different values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace LordeVan.XStream.Library.Tools {
	public static class DataComparisonUtility {
		/// <summary>
		/// Returns null when the column is absent. A column stored with a null value also yields
		/// null, so callers cannot tell the two cases apart.
		/// </summary>
		public static String GetSpecificColVal(Dictionary<String, String> items, String desiredColName) {
			String value = null;

			if (items.ContainsKey(desiredColName)) {
				value = items[desiredColName];
			}

			return value;
		}

		/// <summary>
		/// The || chain stops at the first check that returns true. An empty colNames makes every
		/// check, and so the result, false.
		/// </summary>
		public static bool hasDataChanged(List<String> colNames, Dictionary<String, String> deletedItems, Dictionary<String, String> insertedItems) {
			return checkForNullToNonNull(colNames, deletedItems, insertedItems)
				|| checkForNonNullToNull(colNames, deletedItems, insertedItems)
					|| checkForEquality(colNames, deletedItems, insertedItems);
		}

		public static bool checkForEquality(List<String> colNames, Dictionary<String, String> deletedItems, Dictionary<String, String> insertedItems) {
			bool equality = false;

			foreach (var colName in colNames) {
				// Once equality is true it stays true, but the loop still visits every column.
				// Example: old {A:"1"} and new {A:"2"} give true. A column that is missing from
				// either side is skipped here and left to the two checks below.
				equality = (equality || ((insertedItems.ContainsKey(colName) && deletedItems.ContainsKey(colName)) && (insertedItems[colName] != deletedItems[colName])));
			}

			return equality;
		}

		public static bool checkForNonNullToNull(List<String> colNames, Dictionary<String, String> deletedItems, Dictionary<String, String> insertedItems) {
			bool InsertRowTrigger = false;
			foreach (var colName in colNames) {
				// True when a listed column exists in the old values but not in the new ones.
				InsertRowTrigger = (InsertRowTrigger || ((!insertedItems.ContainsKey(colName) && deletedItems.ContainsKey(colName))));
			}
			return InsertRowTrigger;
		}

		public static bool checkForNullToNonNull(List<String> colNames, Dictionary<String, String> deletedItems, Dictionary<String, String> insertedItems) {
			bool InsertRowTrigger = false;
			foreach (var colName in colNames) {
				// True when a listed column exists in the new values but not in the old ones.
				InsertRowTrigger = (InsertRowTrigger || ((insertedItems.ContainsKey(colName) && !deletedItems.ContainsKey(colName))));
			}
			return InsertRowTrigger;
		}
	}
}
