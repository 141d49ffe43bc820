using System.Collections.Generic;
using System.Linq;
using fenravio.Common.Utilities;
using Parse;
using SQLite;

namespace fenravio.Models.Local
{
    /// <summary>
    /// Keeps the signed-in user's delivery addresses in the local AddressTable. Initialize must
    /// run before any other member.
    /// </summary>
    public class AddressClassFunctions
    {
        static SQLiteCommand tableExistCommand;

        public static void Initialize()
        {
            string commandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=?";
            tableExistCommand = MyDevice.db.CreateCommand(commandText, "AddressTable");
        }

        static bool TableExists()
        {
            return tableExistCommand.ExecuteScalar<string>() != null;
        }

        public static void AddAddress(AddressClass address)
        {
            if (!TableExists())
                MyDevice.db.CreateTable<AddressClass>();

            MyDevice.db.InsertOrReplace(address);
        }

        /// <summary>
        /// Stores the addresses read from the server. The server does not know which address is
        /// active on this device, so a stored row keeps its IsActive flag.
        /// </summary>
        public static void AddAddressList(List<AddressClass> addressList)
        {
            if (!TableExists())
                MyDevice.db.CreateTable<AddressClass>();

            var activeIds = MyDevice.db.Table<AddressClass>().Where(x => x.IsActive).ToList().Select(x => x.Id).ToList();
            foreach (var address in addressList)
            {
                address.IsActive = activeIds.Contains(address.Id);
            }

            MyDevice.db.InsertAll(addressList, "OR REPLACE", true);
        }

        public static void UpdateAddress(AddressClass address)
        {
            if (!TableExists())
                MyDevice.db.CreateTable<AddressClass>();

            MyDevice.db.InsertOrReplace(address);
        }

        /// <summary>
        /// Sets the phone number on every address of the signed-in user.
        /// </summary>
        public static void UpdateLocalPhoneNumber(string phoneNumber)
        {
            if (!TableExists())
                return;

            MyDevice.db.Execute("UPDATE AddressTable SET PhoneNumber = ? WHERE UserID = ?", phoneNumber, ParseUser.CurrentUser?.ObjectId);
        }

        /// <summary>
        /// Makes the address the only active one of its user, storing it if it is not stored yet.
        /// </summary>
        public static void MakeActive(AddressClass address)
        {
            if (!TableExists())
                MyDevice.db.CreateTable<AddressClass>();

            MyDevice.db.RunInTransaction(() =>
            {
                MyDevice.db.Execute("UPDATE AddressTable SET IsActive = 0 WHERE UserID = ?", address.UserID);
                address.IsActive = true;
                MyDevice.db.InsertOrReplace(address);
            });
        }

        /// <summary>
        /// The signed-in user's addresses that are not deleted; an empty list when there are none.
        /// </summary>
        public static List<AddressClass> GetAllAddresses()
        {
            if (!TableExists())
                return new List<AddressClass>();

            var userId = ParseUser.CurrentUser?.ObjectId;
            return MyDevice.db.Table<AddressClass>().Where(x => x.UserID == userId && !x.IsDeleted).ToList();
        }

        /// <summary>
        /// Null when the signed-in user has no active address.
        /// </summary>
        public static AddressClass GetActiveAddress()
        {
            return GetAllAddresses().FirstOrDefault(x => x.IsActive);
        }

        /// <summary>
        /// The signed-in user's addresses served by the branch: saved with it, or in a building it
        /// serves (PlaceOrderPage lets the user pick any serving branch for a saved address).
        /// </summary>
        public static List<AddressClass> GetAddressList(int branchId)
        {
            return GetAllAddresses().Where(x => x.BranchId == branchId ||
                BranchHelper.GetServingBranches(x.BuildingId).Any(b => b.ID == branchId)).ToList();
        }
    }
}
