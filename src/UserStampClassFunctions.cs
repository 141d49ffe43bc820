/*
 * Stores user stamp records in a local SQLite table that is created on first write. Lists are
 * upserted, single stamps are inserted or updated, and reads return only rows whose UserId matches
 * the signed-in Parse user. Initialize must run first, since existence checks use its prepared
 * command.
 */
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using SQLite;
using System.Collections.Generic;
using System.Linq;

namespace fenravio
{
    public class UserStampClassFunctions
    {
        static SQLiteCommand _tableExistCommand;

        public static void Initialize()
        {
            string s = "SELECT name FROM sqlite_master WHERE type='table' AND name=?";
            _tableExistCommand = MyDevice.db.CreateCommand(s, "UserStampTable");
        }

        static bool TableExists()
        {
            string doesTableExist = _tableExistCommand.ExecuteScalar<string>();

            if (doesTableExist == null)
                return false;
            else
                return true;
        }

        public static void AddUserStampList(List<UserStampClass> userStampList)
        {
            if (!TableExists())
                MyDevice.db.CreateTable<UserStampClass>();

            MyDevice.db.InsertAll(userStampList, "OR REPLACE");
        }

        public static void AddUserStamp(UserStampClass userStamp)
        {
            if (!TableExists())
                MyDevice.db.CreateTable<UserStampClass>();

            // Plain Insert has no OR REPLACE, so a stamp whose key is already stored is not
            // overwritten here.
            MyDevice.db.Insert(userStamp);
        }

        public static void UpdateUserStamp(UserStampClass userStamp)
        {
            if (!TableExists())
                MyDevice.db.CreateTable<UserStampClass>();

            var userStampToUpdate = MyDevice.db.Table<UserStampClass>().Where(a => a.objectId == userStamp.objectId).SingleOrDefault();

            userStampToUpdate = userStamp;

            // Update writes the passed object's values to the row with the same primary key.
            MyDevice.db.Update(userStampToUpdate);
        }

        public static List<UserStampClass> GetUserStamps()
        {
            if (!TableExists()) return new List<UserStampClass>();

            // Expects a signed-in user, since CurrentUser's ObjectId is read directly.
            var userId = Parse.ParseUser.CurrentUser.ObjectId;

            return MyDevice.db.Table<UserStampClass>().Where(a => a.UserId == userId).ToList();
        }

        public static void ResetTable()
        {
            if (TableExists())
                MyDevice.db.DropTable<UserStampClass>();
        }
    }
}
