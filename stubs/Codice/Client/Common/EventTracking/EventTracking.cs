// Stand-in for the client library's usage telemetry. It sends nothing: events are built as the
// callers ask and then only logged.
using System;
using System.Threading;

using Codice.Client.Common.WebApi;
using Codice.LogWrapper;
using CodiceApp.EventTracking;

namespace Codice.Client.Common.WebApi
{
    public class PlasticWebApiUris
    {
        public static PlasticWebApiUris BuildDefault()
        {
            return new PlasticWebApiUris();
        }
    }

    public class PlasticWebRestApi
    {
        public PlasticWebRestApi(PlasticWebApiUris uris)
        {
        }
    }
}

namespace Codice.Client.Common.EventTracking
{
    public enum ApplicationIdentifier
    {
        PlasticFsLinkService,
    }

    public static class EventTracking
    {
        /// <summary>
        /// Ignores all three arguments and returns a scheduler whose EndAndSendEvents does nothing,
        /// so no call here reaches the web API that the library's event tracking sends to.
        /// </summary>
        public static EventSenderScheduler Configure(
            PlasticWebRestApi restApi, ApplicationIdentifier application, EventPlatform platform)
        {
            return new EventSenderScheduler();
        }
    }

    public static class TrackEvent
    {
        public static void Async(
            Func<EventCloudOrganizationInfo> getOrganization, Func<EventWithExtraInfo> getEvent)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    EventCloudOrganizationInfo organization = getOrganization();
                    EventWithExtraInfo trackedEvent = getEvent();
                    mLog.DebugFormat("Event {0} ({1}) for {2} not sent",
                        trackedEvent.Name, trackedEvent.ExtraInfo,
                        organization != null ? organization.Name : "no organization");
                }
                catch (Exception ex)
                {
                    mLog.DebugFormat("Could not build the event: {0}", ex.Message);
                }
            });
        }

        static readonly ILog mLog = LogManager.GetLogger("EventTracking");
    }
}

namespace CodiceApp.EventTracking
{
    public enum EventPlatform
    {
        DotNetCore,
    }

    public class EventSenderScheduler
    {
        public void EndAndSendEvents()
        {
        }
    }

    public class EventCloudOrganizationInfo
    {
        public string Name { get; set; }
        public string ServerType { get; set; }
        public string User { get; set; }
    }

    public class EventWithExtraInfo
    {
        public CodiceApp.EventTracking.Plastic.EventName Name { get; }
        public string ExtraInfo { get; }

        public EventWithExtraInfo(CodiceApp.EventTracking.Plastic.EventName name, string extraInfo)
        {
            Name = name;
            ExtraInfo = extraInfo;
        }
    }
}

namespace CodiceApp.EventTracking.Plastic
{
    public enum EventName
    {
        Ping,
    }
}
