using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using Microsoft.AppCenter.Crashes;
using Parse;
using Plugin.Connectivity;

namespace fenravio.Models.Remote
{
    /// <summary>
    /// Gives the texts of the alert dialogs. The texts come from the "Alerts" Parse class, kept in
    /// the local Alerts table; an alert that was never fetched uses the built-in text below, so
    /// every alert can be shown on a first run and offline.
    /// </summary>
    public static class AlertModel
    {
        /// <summary>
        /// The fetched alerts by Type. Null until the local table has been read once.
        /// </summary>
        private static Dictionary<string, AlertClass> _storedAlerts;

        private static readonly Dictionary<AlertType, AlertClass> DefaultAlerts = new Dictionary<AlertType, AlertClass>
        {
            // The message is formatted with MyDevice.Brand by LoadingPage.
            { AlertType.Maintenance_Alert, Default("Maintenance", "{0} is being updated right now. Please try again a little later.", "OK") },
            { AlertType.First_Time_User_Internet_Alert, Default("No Connection", "An internet connection is needed the first time the app starts. Please connect and open the app again.", "OK") },
            { AlertType.Update_Alert, Default("Update Available", "A new version of the app is available. Please update it to continue shopping.", "Update") },
            { AlertType.ExitAppAlert, Default("Quit", "Do you want to close the app?", "Yes", "No") },
            { AlertType.Connection_Alert, Default("Connection Problem", "We could not reach the server. Please check your internet connection and try again.", "OK") },
            { AlertType.Restart_App_Alert, Default("Restart Needed", "Something went wrong. The app will now reload.", "OK") },
            { AlertType.PasswordReset_Succesfully_Alert, Default("Password Reset", "We have sent you an e-mail with a link to reset your password.", "OK") },
            { AlertType.PasswordReset_WrongEmail_Alert, Default("Password Reset", "No account uses this e-mail address. Please check it and try again.", "OK") },
            { AlertType.Search_NotFound_Alert, Default("No Results", "No products match your search. Please try other words.", "OK") },
            { AlertType.TobaccoCategory_Enter, Default("Age Check", "Tobacco products are sold only to customers aged 18 and over. Are you 18 or older?", "Yes", "No") },
            { AlertType.Category_QuantityCanDiffer_Enter, Default("Please Note", "Fresh products are weighed by hand, so the delivered quantity and price can differ slightly.", "OK") },
            { AlertType.Cart_EmptyBasket, Default("Empty Basket", "Your basket is empty. Please add some products first.", "OK") },
            { AlertType.Cart_NeedLogin, Default("Sign In", "Please sign in or create an account to place your order.", "OK") },
            { AlertType.Cart_MissingAddress, Default("Address Needed", "Please add a delivery address before you check out.", "OK") },
            { AlertType.Cart_Remove_Confirmation, Default("Remove Product", "Do you want to remove this product from your basket?", "Remove", "Cancel") },
            { AlertType.Select_Branch_Alert, Default("Select Branch", "Please select the branch to order from.", "OK") },
            { AlertType.Address_Add_Fail, Default("Address Incomplete", "Please select your city, area, building and branch, and enter your apartment or villa number.", "OK") },
            { AlertType.Address_Update_Same, Default("No Changes", "This address is already saved as it is.", "OK") },
            { AlertType.Address_Add_Success, Default("Address Saved", "Your address has been saved.", "OK") },
            { AlertType.Suggestion_SendedSuccesfully_Alert, Default("Thank You", "Your suggestion has been sent. We will look into it.", "OK") },
            { AlertType.Complaint_SentSuccesully_Alert, Default("Thank You", "Your message has been sent. We will get back to you soon.", "OK") },
            { AlertType.Feedback_Alert, Default("Thank You", "Thank you for your feedback. We will keep working to serve you better.", "OK") },
            { AlertType.Stamp_NotSelected, Default("Stamp Card", "Please tap the stamps you want to add first.", "OK") },
            { AlertType.Stamp_WrongPin, Default("Wrong PIN", "The verification PIN is not correct. Please ask the staff to enter it again.", "OK") },
        };

