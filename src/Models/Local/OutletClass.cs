using System.Collections.Generic;
using System.Linq;
using fenravio.Common.Utilities;
using SQLite;

namespace fenravio.Models.Local
{
    /// <summary>
    /// A locally cached outlet, read by SelectLocationPickerPage through Table.Read().
    /// </summary>
    public class OutletClass
    {
        [PrimaryKey]
        public string objectId { get; set; }

        public static OutletTable Table { get; } = new OutletTable();

        public class OutletTable
        {
            /// <summary>
            /// The stored outlets by objectId; null when the table does not exist.
            /// </summary>
            public Dictionary<string, OutletClass> Read()
            {
                if (MyDevice.db.GetTableInfo(nameof(OutletClass)).Count == 0)
                    return null;

                return MyDevice.db.Table<OutletClass>().ToDictionary(x => x.objectId);
            }
        }
    }
}
