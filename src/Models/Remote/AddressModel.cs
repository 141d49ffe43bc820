/*
 * Keeps the signed-in user's "UserAddress" rows on the Parse server in step with the local address
 * store behind AddressClassFunctions. Each method first checks CrossConnectivity and returns false
 * without contacting the server when the device is offline. Server calls run in loops of up to
 * three attempts, each under its own cancellation timeout: an exception is reported to App Center
 * Crashes and starts the next attempt, and a completed attempt breaks out. Writes go to the server
 * first and are copied to the local store only after the save returns. The bool result reports
 * whether the remote step went through.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using Parse;
using Plugin.Connectivity;
using fenravio.Models.Local;
using Acr.UserDialogs;
using fenravio.Common.Utilities;
using Microsoft.AppCenter.Crashes;
namespace fenravio.Models.Remote
{
    public static class AddressModel
    {
        /// <summary>
        /// Creates a new server row from address and, once it is saved, records the address locally
        /// under the objectId the server assigned.
        /// </summary>
        public static async Task<bool> SendAddressToRemote(AddressClass address)
        {
            var isSuccess = false;
            if (CrossConnectivity.Current.IsConnected)
            {
                // These keys must match the ones read back in FetchAddressesAndSaveItToLocal and
                // written in UpdateAddress; IsDeleted is read on fetch but never sent from here.
                var addressParseObject = new ParseObject("UserAddress")
                {
                    {"UserID", address.UserID},
                    {"PhoneNumber", address.PhoneNumber},
                    {"Address", address.Address},
                    {"AddressDescription", address.AddressDescription},
                    {"AddressLine3", address.AddressLine3},
                    {"IsActive", address.IsActive},
                    {"BuildingId", address.BuildingId},
                    {"ApartmentNumber", address.ApartmentNumber},
                    {"BranchId", address.BranchId},
                    {"Note", address.Note },

                };
                // An exception, including cancellation when the token's time runs out, skips the
                // break through continue, so only a completed save ends the loop early.
                for (var i = 0; i < 3; i++)
                {
                    var cancelTime = 10000;
                    try
                    {
                        if (addressParseObject != null)
                        {
                            // A fresh 10-second token for each attempt, so a slow first try does
                            // not shorten the time left for later ones.
                            var cancellationToken = new System.Threading.CancellationTokenSource(cancelTime);
                            await addressParseObject.SaveAsync(cancellationToken.Token);
                            // Id has to be set before AddAddress so that the local copy carries
                            // the objectId that DeleteAddress and UpdateAddress later query by.
                            address.Id = addressParseObject.ObjectId;
                            AddressClassFunctions.AddAddress(address);
                            isSuccess = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Crashes.TrackError(ex);
                        continue;
                    }
                    break;
                }
            }
            return isSuccess;
        }

    
        /// <summary>
        /// Downloads the current user's address rows that have a BranchId and writes them to the
        /// local store. The result turns true as soon as one query attempt returns, even when it
        /// matches no rows; exceptions raised after the retry loop are caught by the outer catch
        /// and reported.
        /// </summary>
        public static async Task<bool> FetchAddressesAndSaveItToLocal()
        {
            var isSuccess = false;
            try
            {
                if (CrossConnectivity.Current.IsConnected)
                {
                    var addressQuery = ParseObject.GetQuery("UserAddress")
                                            .WhereEqualTo("UserID", ParseUser.CurrentUser?.ObjectId)
                                            ?.WhereExists("BranchId");

                    IEnumerable<ParseObject> addressObjects = null;
                    var addressList = new List<AddressClass>();
                    for (int i = 0; i < 3; i++)
                    {
                        var cancelTime = 15000;
                        try
                        {
                            var cancellationToken = new System.Threading.CancellationTokenSource(cancelTime);
                            // Each attempt gets 15 seconds; the first one that returns breaks out,
                            // so later attempts are skipped.
                            addressObjects = await addressQuery?.FindAsync(cancellationToken.Token);
                            isSuccess = true;
                            break;
                        }
                        catch(Exception ex)
                        {
                            Crashes.TrackError(ex);
                        }
                    }

                    // A missing string field becomes string.Empty, a missing BranchId becomes 0
                    // and a missing IsDeleted becomes false, so local rows hold no nulls for these
                    // fields; UserID comes from the current user, not from the row.
                    foreach (var addressObject in addressObjects)
                    {
                        addressList.Add(new AddressClass()
                        {
                            Address = addressObject.ContainsKey("Address")
                                            ? addressObject.Get<string>("Address")
                                            : string.Empty,
                            AddressDescription = addressObject.ContainsKey("AddressDescription")
                                            ? addressObject.Get<string>("AddressDescription")
                                            : string.Empty,
                            AddressLine3 = addressObject.ContainsKey("AddressLine3")
                                            ? addressObject.Get<string>("AddressLine3")
                                            : string.Empty,
                            Id = addressObject.ObjectId,
                            PhoneNumber = addressObject.ContainsKey("PhoneNumber")
                                            ? addressObject.Get<string>("PhoneNumber")
                                            : string.Empty,
                            UserID = ParseUser.CurrentUser?.ObjectId,
                            BuildingId = addressObject.ContainsKey("BuildingId")
                                            ? addressObject.Get<string>("BuildingId")
                                            : string.Empty,
                            ApartmentNumber = addressObject.ContainsKey("ApartmentNumber")
                                            ? addressObject.Get<string>("ApartmentNumber")
                                            : string.Empty,
                            BranchId = addressObject.ContainsKey("BranchId")
                                            ? addressObject.Get<int>("BranchId")
                                            : 0,
                            Note = addressObject.ContainsKey("Note")
                                           ? addressObject.Get<string>("Note")
                                           : string.Empty,
                            IsDeleted = addressObject.ContainsKey("IsDeleted")
                                            ? addressObject.Get<bool>("IsDeleted")
                                            : false
                        });
                    }

                    // Local rows are only added, never cleared, so an empty server result leaves
                    // the local store as it was.
                    if (addressList?.Count > 0)
                    {
                        AddressClassFunctions.AddAddressList(addressList);
                    }
                }
            }
            catch(Exception ex)
            {
                Crashes.TrackError(ex);
            }
            return isSuccess;
        }

        /// <summary>
        /// Deletes the server row whose objectId equals address.Id; the local store is not changed
        /// here. When no row matches, the lookup yields null, nothing is deleted, the attempt still
        /// reaches the break and the result is false with no retry.
        /// </summary>
        public static async Task<bool> DeleteAddress(AddressClass address)
        {
            var isSuccess = false;
            if (CrossConnectivity.Current.IsConnected)
            {
                for (int i = 0; i < 3; i++)
                {
                    var cancelTime = 15000;

                    try
                    {
                        // The lookup and the delete each get their own 15-second token within the
                        // same attempt.
                        var addressParseObject = await ParseObject.GetQuery("UserAddress")
                                           .WhereEqualTo("objectId", address.Id)
                                           ?.FirstOrDefaultAsync(new System.Threading.CancellationTokenSource(cancelTime).Token);

                        var cancellationToken = new System.Threading.CancellationTokenSource(cancelTime);
                        if (addressParseObject != null)
                        {
                            await addressParseObject.DeleteAsync(cancellationToken.Token);
                            isSuccess = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Crashes.TrackError(ex);
                        continue;
                    }
                    break;
                }
            }

            return isSuccess;
        }
    


    /// <summary>
    /// Writes newPhoneNumber into every server address row of the current user that has a BranchId;
    /// local rows are not touched. The result is true once a query attempt returns, even if it
    /// matched no rows.
    /// </summary>
    public static async Task<bool> UpdatePhoneNumber(string newPhoneNumber)
        {
            var isSuccess = false;
            if (CrossConnectivity.Current.IsConnected)
            {
                var addressQuery = ParseObject.GetQuery("UserAddress")
                                        .WhereEqualTo("UserID", ParseUser.CurrentUser?.ObjectId)
                                        ?.WhereExists("BranchId");

                IEnumerable<ParseObject> addressObjects = null;
                var addressList = new List<AddressClass>();
                for (int i = 0; i < 3; i++)
                {
                    var cancelTime = 15000;
                    try
                    {
                        var cancellationToken = new System.Threading.CancellationTokenSource(cancelTime);
                        addressObjects = await addressQuery?.FindAsync(cancellationToken.Token);
                        isSuccess = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        Crashes.TrackError(ex);
                        continue;
                    }
                }
                // When all three query attempts fail, addressObjects stays null, the empty
                // sequence makes this loop do nothing, and the result remains false.
                foreach (var addressObject in addressObjects ?? Enumerable.Empty<ParseObject>())
                {
                    addressObject["PhoneNumber"] = newPhoneNumber;
                    // Each row is saved on its own, with no timeout token and outside the retry
                    // loop.
                    await addressObject.SaveAsync();
                    isSuccess = true;
                }

            }
            return isSuccess;
        }

        /// <summary>
        /// Fetches the server row with objectId address.Id, overwrites its fields from address and,
        /// once saved, mirrors the change into the local store.
        /// </summary>
        public static async Task<bool> UpdateAddress(AddressClass address)
        {
            var isSuccess = false;
            if (CrossConnectivity.Current.IsConnected)
            {
                for (int i = 0; i < 3; i++)
                {
                    var cancelTime = 15000;
                    try
                    {
                        var addressParseObject = await ParseObject.GetQuery("UserAddress")
                                           .WhereEqualTo("objectId", address.Id)
                                           ?.FirstOrDefaultAsync(new System.Threading.CancellationTokenSource(cancelTime).Token);

                        // All ten fields are written whether changed or not, so afterwards these
                        // keys on the server equal the values in address; IsDeleted is left as it
                        // was.
                        addressParseObject["UserID"] = address.UserID;
                        addressParseObject["PhoneNumber"] = address.PhoneNumber;
                        addressParseObject["Address"] = address.Address;
                        addressParseObject["AddressDescription"] = address.AddressDescription;
                        addressParseObject["AddressLine3"] = address.AddressLine3;
                        addressParseObject["IsActive"] = address.IsActive;
                        addressParseObject["BuildingId"] = address.BuildingId;
                        addressParseObject["ApartmentNumber"] = address.ApartmentNumber;
                        addressParseObject["BranchId"] = address.BranchId;
                        addressParseObject["Note"] = address.Note;

                        var cancellationToken = new System.Threading.CancellationTokenSource(cancelTime);

                        await addressParseObject?.SaveAsync(cancellationToken.Token);
                        isSuccess = true;
                        // The local update runs only after SaveAsync completes, so a failed save
                        // leaves the local copy unchanged for the next attempt.
                        AddressClassFunctions.UpdateAddress(address);
                        break;
                    }

                    catch (Exception ex)
                    {
                        Crashes.TrackError(ex);
                        continue;
                    }
                }

            }
            return isSuccess;
        }

    }
}