        private static AlertClass Default(string title, string message, string okText, string cancelText = "Cancel")
        {
            return new AlertClass { Title = title, Message = message, OkText = okText, CancelText = cancelText };
        }

        /// <summary>
        /// Returns the fetched alert of this type, or the built-in one when none was fetched.
        /// Never returns null.
        /// </summary>
        public static AlertClass GetAlert(AlertType alertType)
        {
            if (_storedAlerts == null)
            {
                LoadStoredAlerts();
            }

            if (_storedAlerts != null && _storedAlerts.TryGetValue(alertType.ToString(), out AlertClass alert))
            {
                return alert;
            }

            return DefaultAlerts[alertType];
        }

        /// <summary>
        /// Reads the local Alerts table into the cache. Before the database is open the cache
        /// stays null, so the next call tries again; a missing table gives an empty cache.
        /// </summary>
        private static void LoadStoredAlerts()
        {
            if (MyDevice.db == null)
            {
                return;
            }

            var alerts = new Dictionary<string, AlertClass>();
            try
            {
                if (MyDevice.db.GetTableInfo(MyDevice.db.GetMapping<AlertClass>().TableName).Count > 0)
                {
                    foreach (var alert in MyDevice.db.Table<AlertClass>().ToList())
                    {
                        if (!string.IsNullOrEmpty(alert.Type))
                        {
                            alerts[alert.Type] = alert;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }

            _storedAlerts = alerts;
        }

        /// <summary>
        /// Pulls the alerts changed since the last sync (at most 1000, three attempts of 5 seconds
        /// each), stores them locally and refreshes the cache. Deleted alerts are removed, so their
        /// built-in text is used again.
        /// </summary>
        public static async Task FetchAlerts()
        {
            var lastUpdate = UserClassFunctions.GetAlertsUpdatedDateFromUser();
            DateTime? remoteUpdate = null;
            ParseQuery<ParseObject> alertQuery = ParseObject.GetQuery("Alerts")
                .WhereGreaterThan("updatedAt", lastUpdate)
                .Limit(1000);

            IEnumerable<ParseObject> alertObjects = null;
            if (CrossConnectivity.Current.IsConnected)
            {
                for (var i = 0; i < 3; i++)
                {
                    try
                    {
                        var source = new CancellationTokenSource(5000);
                        alertObjects = await alertQuery.FindAsync(source.Token);
                    }
                    catch (Exception e)
                    {
                        Crashes.TrackError(e);
                        continue;
                    }
                    break;
                }
            }

            if (alertObjects == null)
            {
                return;
            }

            var parseObjects = alertObjects as ParseObject[] ?? alertObjects.ToArray();
            if (!parseObjects.Any())
            {
                return;
            }

            MyDevice.db.CreateTable<AlertClass>();
            foreach (var alertObject in parseObjects)
            {
                if (alertObject.ContainsKey("IsDeleted") && alertObject.Get<bool>("IsDeleted"))
                {
                    MyDevice.db.Delete<AlertClass>(alertObject.ObjectId);
                }
                else
                {
                    AlertClass alert = new AlertClass
                    {
                        objectId = alertObject.ObjectId,
                        Type = alertObject.Get<string>("Type"),
                        Title = alertObject.ContainsKey("Title") ? alertObject.Get<string>("Title") : string.Empty,
                        Message = alertObject.ContainsKey("Message") ? alertObject.Get<string>("Message") : string.Empty,
                        OkText = alertObject.ContainsKey("OkText") ? alertObject.Get<string>("OkText") : "OK",
                        CancelText = alertObject.ContainsKey("CancelText") ? alertObject.Get<string>("CancelText") : "Cancel"
                    };
                    MyDevice.db.InsertOrReplace(alert);
                }

                if (!remoteUpdate.HasValue || alertObject.UpdatedAt > remoteUpdate)
                {
                    remoteUpdate = alertObject.UpdatedAt;
                }
            }

            UserClassFunctions.AddAlertUpdateDateToUser(remoteUpdate);

            // Read back from the table, so a type now served by another row or deleted on the
            // server shows its current text.
            _storedAlerts = null;
            LoadStoredAlerts();
        }
    }
}
