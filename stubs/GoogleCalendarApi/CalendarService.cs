// Stand-in for the Google.Apis.Calendar.v3 client library (no registry serves it), on the served
// Google.Apis core: the calendar service with the calendar list, events and colours requests that
// the Google Calendar part calls, and their data classes. Requests are real REST calls; the base
// address is Google's own unless the environment variable GOOGLE_CALENDAR_BASE_URI names another
// (the stand-in server in stubs/Services).
using System;
using System.Collections.Generic;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        public const string BaseUriVariable = "GOOGLE_CALENDAR_BASE_URI";

        public CalendarService(Initializer initializer) : base(initializer)
        {
            CalendarList = new CalendarListResource(this);
            Events = new EventsResource(this);
            Colors = new ColorsResource(this);
        }

        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }

        public override string Name => "calendar";
        public override string BaseUri => Environment.GetEnvironmentVariable(BaseUriVariable) ?? "https://www.googleapis.com/calendar/v3/";
        public override string BasePath => "calendar/v3/";
        public override IList<string> Features => Array.Empty<string>();

        public CalendarListResource CalendarList { get; }
        public EventsResource Events { get; }
        public ColorsResource Colors { get; }
    }

    /// <summary>A GET request; its parameters are the properties marked with RequestParameter.</summary>
    public abstract class CalendarBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        protected CalendarBaseServiceRequest(IClientService service) : base(service)
        {
        }

        public override string HttpMethod => "GET";

        /// <summary>
        /// In this stub every parameter is added one by one in InitParameters, and no common query
        /// parameters are added. The public library's base request class also adds standard ones
        /// such as fields and key.
        /// </summary>
        protected void AddParameter(string name, string parameterType) =>
            RequestParameters.Add(name, new Parameter { Name = name, IsRequired = parameterType == "path", ParameterType = parameterType });
    }

    public class CalendarListResource
    {
        private readonly IClientService _service;

        public CalendarListResource(IClientService service) => _service = service;

        public ListRequest List() => new(_service);

        public class ListRequest : CalendarBaseServiceRequest<Data.CalendarList>
        {
            public ListRequest(IClientService service) : base(service) => InitParameters();

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public string PageToken { get; set; }

            public override string MethodName => "list";
            public override string RestPath => "users/me/calendarList";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("pageToken", "query");
            }
        }
    }

    public class EventsResource
    {
        private readonly IClientService _service;

        public EventsResource(IClientService service) => _service = service;

        public ListRequest List(string calendarId) => new(_service) { CalendarId = calendarId };

        /// <summary>
        /// The stub's list request carries only these five parameters. The public library's request
        /// also offers others, such as maxResults and orderBy, which cannot be set here.
        /// </summary>
        public class ListRequest : CalendarBaseServiceRequest<Data.Events>
        {
            public ListRequest(IClientService service) : base(service) => InitParameters();

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public string CalendarId { get; set; }

            /// <summary>RFC 3339: events ending after this time.</summary>
            [RequestParameter("timeMin", RequestParameterType.Query)]
            public string TimeMin { get; set; }

            /// <summary>RFC 3339: events starting before this time.</summary>
            [RequestParameter("timeMax", RequestParameterType.Query)]
            public string TimeMax { get; set; }

            /// <summary>Recurring events expanded into their single occurrences.</summary>
            [RequestParameter("singleEvents", RequestParameterType.Query)]
            public bool? SingleEvents { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public string PageToken { get; set; }

            public override string MethodName => "list";
            public override string RestPath => "calendars/{calendarId}/events";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("calendarId", "path");
                AddParameter("timeMin", "query");
                AddParameter("timeMax", "query");
                AddParameter("singleEvents", "query");
                AddParameter("pageToken", "query");
            }
        }
    }

    public class ColorsResource
    {
        private readonly IClientService _service;

        public ColorsResource(IClientService service) => _service = service;

        public GetRequest Get() => new(_service);

        public class GetRequest : CalendarBaseServiceRequest<Data.Colors>
        {
            public GetRequest(IClientService service) : base(service) => InitParameters();

            public override string MethodName => "get";
            public override string RestPath => "colors";
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    using Newtonsoft.Json;

    public class CalendarList : IDirectResponseSchema
    {
        public IList<CalendarListEntry> Items { get; set; }
        public string NextPageToken { get; set; }
        public string ETag { get; set; }
    }

    public class CalendarListEntry : IDirectResponseSchema
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string ColorId { get; set; }
        public string BackgroundColor { get; set; }
        public string ETag { get; set; }
    }

    public class Events : IDirectResponseSchema
    {
        public IList<Event> Items { get; set; }
        public string NextPageToken { get; set; }
        public string ETag { get; set; }
    }

    public class Event : IDirectResponseSchema
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public EventDateTime Start { get; set; }
        public EventDateTime End { get; set; }
        public string ETag { get; set; }
    }

    /// <summary>An all-day event has a Date (yyyy-mm-dd); a timed one a date-time (RFC 3339).</summary>
    public class EventDateTime
    {
        public string Date { get; set; }

        [JsonProperty("dateTime")]
        public string DateTimeRaw { get; set; }
    }

    public class Colors : IDirectResponseSchema
    {
        public IDictionary<string, ColorDefinition> Calendar { get; set; }
        public IDictionary<string, ColorDefinition> Event { get; set; }
        public string ETag { get; set; }
    }

    public class ColorDefinition
    {
        public string Background { get; set; }
        public string Foreground { get; set; }
    }
}
