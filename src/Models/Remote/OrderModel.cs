using System;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using fenravio.Common.Utilities;
using Microsoft.AppCenter.Crashes;
using Parse;

namespace fenravio.Models.Remote
{
    /// <summary>
    /// Works on the orders kept in the "Orders" Parse class.
    /// </summary>
    public static class OrderModel
    {
        /// <summary>
        /// Marks the order as cancelled by its customer and stores the reason on it
        /// ("IsCancelled" and "CancelReason"). Three attempts of 5 seconds each; an unknown id
        /// changes nothing.
        /// </summary>
        public static async Task CancelOrder(string orderId, string reason)
        {
            for (var i = 0; i < 3; i++)
            {
                var cancelTime = 5000;
                try
                {
                    var source = new CancellationTokenSource(cancelTime);
                    ParseObject order = await ParseObject.GetQuery("Orders")
                        .WhereEqualTo("objectId", orderId)
                        .FirstOrDefaultAsync(source.Token);
                    if (order == null)
                    {
                        return;
                    }

                    order["IsCancelled"] = true;
                    order["CancelReason"] = reason;
                    await order.SaveAsync(new CancellationTokenSource(cancelTime).Token);
                    return;
                }
                catch (Exception e)
                {
                    Crashes.TrackError(e);
                    UserDialogs.Instance.Toast(
                        new ToastConfig(MyDevice.InternetErrorMessage1)
                            .SetBackgroundColor(System.Drawing.Color.Red)
                            .SetMessageTextColor(System.Drawing.Color.White)
                            .SetDuration(cancelTime));
                }
            }
        }
    }
}
