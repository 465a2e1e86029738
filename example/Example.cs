/*
 * Runs the Twitch helpers once from the command line. It copies the arguments into Globals and
 * returns exit code 1 if the OAuth check fails. Otherwise it resolves the streamer and dev team
 * logins to IDs and stores them in Globals before the follow and subscription checks, which take
 * no arguments, run. It then turns host logins into rows of dtHostChannels ahead of
 * GetLiveStreams.
 */
using System;

namespace WelroLix
{
    /// <summary>
    /// Does the bot's part: sets the settings, then calls each helper and prints what it gives.
    /// Example.exe twitch-url client-id oauth-token streamer-login dev-team-login [host-channel-login ...]
    /// </summary>
    internal class Example
    {
        private static int Main(string[] args)
        {
            Globals.TwitchAPIURL = args[0];
            // The ID host gets the same base URL as the API, so one server, such as the stub, has
            // to answer both oauth2/validate and the helix and kraken paths.
            Globals.TwitchIDURL = args[0];
            Globals.BotAPI = args[1];
            Globals.StreamerOAuth = args[2];

            bool valid = TwitchFunctions.ValidateOAuth(args[2]);
            Console.WriteLine("OAuth valid: " + valid);
            if (!valid)
                return 1;
            Globals.StreamerID = TwitchFunctions.GetStreamID(args[3]);
            Console.WriteLine("Streamer ID: " + Globals.StreamerID);
            Globals.DevTeam = TwitchFunctions.GetStreamID(args[4]);
            Console.WriteLine("Dev team ID: " + Globals.DevTeam);
            Console.WriteLine("Streamer live: " + TwitchFunctions.IsStreamLive(Globals.StreamerID));
            Console.WriteLine("Following dev team: " + TwitchFunctions.isFollowing());
            Console.WriteLine("Subscribed to dev team: " + TwitchFunctions.isSubscribed());
            Console.WriteLine("Streamer JSON: " + TwitchFunctions.getJsonStringFromTwitchPriv(Globals.TwitchAPIURL + "/helix/users?login=" + args[3]));
            for (int i = 5; i < args.Length; i++)
            {
                Globals.dtHostChannels.Rows.Add(TwitchFunctions.GetStreamID(args[i]));
            }
            Console.WriteLine("Live host channels: " + TwitchFunctions.GetLiveStreams());
            Console.WriteLine("Ratelimit remaining: " + Globals.RatelimitRemaining);
            return 0;
        }
    }
}
