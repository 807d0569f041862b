// Stand-in server for the remote services the parts call and that can't be had here (the host's
// tag lists, Google Calendar v3, Microsoft Graph calendar view, Exchange Web Services FindItem). Each service
// answers from its section of the JSON data file given at start.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace StandInServices;

public static class Server
{
    public static WebApplication Build(string dataFile, string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
        MapTags(app, data["tags"]?.AsObject() ?? new JsonObject());
        MapGoogleCalendar(app, data["google"]?.AsObject() ?? new JsonObject());
        MapGraphCalendar(app, data["graph"]?.AsObject() ?? new JsonObject());
        MapExchangeWebServices(app, data["ews"]?.AsObject() ?? new JsonObject());
        return app;
    }

    /// <summary>
    /// Microsoft Graph: the mailbox time zone and the calendar view between startDateTime and
    /// endDateTime, times given in the zone the Prefer header asks for (else UTC), each page of
    /// "pageSize" events, for the bearer token of the data file.
    /// </summary>
    private static void MapGraphCalendar(WebApplication app, JsonObject graph)
    {
        // The page size comes from the data file (100 when absent), and the $top and $select query
        // options are ignored here, unlike Graph, which honours both; every event comes back
        // whole.
        var pageSize = graph["pageSize"]?.GetValue<int>() ?? 100;
        app.MapGet("/v1.0/me/mailboxSettings/timeZone", (HttpContext context) =>
            IsBearer(context, graph["token"]) ? Results.Json(new { value = graph["timeZone"]?.GetValue<string>() }) : Unauthorized());
        app.MapGet("/v1.0/me/calendarView", (HttpContext context, DateTimeOffset startDateTime, DateTimeOffset endDateTime) =>
        {
            if (!IsBearer(context, graph["token"]))
                return Unauthorized();
            var prefer = System.Text.RegularExpressions.Regex.Match(context.Request.Headers["Prefer"].ToString(), "outlook.timezone=\"([^\"]+)\"");
            var zone = prefer.Success ? TimeZoneInfo.FindSystemTimeZoneById(prefer.Groups[1].Value) : TimeZoneInfo.Utc;
            // Rewrites the item's start or end in the asked zone (an all-day time stays as it is)
            // and gives that instant.
            DateTimeOffset InZone(JsonObject item, string edge)
            {
                var time = DateTime.Parse(item[edge]!["dateTime"]!.GetValue<string>(), System.Globalization.CultureInfo.InvariantCulture);
                var itsZone = TimeZoneInfo.FindSystemTimeZoneById(item[edge]!["timeZone"]!.GetValue<string>());
                var inZone = (item["isAllDay"]?.GetValue<bool>() ?? false) ? time : TimeZoneInfo.ConvertTime(time, itsZone, zone);
                item[edge] = new JsonObject { ["dateTime"] = inZone.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff"), ["timeZone"] = prefer.Success ? prefer.Groups[1].Value : "UTC" };
                return new DateTimeOffset(inZone, zone.GetUtcOffset(inZone));
            }
            var events = (graph["events"]?.AsArray() ?? new JsonArray())
                .Select(e => e!.DeepClone().AsObject())
                .Select(item => (Item: item, Start: InZone(item, "start"), End: InZone(item, "end")))
                .Where(e => e.End > startDateTime && e.Start < endDateTime)
                .Select(e => (JsonNode)e.Item).ToArray();
            var skip = int.TryParse(context.Request.Query["$skip"], out var n) ? n : 0;
            var page = new JsonObject { ["value"] = new JsonArray(events.Skip(skip).Take(pageSize).ToArray()) };
            // The next link carries only the range and the new $skip, so any other query option of
            // the first request is dropped from later pages, where Graph would keep it in its next
            // link.
            if (skip + pageSize < events.Length)
                page["@odata.nextLink"] = $"{context.Request.Scheme}://{context.Request.Host}{context.Request.Path}?startDateTime={Uri.EscapeDataString(startDateTime.ToString("o"))}&endDateTime={Uri.EscapeDataString(endDateTime.ToString("o"))}&$skip={skip + pageSize}";
            return Results.Text(page.ToJsonString(), "application/json");
        });
    }

    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace EwsMessages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private static readonly XNamespace EwsTypes = "http://schemas.microsoft.com/exchange/services/2006/types";

    /// <summary>
    /// Exchange Web Services FindItem with a CalendarView, for an account of the data file (Basic
    /// authentication): the calendar items of the account's mailbox that overlap the view's range,
    /// at most MaxEntriesReturned; an account without a mailbox gets an error response.
    /// </summary>
    private static void MapExchangeWebServices(WebApplication app, JsonObject ews)
    {
        app.MapPost("/EWS/Exchange.asmx", async (HttpContext context) =>
        {
            var account = (ews["accounts"]?.AsArray() ?? new JsonArray()).FirstOrDefault(a =>
                context.Request.Headers.Authorization.ToString() == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(
                    a!["userName"]!.GetValue<string>() + ":" + a["password"]!.GetValue<string>())));
            if (account == null)
            {
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"webmail\"";
                return Results.StatusCode(StatusCodes.Status401Unauthorized);
            }
            var request = await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
            // Only a FindItem with a CalendarView is understood here: any other request makes
            // Single throw, so the call fails instead of getting the SOAP response EWS would give.
            var view = request.Descendants(EwsMessages + "FindItem").Elements(EwsMessages + "CalendarView").Single();
            var styles = System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal;
            var viewStart = DateTimeOffset.Parse(view.Attribute("StartDate")!.Value, System.Globalization.CultureInfo.InvariantCulture, styles);
            var viewEnd = DateTimeOffset.Parse(view.Attribute("EndDate")!.Value, System.Globalization.CultureInfo.InvariantCulture, styles);
            var max = int.TryParse(view.Attribute("MaxEntriesReturned")?.Value, out var m) ? m : int.MaxValue;

            var message = new XElement(EwsMessages + "FindItemResponseMessage");
            // The mailbox searched is always the signed-in account's own. A mailbox named in the
            // request's folder ids is ignored, and so is the requested item shape, so every item
            // gets the same fields listed below.
            var mailbox = ews["mailboxes"]?[account["userName"]!.GetValue<string>()]?.AsArray();
            if (mailbox == null)
            {
                message.Add(new XAttribute("ResponseClass", "Error"),
                    new XElement(EwsMessages + "MessageText", "The SMTP address has no mailbox associated with it."),
                    new XElement(EwsMessages + "ResponseCode", "ErrorNonExistentMailbox"));
            }
            else
            {
                var items = mailbox.Where(i => DateTimeOffset.Parse(i!["end"]!.GetValue<string>()) > viewStart && DateTimeOffset.Parse(i["start"]!.GetValue<string>()) < viewEnd).ToArray();
                message.Add(new XAttribute("ResponseClass", "Success"),
                    new XElement(EwsMessages + "ResponseCode", "NoError"),
                    new XElement(EwsMessages + "RootFolder",
                        new XAttribute("TotalItemsInView", items.Length),
                        new XAttribute("IncludesLastItemInRange", items.Length <= max),
                        new XElement(EwsTypes + "Items", items.Take(max).Select(i => new XElement(EwsTypes + "CalendarItem",
                            new XElement(EwsTypes + "ItemId", new XAttribute("Id", i!["id"]!.GetValue<string>()), new XAttribute("ChangeKey", "1")),
                            new XElement(EwsTypes + "Subject", i["subject"]?.GetValue<string>()),
                            new XElement(EwsTypes + "Categories", (i["categories"]?.AsArray() ?? new JsonArray()).Select(c => new XElement(EwsTypes + "String", c!.GetValue<string>()))),
                            new XElement(EwsTypes + "Start", DateTimeOffset.Parse(i["start"]!.GetValue<string>()).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")),
                            new XElement(EwsTypes + "End", DateTimeOffset.Parse(i["end"]!.GetValue<string>()).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")),
                            new XElement(EwsTypes + "IsAllDayEvent", (i["isAllDay"]?.GetValue<bool>() ?? false) ? "true" : "false"),
                            new XElement(EwsTypes + "Location", i["location"]?.GetValue<string>() ?? ""))))));
            }
            var response = new XDocument(new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", Soap.NamespaceName),
                new XElement(Soap + "Body",
                    new XElement(EwsMessages + "FindItemResponse",
                        new XAttribute(XNamespace.Xmlns + "m", EwsMessages.NamespaceName),
                        new XAttribute(XNamespace.Xmlns + "t", EwsTypes.NamespaceName),
                        new XElement(EwsMessages + "ResponseMessages", message)))));
            return Results.Text(response.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
        });
    }

    private static bool IsBearer(HttpContext context, JsonNode token) =>
        token != null && context.Request.Headers.Authorization.ToString() == "Bearer " + token.GetValue<string>();

    private static IResult Unauthorized() =>
        Results.Json(new { error = new { code = 401, message = "Invalid Credentials" } }, statusCode: StatusCodes.Status401Unauthorized);

    /// <summary>One page of the items: pageSize of them from the page token (an index) on, and the next token.</summary>
    private static JsonObject Page(IEnumerable<JsonNode> items, string pageToken, int pageSize)
    {
        var all = items.ToArray();
        var start = int.TryParse(pageToken, out var index) ? index : 0;
        var page = new JsonObject { ["items"] = new JsonArray(all.Skip(start).Take(pageSize).Select(i => i.DeepClone()).ToArray()) };
        if (start + pageSize < all.Length)
            page["nextPageToken"] = (start + pageSize).ToString();
        return page;
    }

    private static DateTimeOffset EventTime(JsonNode time) =>
        DateTimeOffset.Parse((time?["dateTime"] ?? time?["date"])!.GetValue<string>(), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Google Calendar v3: the calendar list, the colours and a calendar's events between timeMin
    /// and timeMax, each page of "pageSize" items, for the bearer token of the data file.
    /// </summary>
    private static void MapGoogleCalendar(WebApplication app, JsonObject google)
    {
        var calendars = google["calendars"]?.AsArray() ?? new JsonArray();
        // The page size comes from the data file (100 when absent). The maxResults, singleEvents
        // and orderBy query parameters are ignored here, unlike Google, and page tokens are plain
        // indexes rather than opaque strings.
        var pageSize = google["pageSize"]?.GetValue<int>() ?? 100;
        app.MapGet("/calendar/v3/users/me/calendarList", (HttpContext context, string? pageToken) =>
        {
            if (!IsBearer(context, google["token"]))
                return Unauthorized();
            var entries = calendars.Select(c => { var entry = c!.DeepClone().AsObject(); entry.Remove("events"); return (JsonNode)entry; });
            return Results.Text(Page(entries, pageToken, pageSize).ToJsonString(), "application/json");
        });
        // Event colours are always empty here, unlike Google, which lists them beside the calendar
        // colours.
        app.MapGet("/calendar/v3/colors", (HttpContext context) =>
            IsBearer(context, google["token"])
                ? Results.Text(new JsonObject { ["calendar"] = google["colors"]?.DeepClone() ?? new JsonObject(), ["event"] = new JsonObject() }.ToJsonString(), "application/json")
                : Unauthorized());
        app.MapGet("/calendar/v3/calendars/{calendarId}/events", (HttpContext context, string calendarId, DateTimeOffset? timeMin, DateTimeOffset? timeMax, string? pageToken) =>
        {
            if (!IsBearer(context, google["token"]))
                return Unauthorized();
            var calendar = calendars.FirstOrDefault(c => c?["id"]?.GetValue<string>() == calendarId);
            if (calendar == null)
                return Results.Json(new { error = new { code = 404, message = "Not Found" } }, statusCode: StatusCodes.Status404NotFound);
            var events = (calendar["events"]?.AsArray() ?? new JsonArray())
                .Where(e => (timeMin == null || EventTime(e!["end"]) > timeMin) && (timeMax == null || EventTime(e!["start"]) < timeMax));
            return Results.Text(Page(events!, pageToken, pageSize).ToJsonString(), "application/json");
        });
    }

    /// <summary>
    /// The host's server: the allowed tag combinations and the available ones, each list with an
    /// ETag; a request that carries the current ETag gets "not modified".
    /// </summary>
    private static void MapTags(WebApplication app, JsonObject tags)
    {
        foreach (var list in new[] { "allowed", "available" })
        {
            app.MapGet("/api/tags/" + list, (HttpContext context) =>
            {
                var json = (tags[list] ?? new JsonArray()).ToJsonString();
                var etag = "\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)))[..16] + "\"";
                context.Response.Headers.ETag = etag;
                return context.Request.Headers.IfNoneMatch.Contains(etag)
                    ? Results.StatusCode(StatusCodes.Status304NotModified)
                    : Results.Text(json, "application/json");
            });
        }
    }
}
