/*
 * Wraps calls to the Twitch Helix, Kraken and OAuth validation endpoints and turns their JSON
 * replies into the IDs, flags and raw strings the rest of the program uses. Each request builds an
 * HttpWebRequest with the app's Client-ID and the streamer's token taken from Globals. Before
 * sending, it may pause based on Globals.RatelimitRemaining, and afterwards it stores the new
 * value from the response header, so every call shares that counter. Failures are written through
 * DataFunctions.SaveToLog and turned into an empty string, false, or a marker string instead of
 * being thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace WelroLix
{
    internal class TwitchFunctions
    {
        /// <summary>
        /// Looks up the user by login name and returns the id of the first entry in the reply's
        /// data array. An unknown login gives an empty data array, so indexing it throws, and the
        /// catch logs the error and returns "".
        /// </summary>
        public static string GetStreamID(string StreamName)
        {
            string url = string.Format("{0}/helix/users?login={1}", Globals.TwitchAPIURL, StreamName);

            string json = getJsonStringFromTwitch(url);

            try
            {
                // The web error marker fails to parse here, and is logged and turned into "" too.
                dynamic results = JsonConvert.DeserializeObject(json);
                return results.data[0].id;
            }
            catch (Exception ex)
            {
                string LogMsg = "Error getting Stream ID from Twitch. Make sure the Channel name, Twitch OAUTH and API Keys are correct and active.";
                DataFunctions.SaveToLog(LogMsg);
                DataFunctions.SaveToLog("EXCEPTION: " + ex.Message);
                return "";
            }
        }
									
        /// <summary>
        /// Sends an authenticated GET and returns the body as text. GetResponse throws a
        /// WebException for a non-success status as well as for network errors. In that case the
        /// user sees a modal message box, the error is logged, and the marker "[result: 101]" is
        /// returned in place of JSON. Exceptions of other types are not caught here.
        /// </summary>
        public static string getJsonStringFromTwitch(string url)
        {
            HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(url);
            try
            {
                webrequest.Method = "GET";
                webrequest.Accept = "application/json";
                webrequest.Headers["Client-ID"] = Globals.BotAPI;
                webrequest.Headers["Authorization"] = " Bearer " + Globals.StreamerOAuth;
                // Pauses only when the last stored count is exactly 20, 10 or 5. For example,
                // after a reply with Ratelimit-Remaining 10, the next call waits 5 seconds, but at
                // 9 or 11 it does not wait at all.
                switch (Globals.RatelimitRemaining)
                {
                    case 20: Thread.Sleep(2000); break;
                    case 10: Thread.Sleep(5000); break;
                    case 5: Thread.Sleep(10000); break;
                }
                WebResponse webresponse = webrequest.GetResponse();
                // Convert.ToInt32 turns a missing header (null) into 0, which matches no pause
                // case on the next call.
                Globals.RatelimitRemaining = Convert.ToInt32(webresponse.Headers["Ratelimit-Remaining"]);
                using (Stream stream = webresponse.GetResponseStream())
                {
                    //Pass the Stream object to a new StreamReader object.  
                    StreamReader reader = new StreamReader(stream, Encoding.UTF8);

                    return reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                string LogMsg = "Error Getting JSON string from Twitch API.";
                string MsgBoxMsg = " Make sure the Channel name, Twitch OAUTH and API Keys are correct and active.";
                MessageBox.Show(MsgBoxMsg + " Exception: " + ex.Message, LogMsg, MessageBoxButtons.OK);
                DataFunctions.SaveToLog(MsgBoxMsg);
                DataFunctions.SaveToLog("EXCEPTION: " + ex.Message);
                return "[result: 101]";
            }
        }

        /// <summary>
        /// Follows the same steps and error handling as getJsonStringFromTwitch, including the same
        /// headers, pauses, message box and "[result: 101]" marker.
        /// </summary>
        public static string getJsonStringFromTwitchPriv(string url)
        {
            HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(url);
            try
            {
                webrequest.Method = "GET";
                webrequest.Accept = "application/json";
                webrequest.Headers["Client-ID"] = Globals.BotAPI;
                webrequest.Headers["Authorization"] = " Bearer " + Globals.StreamerOAuth;
                switch (Globals.RatelimitRemaining)
                {
                    case 20: Thread.Sleep(2000); break;
                    case 10: Thread.Sleep(5000); break;
                    case 5: Thread.Sleep(10000); break;
                }
                WebResponse webresponse = webrequest.GetResponse();
                Globals.RatelimitRemaining = Convert.ToInt32(webresponse.Headers["Ratelimit-Remaining"]);
                using (Stream stream = webresponse.GetResponseStream())
                {
                    //Pass the Stream object to a new StreamReader object.  
                    StreamReader reader = new StreamReader(stream, Encoding.UTF8);

                    return reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                string LogMsg = "Error Getting JSON string from Twitch API.";
                string MsgBoxMsg = " Make sure the Channel name, Twitch OAUTH and API Keys are correct and active.";
                MessageBox.Show(MsgBoxMsg + " Exception: " + ex.Message, LogMsg, MessageBoxButtons.OK);
                DataFunctions.SaveToLog(MsgBoxMsg);
                DataFunctions.SaveToLog("EXCEPTION: " + ex.Message);
                return "[result: 101]";
            }
        }

        /// <summary>
        /// Asks for follow records from the streamer's ID to Globals.DevTeam. It returns true only
        /// when the reply's total compares equal to "1". Any other total, or a body that cannot be
        /// parsed (such as the error marker), gives false.
        /// </summary>
        public static bool isFollowing()
        {
            string url = string.Format("{0}/helix/users/follows?from_id={1}&to_id={2}", Globals.TwitchAPIURL, Globals.StreamerID, Globals.DevTeam);
            string json = getJsonStringFromTwitch(url);
            try
            {
                dynamic results = JsonConvert.DeserializeObject(json);
                if (results.total == "1")
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                string LogMsg = "Error checking if Streamer is following Developer.";
                DataFunctions.SaveToLog(LogMsg);
                DataFunctions.SaveToLog("EXCEPTION: " + ex.Message);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Uses the older Kraken endpoint, which needs the v5 Accept type and the "OAuth"
        /// authorization scheme rather than "Bearer". A reply that carries an _id counts as
        /// subscribed. A WebException, including one raised by a non-success status, is logged and
        /// gives false.
        /// </summary>
        public static bool isSubscribed()
        {
            string url = string.Format("{0}/kraken/users/{1}/subscriptions/{2}", Globals.TwitchAPIURL, Globals.StreamerID, Globals.DevTeam);
            HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(url);
            try
            {
                webrequest.Method = "GET";
                webrequest.Accept = "application/vnd.twitchtv.v5+json";
                webrequest.Headers["Client-ID"] = Globals.BotAPI;
                webrequest.Headers["Authorization"] = " OAuth " + Globals.StreamerOAuth;
                switch (Globals.RatelimitRemaining)
                {
                    case 20: Thread.Sleep(2000); break;
                    case 10: Thread.Sleep(5000); break;
                    case 5: Thread.Sleep(10000); break;
                }
                WebResponse webresponse = webrequest.GetResponse();
                Globals.RatelimitRemaining = Convert.ToInt32(webresponse.Headers["Ratelimit-Remaining"]);
                using (Stream stream = webresponse.GetResponseStream())
                {
                    //Pass the Stream object to a new StreamReader object.  
                    StreamReader reader = new StreamReader(stream, Encoding.UTF8);

                    string results = reader.ReadToEnd();
                    dynamic result = JsonConvert.DeserializeObject(results);
                    // A reply that parses but has no _id falls through to the final return false.
                    if (result._id != null)
                        return true;
                }
            }
            catch (WebException ex)
            {
                string LogMsg = "Error checking if Streamer is subscribed to Developer.";
                DataFunctions.SaveToLog(LogMsg);
                DataFunctions.SaveToLog("EXCEPTION: " + ex.Message);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Checks the given token, not Globals.StreamerOAuth, against the ID service, and sends no
        /// Client-ID. The call still reads and overwrites the shared rate-limit counter from this
        /// reply.
        /// </summary>
        public static bool ValidateOAuth(string OAuth)
        {
            string url = string.Format("{0}/oauth2/validate", Globals.TwitchIDURL);
            HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(url);
            try
            {
                webrequest.Method = "GET";
                webrequest.Accept = "application/json";
                webrequest.Headers["Authorization"] = " OAuth " + OAuth;
                switch (Globals.RatelimitRemaining)
                {
                    case 20: Thread.Sleep(2000); break;
                    case 10: Thread.Sleep(5000); break;
                    case 5: Thread.Sleep(10000); break;
                }
                WebResponse webresponse = webrequest.GetResponse();
                Globals.RatelimitRemaining = Convert.ToInt32(webresponse.Headers["Ratelimit-Remaining"]);
                using (Stream stream = webresponse.GetResponseStream())
                {
                    //Pass the Stream object to a new StreamReader object.  
                    StreamReader reader = new StreamReader(stream, Encoding.UTF8);

                    string results = reader.ReadToEnd();
                    dynamic result = JsonConvert.DeserializeObject(results);
                    // Copies each scope to a plain string so that List.Contains can do exact
                    // string matching.
                    List<string> Scopes = new List<string>();
                    foreach (var scope in result.scopes)
                    {
                        Scopes.Add(scope.ToString());
                    }

                    // All four scopes must be present, and extra scopes are ignored. For example,
                    // a token with only chat:read and chat:edit fails at this first check and
                    // returns false.
                    if (Scopes.Contains("channel:read:subscriptions") == false)
                        return false;
                    if (Scopes.Contains("chat:edit") == false)
                        return false;
                    if (Scopes.Contains("chat:read") == false)
                        return false;
                    if (Scopes.Contains("user_subscriptions") == false)
                        return false;
                    return true;
                }
            }
            catch (WebException ex)
            {
                string LogMsg = "Error checking if OAuth is valid.";
                DataFunctions.SaveToLog(LogMsg);
                DataFunctions.SaveToLog("EXCEPTION: " + ex.Message);
                return false;
            }
        }

        public static bool IsStreamLive(string StreamID)
        {
            string url = string.Format("{0}/helix/streams?user_id={1}", Globals.TwitchAPIURL, StreamID);
            HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(url);
            try
            {
                webrequest.Method = "GET";
                webrequest.Accept = "application/json";
                webrequest.Headers["Client-ID"] = Globals.BotAPI;
                webrequest.Headers["Authorization"] = " Bearer " + Globals.StreamerOAuth;
                switch (Globals.RatelimitRemaining)
                {
                    case 20: Thread.Sleep(2000); break;
                    case 10: Thread.Sleep(5000); break;
                    case 5: Thread.Sleep(10000); break;
                }
                WebResponse webresponse = webrequest.GetResponse();
                Globals.RatelimitRemaining = Convert.ToInt32(webresponse.Headers["Ratelimit-Remaining"]);
                using (Stream stream = webresponse.GetResponseStream())
                {
                    //Pass the Stream object to a new StreamReader object.  
                    StreamReader reader = new StreamReader(stream, Encoding.UTF8);

                    // A user who is not streaming gets an empty data array. Its JSON text is "[]",
                    // and that is caught here before data[0] is indexed.
                    string results = reader.ReadToEnd();
                    dynamic result = JsonConvert.DeserializeObject(results);
                    var StreamJSON = Convert.ToString(result.data);
                    if (StreamJSON == "[]")
                    {
                        return false;
                    }
                    // When there is an entry, its type must equal "live" for the method to return
                    // true.
                    if (result.data[0].type == "live")
                    {
                        return true;
                    }
                    return false;
                }
            }
            catch (WebException ex)
            {
                string LogMsg = "Error if Streamer is live.";
                DataFunctions.SaveToLog(LogMsg);
                DataFunctions.SaveToLog("EXCEPTION: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the raw streams JSON for the channels in Globals.dtHostChannels, using first=100
        /// as the page size. Callers get "" when there are no rows, when the request fails, or when
        /// any other error occurs.
        /// </summary>
        public static string GetLiveStreams()
        {
            try
            {
                string url = string.Format("{0}/helix/streams?first=100", Globals.TwitchAPIURL);
                // Adds one user_id parameter per host channel row, so only those channels are
                // asked about. With no rows, no request is sent, as a query with no user_id
                // filter would give any live streams.
                if (Globals.dtHostChannels.Rows.Count == 0)
                    return "";
                // Example: rows with ids 111 and 222 produce the URL
                // {TwitchAPIURL}/helix/streams?first=100&user_id=111&user_id=222.
                for (int i = 0; i < Globals.dtHostChannels.Rows.Count; i++)
                {
                    String ChannelID = Globals.dtHostChannels.Rows[i]["id"].ToString();
                    url += string.Format("&user_id={0}", ChannelID);
                }
                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(url);
                try
                {
                    webrequest.Method = "GET";
                    webrequest.Accept = "application/json";
                    webrequest.Headers["Client-ID"] = Globals.BotAPI;
                    webrequest.Headers["Authorization"] = " Bearer " + Globals.StreamerOAuth;
                    switch (Globals.RatelimitRemaining)
                    {
                        case 20: Thread.Sleep(2000); break;
                        case 10: Thread.Sleep(5000); break;
                        case 5: Thread.Sleep(10000); break;
                    }
                    WebResponse webresponse = webrequest.GetResponse();
                    Globals.RatelimitRemaining = Convert.ToInt32(webresponse.Headers["Ratelimit-Remaining"]);
                    using (Stream stream = webresponse.GetResponseStream())
                    {
                        //Pass the Stream object to a new StreamReader object.  
                        StreamReader reader = new StreamReader(stream, Encoding.UTF8);

                        return reader.ReadToEnd();
                    }
                }
                catch (WebException ex)
                {
                    // Unlike getJsonStringFromTwitch, this path only logs the error and shows no
                    // message box.
                    string LogMsg = "Error checking live host raffle channels.";
                    DataFunctions.SaveToLog(LogMsg);
                    DataFunctions.SaveToLog("EXCEPTION: " + ex.Message);
                    return "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
