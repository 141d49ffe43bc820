using System;

namespace fenravio.Common.Utilities
{
    /// <summary>
    /// Values fixed for this release of the app.
    /// </summary>
    public static class ReleaseConfig
    {
        /// <summary>
        /// Compared with the "Version" of the Parse Settings row: a higher remote version asks the
        /// user to update.
        /// </summary>
        public const int RELEASE_VERSION = 1;

        /// <summary>
        /// A stored User row with another DBVersion makes the app drop and rebuild its tables.
        /// </summary>
        public const string DB_VERSION = "1";

        /// <summary>
        /// No prefilled database ships with the app, so everything is synced from Parse.
        /// </summary>
        public const bool ShouldUseEmbeddedDatabase = false;

        /// <summary>
        /// The date the bundled images are current to; none are bundled, so image sync starts
        /// from the beginning.
        /// </summary>
        public static readonly DateTime LAST_UPDATEDATE = DateTime.MinValue;

        /// <summary>
        /// Index into BranchHelper.BranchList of the branch a guest shops from.
        /// </summary>
        public const int DefaultBranchIndex = 0;

        // Category ids that get a notice before their products are shown.
        public const string TOBACCO_ID = "tobacco";
        public const string FRUITS_ID = "fruits";
        public const string MEAT_ID = "meat";
    }
}
