using System.Collections.Generic;

namespace fenravio.Common.Utilities
{
    /// <summary>
    /// A store branch as the app shows it; the selection popup lists it under its Name.
    /// </summary>
    public class Branch : GeneralPopUpItemModel
    {
        public int ID { get; }
        public List<BranchArea> Areas { get; }
        /// <summary>
        /// Ids of the buildings the branch delivers to; null when the branch lists none.
        /// </summary>
        public List<string> Buildings { get; }
        public List<PinPoint> PinPoints { get; }
        public PinPoint Location { get; }
        public string MailAddress { get; }
        public string OpenHours { get; }
        public string PhoneNumber { get; }
        public bool IsDeleted { get; }

        public Branch(int id, string name, List<BranchArea> areas, List<string> buildings, List<PinPoint> pinPoints,
                      PinPoint location, string mailAddress, string openHours, string phoneNumber, bool isDeleted)
        {
            ID = id;
            Name = name;
            Areas = areas;
            Buildings = buildings;
            PinPoints = pinPoints;
            Location = location;
            MailAddress = mailAddress;
            OpenHours = openHours;
            PhoneNumber = phoneNumber;
            IsDeleted = isDeleted;
        }
    }
}
