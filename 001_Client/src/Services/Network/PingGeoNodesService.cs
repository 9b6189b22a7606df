/*
 * Measures the client's geographic distance to a downloaded list of nodes and reports it to the
 * meta server. The constructor starts downloading a text file of "ip, latitude, longitude" lines,
 * and Tick polls that download every 0.1 s. The parsed nodes go to a GeoLocation, which fetches
 * the client's own position from a JSON service and raises one Completed event per node.
 * OnCompletePing counts those events down in mRequestsCount and stores each good result.
 * SendResults, started by OnConnectionAcknowledge, sends the stored list only when that count is
 * zero and no download is pending; otherwise it retries every 10 seconds.
 */
namespace Services.Network
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Net;
    using Common.MetaGame;
    using global::Network;
    using global::Network.Client;
    using Shared.Protocol;
    using UnityEngine;


    internal sealed class PingGeoNodesService : INetworkResponseListener
    {
        /// <summary>
        /// Gets the client's position from one lookup service reply and measures the great-circle
        /// distance from it to each given node. Results leave only through the Completed event, and
        /// only after Start has been called.
        /// </summary>
        private sealed class GeoLocation
        {
            public class GeoNode
            {
                public IPAddress IpAddress;
                public float Latitude;
                public float Longitude;
            }

            /// <summary>
            /// JsonUtility fills fields by name, so these lowercase names must match the keys in
            /// the service's JSON reply. A key that is missing from the reply leaves its field at
            /// the default value.
            /// </summary>
            [Serializable]
            private class FreeGeoIpGeoNode
            {
                public string ip;
                public float latitude;
                public float longitude;
            }

            private readonly string mServiceUrl;
            private readonly GeoNode[] mNodes;
            /// <summary>
            /// Created on the first poll rather than in Start.
            /// </summary>
            private WWW mWww;
            public event EventHandler<PingerEventArgs> Completed;

            public GeoLocation(string serviceUrl, GeoNode[] nodes)
            {
                mServiceUrl = serviceUrl;
                mNodes = nodes;
            }

            public void Start()
            {
                MonoSingleton<Director>.Instance.Scheduler.ScheduleUpdate(_ComputeDistances, 0.1f);
            }

            /// <summary>
            /// Polled by the scheduler every 0.1 s until the request finishes. On success it fires
            /// Completed once per non-null node, in array order, and passes the distance in
            /// kilometres, truncated to int, in the event's millisecond field. On an HTTP error, an
            /// unparsable reply or an exception, no event fires.
            /// </summary>
            private void _ComputeDistances()
            {
                try
                {
                    if (mWww == null)
                    {
                        mWww = new WWW(mServiceUrl);
                    }
                    
                    if (!mWww.isDone)
                    {
                        return;
                    }

                    // Unscheduling before the result is checked stops every finished outcome,
                    // success or failure, from being polled again.
                    MonoSingleton<Director>.Instance.Scheduler.Unschedule(_ComputeDistances, false);
                    if (!string.IsNullOrEmpty(mWww.error))
                    {
                        Log.e("Loading '{0}' failed: {1}", mServiceUrl, mWww.error);
                        return;
                    }

                    GeoNode nodeLocation;
                    // Only the latitude and longitude of the reply are used below, but the ip must
                    // still parse or the whole step is abandoned.
                    if (!_TryParseGeoNode(mWww.text, out nodeLocation))
                    {
                        return;
                    }

                    for (int i = 0; i < mNodes.Length; i++)
                    {
                        GeoNode node = mNodes[i];
                        if (node == null)
                        {
                            continue;
                        }

                        float distance = _ComputeDistanceBetweenNodes(nodeLocation, node);
                        // Copying the delegate to a local keeps the null check and the call on the
                        // same value.
                        var handler = Completed;
                        if (handler != null)
                        {
                            handler(this, new PingerEventArgs(node.IpAddress, (int)distance, null));
                        }
                    }
                }
                catch (Exception e)
                {
                    // Also unscheduled here, so that an exception thrown before the normal
                    // unschedule, for example while creating the request, does not repeat every
                    // 0.1 s.
                    MonoSingleton<Director>.Instance.Scheduler.Unschedule(_ComputeDistances, false);
                    Log.wtf("PingGeoNode error computing distances between nodes.", e);
                }
            }

            /// <summary>
            /// Returns false, with node null, for empty text, JSON that gives no object, an ip that
            /// IPAddress cannot parse, or any exception during parsing. Missing latitude or
            /// longitude keys are not detected and stay 0.
            /// </summary>
            private bool _TryParseGeoNode(string value, out GeoNode node)
            {
                node = null;
                if (string.IsNullOrEmpty(value))
                {
                    return false;
                }

                try
                {
                    FreeGeoIpGeoNode freeNode = JsonUtility.FromJson<FreeGeoIpGeoNode>(value);
                    if (freeNode == null)
                    {
                        return false;
                    }

                    IPAddress ipAddress;
                    if (!IPAddress.TryParse(freeNode.ip, out ipAddress))
                    {
                        return false;
                    }

                    node = new GeoNode
                        {
                            IpAddress = ipAddress,
                            Latitude = freeNode.latitude,
                            Longitude = freeNode.longitude,
                        };
                }
                catch (Exception e)
                {
                    Log.wtf(string.Format("PingGeoNode error parsing JSON: '{0}'", value), e);
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Haversine formula on a sphere of radius 6371, with degrees converted to radians.
            /// Example: (0, 0) to (0, 90) gives diffLon = π/2 and a = sin²(π/4) = 0.5, so c =
            /// 2·atan2(√0.5, √0.5) = π/2 and d ≈ 6371 · 1.5708 ≈ 10007. A null node yields
            /// Int16.MaxValue (32767).
            /// </summary>
            private static float _ComputeDistanceBetweenNodes(GeoNode node1, GeoNode node2)
            {
                if (node1 == null || node2 == null)
                {
                    return Int16.MaxValue;
                }

                // return distance in kilometers
                const float R = 6371;
                const float PI = Mathf.PI;
                float radLat1 = (PI * node1.Latitude) / 180;
                float radLon1 = (PI * node1.Longitude) / 180;
                float radLat2 = (PI * node2.Latitude) / 180;
                float radLon2 = (PI * node2.Longitude) / 180;
                float diffLat = radLat2 - radLat1;
                float diffLon = radLon2 - radLon1;
                float a = Mathf.Sin(diffLat / 2) * Mathf.Sin(diffLat / 2) + Mathf.Cos(radLat1) * Mathf.Cos(radLat2) * Mathf.Sin(diffLon / 2) * Mathf.Sin(diffLon / 2);
                float c = 2 * Mathf.Atan2(Mathf.Sqrt(a), Mathf.Sqrt(1 - a));
                float d = R * c;
                return d;
            }
        }

        /// <summary>
        /// Result carrier used by GeoLocation and Pinger. A non-null ErrorMessage marks a failed
        /// result; OnCompletePing then logs it and stores nothing.
        /// </summary>
        private sealed class PingerEventArgs : EventArgs
        {
            public PingerEventArgs(IPAddress ipAddress, int pingMiliseconds, String error)
            {
                IpAddress = ipAddress;
                AverageMiliSeconds = pingMiliseconds;
                ErrorMessage = error;
            }

            public IPAddress IpAddress { get; private set; }
            public int AverageMiliSeconds { get; private set; }
            public String ErrorMessage { get; private set; }
        }

        /// <summary>
        /// Sends pingSendCount pings to one address, one at a time, and fires Complete once with
        /// the average of the pings that finished. It starts itself in the constructor by
        /// scheduling Tick every 0.1 s, and it unschedules after firing.
        /// </summary>
        private sealed class Pinger
        {
            private Ping mPingObject;
            private DateTime mNextPingTime;
            private readonly IPAddress mIpToPing;
            private readonly List<int> mRoundtripTimes = new List<int>();
            private readonly System.Timers.Timer mTimer;
            private int mPingSendCount;

            public Pinger(IPAddress ipToPing, int pingSendCount)
            {
                mIpToPing = ipToPing;
                mPingSendCount = pingSendCount;
                ScheduleNextPingTime();
                MonoSingleton<Director>.Instance.Scheduler.ScheduleUpdate(Tick, 0.1f);
            }

            public event EventHandler<PingerEventArgs> Complete;

            /// <summary>
            /// Each ping gets a one-second window. When the window expires, a finished ping's time
            /// is recorded, the ping is destroyed and the count is decremented. On the next expired
            /// tick with no ping in flight, a new ping starts and the window resets. With a count
            /// of 2: ping at t=0, recorded near t=1, second ping near t=1.1, recorded near t=2.1,
            /// then Complete fires. A ping still running when its window ends is dropped, not
            /// waited for.
            /// </summary>
            private void Tick()
            {
                if (DateTime.UtcNow > mNextPingTime)
                {
                    if (mPingObject == null)
                    {
                        if (mPingSendCount > 0)
                        {
                            ScheduleNextPingTime();
                        }
                    }
                    else
                    {
                        if (mPingObject.isDone)
                        {
                            mRoundtripTimes.Add(mPingObject.time);
                        }

                        DestroyCurrentPing();
                        mPingSendCount--;
                    }
                }

                if (mPingSendCount > 0)
                {
                    return;
                }

                string error = null;
                float averagePing = 0;
                int count = mRoundtripTimes.Count;
                // The sum is kept in a float and divided by the number of finished pings; for
                // example, 40, 60 and 80 average to 60. If no ping finished, the average stays 0
                // and the error text is set instead.
                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        averagePing += mRoundtripTimes[i];
                    }

                    averagePing /= count;
                }
                else
                {
                    error = "We have not received any ping results";
                }

                FireCompleteEvent(averagePing, error);
                MonoSingleton<Director>.Instance.Scheduler.Unschedule(Tick, false);
            }

            private void FireCompleteEvent(float averagePing, string error = null)
            {
                var handler = Complete;
                if (handler != null)
                {
                    handler(this, new PingerEventArgs(mIpToPing, (int)averagePing, error));
                }
            }

            /// <summary>
            /// Starts a new Unity Ping and opens its one-second window. Called from the constructor
            /// for the first ping and from Tick for each later one.
            /// </summary>
            private void ScheduleNextPingTime()
            {
                mPingObject = new Ping(mIpToPing.ToString());
                mNextPingTime = DateTime.UtcNow.AddSeconds(1);
            }

            private void DestroyCurrentPing()
            {
                mPingObject.DestroyPing();
                mPingObject = null;
            }
        }

        private const Int32 SEND_PING_RESULTS_REPEAT_TIME_SEC = 10;

        /// <summary>
        /// Number of GeoLocation results still expected. It is set from the parsed node count and
        /// decremented once per event. SendResults also requires mWww to be null, so a pending
        /// download holds sending back even while this count is still 0.
        /// </summary>
        private int mRequestsCount;
        private readonly int mPingSendCount;
        private readonly String mServiceUrl;
        private readonly List<GeoPing.Entry> mPingResults = new List<GeoPing.Entry>();
        /// <summary>
        /// Non-null while the node file download is pending. Tick clears it on every outcome, and
        /// SendResults uses that as the signal that the download has finished.
        /// </summary>
        private WWW mWww;

        public PingGeoNodesService()
        {
            GameConfig gameConfig = MonoSingleton<Director>.Instance.GameConfig;
            mPingSendCount = gameConfig.PingGeoNodesCount.Get();
            mServiceUrl = gameConfig.GeoNodesServiceUrl.Get();
            String geoNodesIpsFileUrl = gameConfig.GeoNodesIpsFileUrl.Get();

            DBG.Diagnostics.Assert(mPingSendCount > 0, "Ping geo nodes: ping count can not be less than one");
            DBG.Diagnostics.Assert(!String.IsNullOrEmpty(geoNodesIpsFileUrl), "Ping geo nodes: ips file url is empty");

            // With a non-positive count or no file URL, nothing is scheduled, mWww stays null and
            // mRequestsCount stays 0, so SendResults sends an empty result list.
            if (mPingSendCount > 0 && !String.IsNullOrEmpty(geoNodesIpsFileUrl))
            {
                MonoSingleton<Director>.Instance.Scheduler.ScheduleUpdate(Tick, 0.1f);
                DownloadGeoNodesIpFile(geoNodesIpsFileUrl);
            }
        }

        private void DownloadGeoNodesIpFile(String url)
        {
            mWww = new WWW(url);
        }

        /// <summary>
        /// Polls the node file download every 0.1 s. When it completes, each line is parsed into a
        /// GeoNode; malformed lines are logged and skipped. The remaining nodes go to a new
        /// GeoLocation, with OnCompletePing subscribed before Start is called.
        /// </summary>
        private void Tick()
        {
            try
            {
                if (mWww != null && mWww.isDone)
                {
                    MonoSingleton<Director>.Instance.Scheduler.Unschedule(Tick, false);
                    if (!String.IsNullOrEmpty(mWww.error))
                    {
                        Log.e("Geo nodes ips file downloading failed: " + mWww.error);
                        mWww = null;
                        return;
                    }

                    String fileContent = mWww.text;
                    // Replacing \n with Environment.NewLine and splitting on each of its
                    // characters handles both \n and \r\n files. The empty pieces this leaves
                    // between separators are removed by RemoveEmptyEntries.
                    String[] lines = fileContent.Replace("\n", Environment.NewLine).Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    var nodes = new List<GeoLocation.GeoNode>(lines.Length);
                    for (Int32 i = 0; i < lines.Length; i++)
                    {
                        String line = (lines[i] ?? String.Empty).TrimEnd(null);
                        if (String.IsNullOrEmpty(line))
                        {
                            continue;
                        }

                        // Splits on both the comma and the space character, so "<ip>, 55.75,
                        // 37.61" and "<ip>,55.75,37.61" both yield three parts. Any other number
                        // of parts is rejected.
                        String[] lineParameters = line.Split(", ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        if (lineParameters == null || lineParameters.Length != 3)
                        {
                            Log.e("GeoNode line has incorrect format: '{0}'", line);
                            continue;
                        }

                        var node = new GeoLocation.GeoNode();

                        String ipAddressStr = lineParameters[0];
                        // Parses straight into the node's field; if parsing fails, the half-filled
                        // node is dropped.
                        if (!IPAddress.TryParse(ipAddressStr, out node.IpAddress))
                        {
                            Log.e("Failed to parse ip address \"{0}\", downloaded file by url \"{1}\"", ipAddressStr, mWww.url);
                            continue;
                        }

                        String latitudeStr = lineParameters[1];
                        String longitudeStr = lineParameters[2];
                        CultureInfo culture = CultureInfo.InvariantCulture;
                        NumberStyles styles = NumberStyles.Float;
                        // The invariant culture makes '.' the decimal separator whatever the
                        // device locale, so 55.75 parses the same on every device.
                        if (!Single.TryParse(latitudeStr, styles, culture, out node.Latitude) || !Single.TryParse(longitudeStr, styles, culture, out node.Longitude))
                        {
                            Log.e("Failed to parse Latitude '{0}' or Longitude '{1}', downloaded file by url '{2}'", latitudeStr, longitudeStr, mWww.url);
                            continue;
                        }

                        nodes.Add(node);
                    }

                    // Set before Start because each Completed event decrements it. If no line
                    // survived parsing, it is 0 and GeoLocation fires nothing.
                    mRequestsCount = nodes.Count;
                    var geoLocation = new GeoLocation(mServiceUrl, nodes.ToArray());
                    geoLocation.Completed += OnCompletePing;
                    geoLocation.Start();
                    mWww = null;
                }
            }
            catch (Exception e)
            {
                MonoSingleton<Director>.Instance.Scheduler.Unschedule(Tick, false);
                mWww = null;
                Log.wtf(e);
            }
        }

        /// <summary>
        /// Decrements mRequestsCount for every event, failed or not, and unsubscribes on the last
        /// one. Only error-free results are stored, each as a short value paired with the IP
        /// string.
        /// </summary>
        private void OnCompletePing(object sender, PingerEventArgs pingerEventArgs)
        {
            GeoLocation geoLocation = sender as GeoLocation;
            if (geoLocation == null)
            {
                Log.e("Wrong sender type in OnCompletePing: '{0}'", sender.GetType().Name);
                return;
            }

            if (--mRequestsCount <= 0)
            {
                geoLocation.Completed -= OnCompletePing;
            }

            if (pingerEventArgs.ErrorMessage != null)
            {
                Log.w("Ping to node \"{0}\" was completed with error: \"{1}\"", pingerEventArgs.IpAddress, pingerEventArgs.ErrorMessage);
                return;
            }

            // The value is narrowed to short below. This assert flags values at or above
            // Int16.MaxValue, which includes the distance returned for a null node.
            DBG.Diagnostics.Assert(pingerEventArgs.AverageMiliSeconds < Int16.MaxValue, "Ping time is too big for short data type");
            mPingResults.Add(new GeoPing.Entry((short)pingerEventArgs.AverageMiliSeconds, pingerEventArgs.IpAddress.ToString()));
            Log.i("Ping to node: \"{0}\" took \"{1}\" ms. Requests count: \"{2}\"", pingerEventArgs.IpAddress, pingerEventArgs.AverageMiliSeconds, mRequestsCount);
        }

        public void OnConnectionAcknowledge()
        {
            SendResults();
        }

        /// <summary>
        /// Sends once all expected results are in and no download is pending; otherwise it re-arms
        /// itself as a one-shot after 10 seconds and checks again. If the meta network is not
        /// connected when sending is due, the results are logged as unsent and no retry is
        /// scheduled.
        /// </summary>
        private void SendResults()
        {
            if (mRequestsCount == 0 && mWww == null)
            {
                if (MonoSingleton<NetworkLayer>.Instance.MetaNetwork.Connected)
                {
                    Log.i("Trying to send ping results to meta server...");
                    MonoSingleton<NetworkLayer>.Instance.MetaNetwork.SendQuery(MetaCommand.Service, 6, new global::Shared.Protocol.GeoPing(mPingResults.ToArray()), this, false, 0);
                }
                else
                {
                    Log.e("Can not send ping results, meta network is not connected");
                }
            }
            else
            {
                Log.i("Scheduling ping results sending to \"{0}\" seconds", SEND_PING_RESULTS_REPEAT_TIME_SEC);
                MonoSingleton<Director>.Instance.Scheduler.Schedule(SendResults, SEND_PING_RESULTS_REPEAT_TIME_SEC);
            }
        }
    }
}
