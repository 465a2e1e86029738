/*
 * Checks TwitchFunctions against a TwitchStub started for each test, with Globals pointed at the
 * stub and reset in the constructor. Expected IDs, follows, live channels and tokens come from the
 * stub's JSON data file. Subscriptions exist only after stub.Subscribe, and the ratelimit count
 * can be set through stub.Remaining. Failures are checked through the lines they leave in Log.txt.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using WelroLix.Stubs;
using Xunit;

// Globals is shared static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelroLix.Tests
{
    public class TwitchFunctionsTests : IDisposable
    {
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string LogFile = Path.Combine(Folder, "Log.txt");
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh stub with no
        /// subscriptions and its count read again from the data file. Dispose closes it so the next
        /// test can take port 8090 again.
        /// </summary>
        private readonly TwitchStub stub = new TwitchStub(Path.Combine(Folder, "twitch.json"), 8090);

        public TwitchFunctionsTests()
        {
            Globals.TwitchAPIURL = stub.Url;
            Globals.TwitchIDURL = stub.Url;
            Globals.BotAPI = "botclient9";
            Globals.StreamerOAuth = "fulltoken123";
            Globals.StreamerID = "41001";
            Globals.DevTeam = "41002";
            Globals.RatelimitRemaining = 0;
            Globals.dtHostChannels.Rows.Clear();
            // Removing the log lets a test read only the lines its own calls wrote; File.Delete
            // does not throw when the file is absent.
            File.Delete(LogFile);
        }

        public void Dispose()
        {
            stub.Dispose();
        }

        [Fact]
        public void GetStreamIDGivesTheIDOrLogsAnUnknownLogin()
        {
            Assert.Equal("41003", TwitchFunctions.GetStreamID("host_bob"));
            Assert.Equal("", TwitchFunctions.GetStreamID("nobody_here"));
            Assert.Contains("Error getting Stream ID from Twitch.", File.ReadAllText(LogFile));
        }

        [Fact]
        public void GetJsonStringGivesTheReplyAndKeepsTheRatelimit()
        {
            string json = TwitchFunctions.getJsonStringFromTwitch(stub.Url + "/helix/users?login=anna_streams");
            Assert.Equal("41001", (string)JObject.Parse(json)["data"][0]["id"]);
            // Each request lowers the stub's count by one before the reply, so the second call
            // reports exactly one less.
            Assert.Equal(799, Globals.RatelimitRemaining);
            json = TwitchFunctions.getJsonStringFromTwitchPriv(stub.Url + "/helix/users?login=host_cara");
            Assert.Equal("41004", (string)JObject.Parse(json)["data"][0]["id"]);
            Assert.Equal(798, Globals.RatelimitRemaining);
        }

        [Fact]
        public void IsFollowingOnlyWithAFollow()
        {
            Assert.True(TwitchFunctions.isFollowing());
            Globals.StreamerID = "41004";
            // The dev team stays 41002, so only the follower changes and no follow between them is
            // expected.
            Assert.False(TwitchFunctions.isFollowing());
        }

        [Fact]
        public void IsSubscribedOnlyAfterASubscription()
        {
            Assert.False(TwitchFunctions.isSubscribed());
            // The key 41001/41002 matches kraken users/{StreamerID}/subscriptions/{DevTeam}, the
            // user first and the channel second.
            stub.Subscribe("41001", "41002");
            Assert.True(TwitchFunctions.isSubscribed());
        }

        [Fact]
        public void ValidateOAuthNeedsAKnownTokenWithAllFourScopes()
        {
            Assert.True(TwitchFunctions.ValidateOAuth("fulltoken123"));
            Assert.False(TwitchFunctions.ValidateOAuth("chattoken456"));
            // A token missing from the stub's data gets 401 from oauth2/validate.
            Assert.False(TwitchFunctions.ValidateOAuth("unknowntoken"));
            Assert.Contains("Error checking if OAuth is valid.", File.ReadAllText(LogFile));
        }

        [Fact]
        public void IsStreamLiveForALiveUserOnly()
        {
            Assert.True(TwitchFunctions.IsStreamLive("41001"));
            Assert.False(TwitchFunctions.IsStreamLive("41002"));
        }

        [Fact]
        public void GetLiveStreamsGivesTheLiveHostChannels()
        {
            Globals.dtHostChannels.Rows.Add("41003");
            Globals.dtHostChannels.Rows.Add("41004");
            var live = JObject.Parse(TwitchFunctions.GetLiveStreams())["data"].Select(s => (string)s["user_id"]);
            Assert.Equal(new[] { "41003" }, live);
        }

        [Fact]
        public void PausesAfterAReplyThatLeft20()
        {
            // Remaining is lowered by one before the reply, so 21 gives a reported 20, and the
            // next call is expected to wait at least two seconds.
            stub.Remaining = 21;
            TwitchFunctions.IsStreamLive("41001");
            Assert.Equal(20, Globals.RatelimitRemaining);
            var watch = Stopwatch.StartNew();
            TwitchFunctions.IsStreamLive("41001");
            Assert.True(watch.ElapsedMilliseconds >= 2000);
        }
    }
}
