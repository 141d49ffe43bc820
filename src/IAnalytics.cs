using System.Collections.Generic;

namespace fenravio
{
    /// <summary>
    /// Analytics events logged by the phone head, reached through DependencyService.
    /// </summary>
    public interface IAnalytics
    {
        void LogFireBase(string eventName, Dictionary<string, object> parameters);

        void LogFabricSignUp(string method, bool success);

        void LogFabricReatedContent(int rating, string contentName, string contentType, string contentId);

        void LogFabricStartCheckout(decimal totalPrice, string currency, int itemCount);
    }
}
