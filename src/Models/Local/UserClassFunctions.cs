/*
 * Keeps app-wide settings in a single-row SQLite table named User: the chosen branch, a
 * last-update timestamp for each synced data set, and the database, release and app versions.
 * Initialize prepares the existence query and must run before anything else; CreateUserTable or
 * AddUserInfo then seeds the row. Setters read the whole row, change one field and write it back,
 * and they return without doing anything when the table is missing. Most getters read one column
 * of the row with _id 1 and throw when the table or the row is absent. The active branch is also
 * cached in a static field that ResetTable clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using fenravio.Common.Utilities;
using SQLite;
using Microsoft.AppCenter.Crashes;

namespace fenravio.Models.Local
{
    public class UserClassFunctions
    {

        /// <summary>
        /// Bound to the table name User once in Initialize; until then it is null and every
        /// TableExists call throws.
        /// </summary>
        private static SQLiteCommand tableExistCommand;
		/// <summary>
		/// -1 means no branch is stored. It starts at -2, not yet read: GetActiveBranchFromUser
		/// reads the database only when this holds -2, and any other value is the cached answer.
		/// </summary>
		public static int ActiveBranch = -2;

		public static void Initialize()
		{
			String commandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=?";
			tableExistCommand = MyDevice.db.CreateCommand(commandText, "User");
		}

		/// <summary>
		/// Public, unlike the other classes' versions of it, so callers can check for the table
		/// before using the getters that throw.
		/// </summary>
		public static bool TableExists()
        {
			return tableExistCommand.ExecuteScalar<String>() != null;
        }
        /// <summary>
        /// Returns true only when it created and seeded the table; when the table already exists it
        /// changes nothing and returns false.
        /// </summary>
        public static bool CreateUserTable()
        {
            if (!TableExists()) //Table not exist
            {
                MyDevice.db.CreateTable<UserClass>();

                // The seeded row starts with no branch (-1), and the getters later read it by _id
                // 1.
                UserClass user = new UserClass();
                user.ActiveBranch = -1;
				user.Id = 1;
				user.ImagesUpdateDate = ReleaseConfig.LAST_UPDATEDATE;
                // DateTime.MinValue is earlier than any real timestamp. Images instead start from
                // ReleaseConfig.LAST_UPDATEDATE.
                user.CategoriesUpdateDate = DateTime.MinValue;
                user.ProductsUpdateDate = DateTime.MinValue;
                user.PromotionsUpdateDate = DateTime.MinValue;
                user.RewardsUpdateDate = DateTime.MinValue;
                user.BranchesUpdateDate = DateTime.MinValue;
                user.StatesUpdateDate = DateTime.MinValue;
                user.AreasUpdateDate = DateTime.MinValue;
                user.BranchBuildingUpdateDate = DateTime.MinValue;
                user.BuildingsUpdateDate = DateTime.MinValue;
                user.StampsUpdateDate = DateTime.MinValue;
                user.UserStampsUpdateDate = DateTime.MinValue;
                user.AlertsUpdateDate = DateTime.MinValue;
                user.DBVersion = ReleaseConfig.DB_VERSION;
				user.ReleaseVersion = ReleaseConfig.RELEASE_VERSION;
				// The app version comes from the platform's INativeMethods implementation through
				// the Xamarin.Forms DependencyService.
				user.AppVersion = DependencyService.Get<INativeMethods>().GetVersionCode();
                MyDevice.db.InsertOrReplace(user);

                return true;
            }

            return false;
        }

        /// <summary>
        /// When the table is missing it returns before touching the cache. Otherwise the cache is
        /// set before the write, so if the write throws, the cache still holds the new value.
        /// </summary>
        public static void AddActiveBranchToUser(int activeBranch)
        {
            if (!TableExists()) //Table not exist
                return;

            ActiveBranch = activeBranch;
            // Takes the first row without filtering by _id; if the table exists but is empty,
            // users[0] throws ArgumentOutOfRangeException.
            List<UserClass> users = MyDevice.db.Query<UserClass>(" select * from User ");
            UserClass user = users[0];
            user.ActiveBranch = activeBranch;
            // InsertOrReplace writes back the whole row, which is why the full row is read first
            // and only one field is changed.
            MyDevice.db.InsertOrReplace(user);
        }

        /// <summary>
        /// Returns the cached value unless it is -2; otherwise the stored value is read and cached.
        /// On a missing table or a read error it returns -1 and leaves the cache at -2.
        /// </summary>
        public static int GetActiveBranchFromUser()
        {
            if (ActiveBranch != -2) // Already read
                return ActiveBranch;
            
            try
            {
                // This return and the catch below both give -1 without caching it, so the next
                // call queries again.
                if (!TableExists()) //Table not exist
					return -1;

				// Only the ActiveBranch column is selected, so the other fields of the returned
				// object keep their defaults.
				List<UserClass> users = MyDevice.db.Query<UserClass>("select ActiveBranch from User WHERE _id = 1");
				// The chained assignment stores the value in the cache and returns it, so later
				// calls skip the database.
				int activeBranch = ActiveBranch = users[0].ActiveBranch;
				return activeBranch;
            }
			catch (Exception e)
			{
				// Reports the exception to App Center Crashes and then falls back to -1; an empty
				// result lands here too, through users[0].
				Crashes.TrackError(e);
				return -1;
			}
        }

        /// <summary>
        /// The same read-modify-write pattern as the branch setter: the whole row is loaded so that
        /// InsertOrReplace keeps every other column, and only the images timestamp changes.
        /// </summary>
        public static void AddImagesUpdateDateToUser(DateTime? updatedAt)
        {
            if (!TableExists()) //Table not exist
                    return;

            List<UserClass> users = MyDevice.db.Query<UserClass>(" select * from User ");
            UserClass user = users[0];

            user.ImagesUpdateDate = updatedAt;

            MyDevice.db.InsertOrReplace(user);
        }

        /// <summary>
        /// Unlike the setters, this getter and its siblings do not check that the table exists, so
        /// a missing table makes Query throw and a missing row makes users[0] throw.
        /// </summary>
        public static DateTime? GetImageUpdatedDateFromUser()
        {
            List<UserClass> users = MyDevice.db.Query<UserClass>(" select ImagesUpdateDate from User WHERE _id = 1");
            UserClass user = users[0];

            // May be null, because the column is a nullable DateTime and the setter accepts null.
            return user.ImagesUpdateDate;
        }

        public static void AddCategoriesUpdateDateToUser(DateTime? updatedAt)
        {
            if (!TableExists()) //Table not exist
                return;

            List<UserClass> users = MyDevice.db.Query<UserClass>(" select * from User ");
            UserClass user = users[0];

            user.CategoriesUpdateDate = updatedAt;

            MyDevice.db.InsertOrReplace(user);
        }

        public static DateTime? GetCategoriesUpdatedDateFromUser()
        {
            List<UserClass> users = MyDevice.db.Query<UserClass>(" select CategoriesUpdateDate from User WHERE _id = 1");
            UserClass user = users[0];

            return user.CategoriesUpdateDate;
        }

        /// <summary>
        /// The products timestamp setter, with the same behavior as the other timestamp setters.
        /// </summary>
        public static void AddProductsUpdateDateToUser(DateTime? updatedAt)
        {
            if (!TableExists()) //Table not exist
                return;

            List<UserClass> users = MyDevice.db.Query<UserClass>(" select * from User ");
            UserClass user = users[0];

            user.ProductsUpdateDate = updatedAt;

            MyDevice.db.InsertOrReplace(user);
        }

        public static DateTime? GetProductsUpdatedDateFromUser()
        {
            List<UserClass> users = MyDevice.db.Query<UserClass>(" select ProductsUpdateDate from User WHERE _id = 1");
            UserClass user = users[0];

            return user.ProductsUpdateDate;
        }

        public static void AddPromotionsUpdateDateToUser(DateTime? updatedAt)
        {
            if (!TableExists()) //Table not exist
                return;

            List<UserClass> users = MyDevice.db.Query<UserClass>(" select * from User ");
            UserClass user = users[0];

            user.PromotionsUpdateDate = updatedAt;

            MyDevice.db.InsertOrReplace(user);
        }

        public static DateTime? GetPromotionsUpdatedDateFromUser()
        {
            List<UserClass> users = MyDevice.db.Query<UserClass>(" select PromotionsUpdateDate from User WHERE _id = 1");
            UserClass user = users[0];

            return user.PromotionsUpdateDate;
        }

        public static void AddRewardsUpdateDateToUser(DateTime? updatedAt)
        {
            if (!TableExists()) //Table not exist
                return;

            List<UserClass> users = MyDevice.db.Query<UserClass>(" select * from User ");
            UserClass user = users[0];

            user.RewardsUpdateDate = updatedAt;

            MyDevice.db.InsertOrReplace(user);
        }

        public static DateTime? GetRewardsUpdatedDateFromUser()
        {
            List<UserClass> users = MyDevice.db.Query<UserClass>(" select RewardsUpdateDate from User WHERE _id = 1");
            UserClass user = users[0];

            return user.RewardsUpdateDate;
        }

        /// <summary>
        /// The branches timestamp setter; if the table exists without a row, it throws just as the
        /// branch setter does.
        /// </summary>
        public static void AddBranchesUpdateDateToUser(DateTime? updatedAt)
        {
            if (!TableExists()) //Table not exist
                return;

            List<UserClass> users = MyDevice.db.Query<UserClass>(" select * from User ");
            UserClass user = users[0];

            user.BranchesUpdateDate = updatedAt;

            MyDevice.db.InsertOrReplace(user);
        }

        public static DateTime? GetBranchesUpdatedDateFromUser()
        {
            List<UserClass> users = MyDevice.db.Query<UserClass>(" select BranchesUpdateDate from User WHERE _id = 1");
            UserClass user = users[0];

            return user.BranchesUpdateDate;
        }

        public static void AddStatesUpdateDateToUser(DateTime? updatedAt)
        {
            if (!TableExists()) //Table not exist
                return;

            List<UserClass> users = MyDevice.db.Query<UserClass>(" select * from User ");
            UserClass user = users[0];

            user.StatesUpdateDate = updatedAt;

            MyDevice.db.InsertOrReplace(user);
        }

        /// <summary>
        /// Reads only StatesUpdateDate for _id 1.
        /// </summary>
        public static DateTime? GetStatesUpdatedDateFromUser()
        {
            List<UserClass> users = MyDevice.db.Query<UserClass>(" select StatesUpdateDate from User WHERE _id = 1");
            UserClass user = users[0];

            return user.StatesUpdateDate;
        }

        public static void AddAreasUpdateDateToUser(DateTime? updatedAt)
        {
            if (!TableExists()) //Table not exist
                return;

            List<UserClass> users = MyDevice.db.Query<UserClass>(" select * from User ");
            UserClass user = users[0];

            user.AreasUpdateDate = updatedAt;

            MyDevice.db.InsertOrReplace(user);
        }

        public static DateTime? GetAreasUpdatedDateFromUser()
        {
            List<UserClass> users = MyDevice.db.Query<UserClass>(" select AreasUpdateDate from User WHERE _id = 1");
            UserClass user = users[0];

            return user.AreasUpdateDate;
        }

        public static void AddBranchBuildingUpdateDateToUser(DateTime? updatedAt)
        {
            if (!TableExists()) //Table not exist
                return;

            List<UserClass> users = MyDevice.db.Query<UserClass>(" select * from User ");
            UserClass user = users[0];

            user.BranchBuildingUpdateDate = updatedAt;

            MyDevice.db.InsertOrReplace(user);
        }

        public static DateTime? GetBranchBuildingUpdatedDateFromUser()
        {
            List<UserClass> users = MyDevice.db.Query<UserClass>(" select BranchBuildingUpdateDate from User WHERE _id = 1");
            UserClass user = users[0];

            return user.BranchBuildingUpdateDate;
        }

        public static void AddBuildingsUpdateDateToUser(DateTime? updatedAt)
        {
            if (!TableExists()) //Table not exist
                return;

            List<UserClass> users = MyDevice.db.Query<UserClass>(" select * from User ");
            UserClass user = users[0];

            user.BuildingsUpdateDate = updatedAt;

            MyDevice.db.InsertOrReplace(user);
        }

        public static DateTime? GetBuildingsUpdatedDateFromUser()
        {
            List<UserClass> users = MyDevice.db.Query<UserClass>(" select BuildingsUpdateDate from User WHERE _id = 1");
            UserClass user = users[0];

            return user.BuildingsUpdateDate;
        }

        public static void AddStampsUpdateDateToUser(DateTime? updatedAt)
        {
            if (!TableExists()) //Table not exist
                return;

            List<UserClass> users = MyDevice.db.Query<UserClass>(" select * from User ");
            UserClass user = users[0];

            user.StampsUpdateDate = updatedAt;

            MyDevice.db.InsertOrReplace(user);
        }

        public static DateTime? GetStampsUpdatedDateFromUser()
        {
            List<UserClass> users = MyDevice.db.Query<UserClass>(" select StampsUpdateDate from User WHERE _id = 1");
            UserClass user = users[0];

            return user.StampsUpdateDate;
        }

        public static void AddUserStampsUpdateDateToUser(DateTime? updatedAt)
        {
            if (!TableExists()) //Table not exist
                return;

            List<UserClass> users = MyDevice.db.Query<UserClass>(" select * from User ");
            UserClass user = users[0];

            user.UserStampsUpdateDate = updatedAt;

            MyDevice.db.InsertOrReplace(user);
        }

        public static DateTime? GetUserStampsUpdatedDateFromUser()
        {
            List<UserClass> users = MyDevice.db.Query<UserClass>(" select UserStampsUpdateDate from User WHERE _id = 1");
            UserClass user = users[0];

            return user.UserStampsUpdateDate;
        }

        /// <summary>
        /// Writes the AlertsUpdateDate column, which its getter reads back.
        /// </summary>
        public static void AddAlertUpdateDateToUser(DateTime? updatedAt)
        {
            if (!TableExists()) //Table not exist
                return;

            List<UserClass> users = MyDevice.db.Query<UserClass>(" select * from User ");
            UserClass user = users[0];

            user.AlertsUpdateDate = updatedAt;

            MyDevice.db.InsertOrReplace(user);
        }

        public static DateTime? GetAlertsUpdatedDateFromUser()
        {
            List<UserClass> users = MyDevice.db.Query<UserClass>(" select AlertsUpdateDate from User WHERE _id = 1");
            UserClass user = users[0];

            return user.AlertsUpdateDate;
        }

        /// <summary>
        /// Holds the ReleaseConfig.DB_VERSION value stored when the row was seeded; nothing in this
        /// class changes it afterwards.
        /// </summary>
        public static String GetDBVersion()
        {
            List<UserClass> users = MyDevice.db.Query<UserClass>(" select DBVersion from User WHERE _id = 1");
            UserClass user = users[0];

            return user.DBVersion;
        }

		/// <summary>
		/// Like GetDBVersion, it returns the value written at seeding, since no setter changes it.
		/// </summary>
		public static int GetReleaseVersion()
		{
			List<UserClass> users = MyDevice.db.Query<UserClass>(" select ReleaseVersion from User WHERE _id = 1");
			UserClass user = users[0];

			return user.ReleaseVersion;
		}

		/// <summary>
		/// Replaces the version seeded from the platform with the string passed in.
		/// </summary>
		public static void AddAppVersionToUser(String appVersion)
        {
            if (!TableExists()) //Table not exist
                return;

            List<UserClass> users = MyDevice.db.Query<UserClass>(" select * from User ");
            UserClass user = users[0];

            user.AppVersion = appVersion;

            MyDevice.db.InsertOrReplace(user);
        }

        public static String GetAppVersionFromUser()
        {
			// Returns the string "-1", not null, when the table is missing.
			if (!TableExists()) //Table not exist
				return "-1";

			List<UserClass> users;
			try
			{
				// Only the query is inside the try, so a missing row still throws at users[0]
				// after the catch.
				users = MyDevice.db.Query<UserClass>(" select AppVersion from User WHERE _id = 1");
			}
			catch (Exception e)
			{
				Crashes.TrackError(e);
				return "-1";
			}
			UserClass user = users[0];

			return user.AppVersion;
        }

        /// <summary>
        /// Creates and seeds the table when it is missing, then stores the branch in the row and
        /// the cache.
        /// </summary>
        public static void AddUserInfo(int activeBranch)
        {
            if(!TableExists())
            {
                CreateUserTable();
            }
            // After CreateUserTable has seeded it, the table holds at least the one row, so
            // users[0] is safe on that path.
            List<UserClass> users = MyDevice.db.Query<UserClass>(" select * from User ");
            UserClass user = users[0];

            // Updates the cached and stored branch together, so GetActiveBranchFromUser returns
            // this value without reading the database.
            ActiveBranch = user.ActiveBranch = activeBranch;

            MyDevice.db.InsertOrReplace(user);
        }

        /// <summary>
        /// Returns null when no row has _id 1, but still throws when the table itself is missing.
        /// </summary>
        public static UserClass GetUser()
        {
            UserClass user = null;

            List<UserClass> users = MyDevice.db.Query<UserClass>(" select * from User WHERE _id = 1");
            if (users.Count > 0)
                user = users[0];

            return user;
        }

        /// <summary>
        /// Drops the table together with its row, and the cached ActiveBranch with it. CreateUserTable
        /// must then run to seed it again.
        /// </summary>
        public static void ResetTable() {
            if (TableExists()) {
                MyDevice.db.DropTable <UserClass>();
            }
            // Runs even when no table existed, so the next GetActiveBranchFromUser call always
            // goes back to the database.
            ActiveBranch = -2;
        }
	}
}
