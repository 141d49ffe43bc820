using System.Threading.Tasks;

namespace fenravio
{
    /// <summary>
    /// Where the app finds its Parse server: this machine.
    /// </summary>
    public static class ServerInfo
    {
        const string ServerUrl = "http://localhost:1337/parse";

        public static Task<string> GetServerUrl()
        {
            return Task.FromResult(ServerUrl);
        }
    }
}
