/*
 * Stores state records in a local SQLite table, created on first write and upserted by key; reads
 * return non-deleted states sorted by StateName. Initialize must run first, as existence checks
 * use the command it prepares.
 */
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using SQLite;
using System.Collections.Generic;
using System.Linq;

namespace fenravio
{
    public class StateClassFunctions
    {
        static SQLiteCommand _tableExistCommand;

        public static void Initialize()
        {
            string s = "SELECT name FROM sqlite_master WHERE type='table' AND name=?";
            _tableExistCommand = MyDevice.db.CreateCommand(s, "StateTable");
        }

        private static bool TableExists()
        {
            string doesTableExist = _tableExistCommand.ExecuteScalar<string>();

            // A non-null name from sqlite_master means the table is present.
            return doesTableExist != null;
        }

        public static void AddState(List<StateClass> stateList)
        {
            if (!TableExists())
                MyDevice.db.CreateTable<StateClass>();

            MyDevice.db.InsertAll(stateList, "OR REPLACE");
        }

        public static List<StateClass> GetStates()
        {
            if (!TableExists()) return new List<StateClass>();

            return MyDevice.db.Table<StateClass>().Where(x => x.IsDeleted == false).OrderBy(p => p.StateName).ToList();
        }

        public static void ResetTable()
        {
            // Dropping removes the table entirely; the next AddState recreates it.
            if (TableExists())
                MyDevice.db.DropTable<StateClass>();
        }
    }
}
