/*
 * A SQL function that triggers call with an operation name first. INSERT turns name/value pairs
 * into one JSON object. CONTINUE stores a changed column's new and old values per row ID across
 * calls, and CHECK_UPDATE_DATA_EXISTS tells whether any are pending. END_OLD and END return the
 * stored old and new values as JSON, and END, DELETE and RESET discard stored state. The state
 * lives in this instance, so the order of calls on one connection decides what each END sees.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Newtonsoft.Json;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider.CustomFunctions
{
    /// <summary>
    /// The journal triggers' helper: builds the JSON of inserted or deleted rows and gathers the changed
    /// columns of an updated row (CONTINUE per column) until the row's END.
    /// </summary>
    [SQLiteFunction(Name = "PROCESS_A_COMPACT_OPERATION_FUNC", Arguments = -1, FuncType = FunctionType.Scalar)]
    public class ProcessCompactOperation : SQLiteFunction
    {
        /// <summary>
        /// Keyed by row ID text, then by column name. Entries live from a row's first CONTINUE
        /// until its END, DELETE or a RESET.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, object>> _newValues = new Dictionary<string, Dictionary<string, object>>();
        private readonly Dictionary<string, Dictionary<string, object>> _oldValues = new Dictionary<string, Dictionary<string, object>>();

        public override object Invoke(object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return null;
            }

            switch (Convert.ToString(args[0]))
            {
                case "RESET":
                    _newValues.Clear();
                    _oldValues.Clear();
                    return null;
                case "INSERT":
                    var row = new Dictionary<string, object>();
                    // Arguments after the first are name/value pairs, and a trailing name without
                    // a value is dropped. For example, INSERT,"a",1,"b" gives {"a":1}.
                    for (var i = 1; i + 1 < args.Length; i += 2)
                    {
                        row[Convert.ToString(args[i])] = JsonValue(args[i + 1]);
                    }

                    return JsonConvert.SerializeObject(row);
                case "CONTINUE":
                    var id = Key(args, 1);
                    // CONTINUE takes row ID, column, new value and old value at arguments 1 to 4.
                    // A repeated column overwrites its earlier values.
                    Changes(_newValues, id)[Convert.ToString(args[2])] = JsonValue(args[3]);
                    Changes(_oldValues, id)[Convert.ToString(args[2])] = JsonValue(args[4]);
                    return null;
                case "CHECK_UPDATE_DATA_EXISTS":
                    return _newValues.ContainsKey(Key(args, 1)) ? 1 : 0;
                case "END_OLD":
                    // END_OLD leaves the state in place, so it has to come before END for the same
                    // row, because END discards both entries.
                    return JsonConvert.SerializeObject(_oldValues.TryGetValue(Key(args, 1), out var oldRow) ? oldRow : new Dictionary<string, object>());
                case "END":
                    var endId = Key(args, 1);
                    var newRow = _newValues.TryGetValue(endId, out var changed) ? changed : new Dictionary<string, object>();
                    Forget(endId);
                    return JsonConvert.SerializeObject(newRow);
                case "DELETE":
                    // DELETE reads the row ID from argument 2, not 1, and only drops pending
                    // update state. It returns no JSON.
                    Forget(Key(args, 2));
                    return null;
                default:
                    return null;
            }
        }

        private static string Key(object[] args, int index)
        {
            // A missing ID argument maps to empty text, so all such calls share one entry.
            return index < args.Length ? Convert.ToString(args[index]) : string.Empty;
        }

        private static object JsonValue(object value)
        {
            // DBNull becomes null so that SQL NULL serializes as JSON null.
            return value is DBNull ? null : value;
        }

        private static Dictionary<string, object> Changes(Dictionary<string, Dictionary<string, object>> changes, string id)
        {
            if (!changes.TryGetValue(id, out var row))
            {
                row = new Dictionary<string, object>();
                changes[id] = row;
            }

            return row;
        }

        private void Forget(string id)
        {
            _newValues.Remove(id);
            _oldValues.Remove(id);
        }
    }
}
