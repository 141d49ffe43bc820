/*
 * Saves one suggestion as a new "SuggestedProducts" Parse object, with State 0, the current user
 * and the given text and type, and reports whether a save went through.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using Parse;

namespace fenravio.Models.Remote
{
    public static class SuggestModel
    {
        //SAVE A SUGGESTION TO REMOTE
        public static async Task<bool> SendSuggestionToRemote(string text, int type)
        {
            bool isSuccess = false;

            //trys to save the suggestion 3 times if first goes wrong
            ParseObject suggestion = new ParseObject("SuggestedProducts");
            suggestion["Suggestion"] = text;
            suggestion["State"] = 0;
            suggestion["User"] = ParseUser.CurrentUser;
            suggestion["Type"] = type;

            // There are up to three save attempts, each cancelled after 10000 ms. A failure is
            // tracked and retried, the first completed save sets isSuccess and breaks, and three
            // failures return false.
            for (int j = 0; j < 3; j++)
            {
                int timeOut = 10000;
                try
                {
                    if (suggestion != null)
                    {
                        var cts = new CancellationTokenSource(timeOut);
                        await suggestion.SaveAsync(cts.Token);
                        isSuccess = true;
                    }
                }
                catch (Exception e)
                {
                    Crashes.TrackError(e);
                    continue;
                }
                break;
            }
            return isSuccess;
        }
    }
}
