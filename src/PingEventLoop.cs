/*
 * Queues a ping event through TrackEvent.Async once per pass of a background loop, then waits an
 * hour before the next pass, until stopped. Start launches the thread that runs PingLoop. Each
 * pass gives TrackEvent.Async two callbacks: one builds organization and user details from the
 * default server's profile, and the other builds the ping event carrying the OS version. Stop sets
 * the finished flag under the same lock the wait uses and pulses it, so the wait ends early and
 * the next check returns. An exception in a pass is logged and the loop goes on to its next pass.
 */
using System;
using System.Threading;

using Codice;
using Codice.Client.Common;
using Codice.Client.Common.Authentication;
using Codice.Client.Common.EventTracking;
using Codice.Client.Common.PseudoUser;
using Codice.LogWrapper;
using Codice.Utils;

using CodiceApp.EventTracking;
using CodiceApp.EventTracking.Plastic;

using PlasticPipe;

namespace PlasticFs
{
    class PingEventLoop
    {
        public void Start()
        {
            var pingThread = new Thread(PingLoop);
            // A background thread does not keep the process alive, so a host that exits without
            // calling Stop is not held up by this loop.
            pingThread.IsBackground = true;
            pingThread.Start();
        }

        public void Stop()
        {
            lock(mLock)
            {
                mIsFinished = true;
                // Pulse wakes the loop if it is blocked in Monitor.Wait. If no thread is waiting,
                // Pulse has no effect and the flag alone ends the loop at its next check, which
                // also covers Stop being called before Start.
                Monitor.Pulse(mLock);
            }
        }

        void PingLoop()
        {
            while (true)
            {
                try
                {
                    if (IsFinished())
                    {
                        return;
                    }

                    TrackEvent.Async(
                        GetCloudOrganizationInfo,
                        GetPingEvent);

                    SleepUntilNextWorkload(mInterval);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Error running the tasks loop : {0}", ex.Message);
                    mLog.DebugFormat("Stacktrace: {0}", ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Returns null when there is no default server or when neither a server-specific profile
        /// nor a default profile exists. If the server string parses as a cloud server, the
        /// organization name is that server's organization. Any other server, including one that
        /// does not parse, is reported by its raw string.
        /// </summary>
        EventCloudOrganizationInfo GetCloudOrganizationInfo()
        {
            string server = ClientConfig.Get().GetDefaultServer();
            if(string.IsNullOrEmpty(server))
            {
                return null;
            }

            PlasticServer plasticServer = CmConnection.Get()
                .GetBuildPlasticServer()
                .FromString(server);

            string organizationName = (plasticServer != PlasticServer.Invalid && plasticServer.IsCloud) ?
                plasticServer.Organization :
                server;

            ServerProfile profile = CmConnection.Get()
                .GetProfileManager()
                .GetProfileForServer(server) ??
                    ClientConfig.Get().GetDefaultProfile();

            if (profile == null)
            {
                return null;
            }

            return new EventCloudOrganizationInfo
            {
                Name = organizationName,
                ServerType = EVENT_SERVER_TYPE,
                User = GetUserFromServerProfile(profile)
            };
        }

        static string GetUserFromServerProfile(ServerProfile profile)
        {
            return new UserNameResolver().GetUserName(
                SEIDWorkingModeConverter.GetEnumWorkingMode(profile.WorkingMode),
                profile.SecurityConfig,
                profile.Server);
        }

        static EventWithExtraInfo GetPingEvent()
        {
            var extraInfo = string.Format(
                "osversion={0}",
                OSVersionName.GetOSVersionName());

            return new EventWithExtraInfo(EventName.Ping, extraInfo);
        }

        void SleepUntilNextWorkload(TimeSpan interval)
        {
            lock (mLock)
            {
                // Wait releases the lock while blocked and returns on Pulse or when the interval
                // runs out. The flag is checked under the lock first, so a Stop that came while a
                // ping was being sent is not missed.
                if (!mIsFinished)
                    Monitor.Wait(mLock, interval);
            }
        }

        bool IsFinished()
        {
            lock (mLock)
            {
                return mIsFinished;
            }
        }

        readonly object mLock = new();

        bool mIsFinished;
        TimeSpan mInterval = TimeSpan.FromHours(1);

        const string EVENT_SERVER_TYPE = "cloud";

        static readonly ILog mLog = LogManager.GetLogger("PingEventLoop");
    }
}
