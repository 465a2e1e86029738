using System.Data;

namespace WelroLix
{
    /// <summary>
    /// Settings and state that the bot shares between its parts.
    /// </summary>
    internal class Globals
    {
        // The bot's client ID, sent as Client-ID.
        public static string BotAPI = "";
        public static string StreamerOAuth = "";
        public static string StreamerID = "";
        // The developer team's channel user ID.
        public static string DevTeam = "";
        // The last Ratelimit-Remaining count that Twitch reported.
        public static int RatelimitRemaining;
        // The host channels, one row a channel, with its user ID in the column "id".
        public static DataTable dtHostChannels = new DataTable { Columns = { { "id", typeof(string) } } };
        public static string TwitchAPIURL = "https://api.twitch.tv";
        public static string TwitchIDURL = "https://id.twitch.tv";
    }
}
