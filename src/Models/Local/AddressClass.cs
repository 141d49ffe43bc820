using SQLite;

namespace fenravio.Models.Local
{
    /// <summary>
    /// A delivery address of the signed-in user, kept as the local copy of a Parse "UserAddress"
    /// row. IsActive marks the address the orders go to; it is kept only on the device.
    /// </summary>
    [Table("AddressTable")]
    public class AddressClass
    {
        /// <summary>
        /// The objectId of the Parse "UserAddress" row.
        /// </summary>
        [PrimaryKey]
        public string Id { get; set; }
        public string UserID { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public string PhoneNumber { get; set; }
        /// <summary>
        /// The area name.
        /// </summary>
        public string Address { get; set; }
        /// <summary>
        /// The building name.
        /// </summary>
        public string AddressDescription { get; set; }
        /// <summary>
        /// The apartment or villa number.
        /// </summary>
        public string AddressLine3 { get; set; }
        public bool IsActive { get; set; }
        public string BuildingId { get; set; }
        public string ApartmentNumber { get; set; }
        /// <summary>
        /// Null when no branch serves the building.
        /// </summary>
        public int? BranchId { get; set; }
        public string Note { get; set; }
        public bool IsDeleted { get; set; }
    }
}
