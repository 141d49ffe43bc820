/*
 * Stores area records in a local SQLite table, creating it on first write and upserting rows by
 * key. Reads return non-deleted areas sorted by name, keeping only those whose state appears in
 * the loaded state list. Initialize must run before any other method, since each existence check
 * uses the command it prepares.
 */
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using SQLite;
using System.Collections.Generic;
using System.Linq;

namespace fenravio
{
    public class AreaClassFunctions
    {
        static SQLiteCommand _tableExistCommand;

        public static void Initialize()
        {
            string s = "SELECT name FROM sqlite_master WHERE type='table' AND name=?";
            _tableExistCommand = MyDevice.db.CreateCommand(s, "AreaTable");
        }

        static bool TableExists()
        {
            string doesTableExist = _tableExistCommand.ExecuteScalar<string>();

            if (doesTableExist == null)
            {
                return false;
            }

            return true;
        }

        public static void AddArea(List<AreaClass> areaList)
        {
            if (!TableExists())
                MyDevice.db.CreateTable<AreaClass>();

            MyDevice.db.InsertAll(areaList, "OR REPLACE");
        }

        public static List<AreaClass> GetAreas()
        {
            if (!TableExists()) return new List<AreaClass>();

            // Filtering and ordering run in SQL; the state check runs in memory after ToList, so
            // name order is kept.
            return MyDevice.db.Table<AreaClass>().Where(x => x.IsDeleted == false).OrderBy(p => p.AreaName).ToList().Where(x=> StateModel.StateList.Any(y => y.objectId == x.StateId)).ToList();
        }

        public static void ResetTable()
        {
            if (TableExists())
                MyDevice.db.DropTable<AreaClass>();
        }
    }
}
