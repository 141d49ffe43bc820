/*
 * Stores stamp records in a local SQLite table that is created on first write. It supports
 * upserts, a listing ordered by title and deletion by objectId. Initialize must run before the
 * other methods, since existence checks use its prepared command.
 */
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using SQLite;
using System.Collections.Generic;
using System.Linq;

namespace fenravio
{
    public class StampClassFunctions
    {
        static SQLiteCommand _tableExistCommand;

        public static void Initialize()
        {
            string s = "SELECT name FROM sqlite_master WHERE type='table' AND name=?";
            _tableExistCommand = MyDevice.db.CreateCommand(s, "StampTable");
        }

        private static bool TableExists()
        {
            string doesTableExist = _tableExistCommand.ExecuteScalar<string>();

            return doesTableExist != null;
        }

        public static void AddStamp(List<StampClass> stampList)
        {
            if (!TableExists())
                MyDevice.db.CreateTable<StampClass>();

            // OR REPLACE makes a row with an existing key overwrite the stored one instead of
            // failing.
            MyDevice.db.InsertAll(stampList, "OR REPLACE");
        }

        public static List<StampClass> GetStamps()
        {
            if (!TableExists()) return new List<StampClass>();

            // No deletion filter is applied; every row is returned, ordered by Title.
            return MyDevice.db.Table<StampClass>().OrderBy(p => p.Title).ToList();
        }

        public static bool RemoveStamp(string objectId)
        {
            if (!TableExists())
                MyDevice.db.CreateTable<StampClass>();

            // SingleOrDefault gives null when no stamp has this objectId, which leads to a false
            // result.
            var stamp = MyDevice.db.Table<StampClass>().Where(a => a.objectId == objectId).SingleOrDefault();

            // remove
            if (stamp?.objectId != null && stamp.objectId == objectId)
            {
                MyDevice.db.Delete(stamp);
                return true;
            }

            return false;
        }

        public static void ResetTable()
        {
            if (TableExists())
                MyDevice.db.DropTable<StampClass>();
        }
    }
}
