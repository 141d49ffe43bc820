/*
 * Stores building records in a local SQLite table, creating it on first write and upserting rows
 * by key. Reads return non-deleted buildings ordered by Index, kept only when their area appears
 * in the loaded area list. Initialize must run first, because each existence check uses the
 * command it prepares.
 */
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using SQLite;
using System.Collections.Generic;
using System.Linq;

namespace fenravio
{
    public class BuildingClassFunctions
    {
        static SQLiteCommand _tableExistCommand;

        public static void Initialize()
        {
            string s = "SELECT name FROM sqlite_master WHERE type='table' AND name=?";
            _tableExistCommand = MyDevice.db.CreateCommand(s, "BuildingTable");
        }

        static bool TableExists()
        {
            string doesTableExist = _tableExistCommand.ExecuteScalar<string>();

            // ExecuteScalar yields null when sqlite_master has no row with that name.
            if (doesTableExist == null)
                return false;
            else
                return true;
        }

        public static void AddBuilding(List<BuildingClass> buildingList)
        {
            if (!TableExists())
                MyDevice.db.CreateTable<BuildingClass>();

            MyDevice.db.InsertAll(buildingList, "OR REPLACE");
        }

        public static List<BuildingClass> GetBuildings()
        {
            if (!TableExists()) return new List<BuildingClass>();

            // A building whose AreaId matches no loaded area is dropped.
            return MyDevice.db.Table<BuildingClass>().Where(x => x.IsDeleted == false).OrderBy(p => p.Index).ToList().Where(x=> AreaModel.AreaList.Any(y=> y.objectId == x.AreaId)).ToList();
        }

        public static void ResetTable()
        {
            if (TableExists())
                MyDevice.db.DropTable<BuildingClass>();
        }
    }
}
