// Stand-in for the face-recognition analytics server, a host program that cannot be had here. It
// answers what the client library asks: server information, the channels read from a file, persons
// kept in memory and an event stream per open reader. No camera can be had either: a request to
// /camera/face_identified takes its part and streams a FaceIdentified event.
//
//   dotnet run --project stubs/AnalyticsServer -- --urls http://127.0.0.1:8090 \
//       --login admin --password secret --channels channels.json
using System.Collections.Concurrent;
using System.Text;
using System.Threading.Channels;
using Newtonsoft.Json;
using TelreRex.Analytics.SDK;

var builder = WebApplication.CreateBuilder(args);
string login = builder.Configuration["login"] ?? throw new ArgumentException("--login is missing");
string password = builder.Configuration["password"] ?? throw new ArgumentException("--password is missing");
string channelsFile = builder.Configuration["channels"] ?? throw new ArgumentException("--channels is missing");
var channels = JsonConvert.DeserializeObject<List<ChannelInfo>>(File.ReadAllText(channelsFile));

var persons = new ConcurrentDictionary<string, PersonData>();
var nextPersonId = 0;
var readers = new ConcurrentDictionary<Channel<AnalyticsEvent>, EventsStreamFilter>();

var app = builder.Build();

string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password));
app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization != expected)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsync("Wrong login or password");
        return;
    }
    await next(context);
});

IResult Json(object value) => Results.Text(JsonConvert.SerializeObject(value), "application/json");

async Task<T> ReadBody<T>(HttpRequest request)
{
    using var reader = new StreamReader(request.Body);
    return JsonConvert.DeserializeObject<T>(await reader.ReadToEndAsync());
}

app.MapGet("/server/info", () => Json(new ServerInfo { Name = "Analytics server stand-in", Version = "1.0" }));
app.MapGet("/channels", () => Json(channels));

app.MapGet("/persons", () => Json(persons.Values.ToList()));
app.MapGet("/persons/{id}", (string id) =>
    persons.TryGetValue(id, out var person) ? Json(person) : Results.NotFound("Unknown person " + id));
app.MapPost("/persons", async (HttpRequest request) =>
{
    var person = await ReadBody<PersonData>(request);
    person.PersonID = Interlocked.Increment(ref nextPersonId).ToString();
    persons[person.PersonID] = person;
    return Json(person);
});
app.MapDelete("/persons/{id}", (string id) =>
    persons.TryRemove(id, out _) ? Json(true) : Results.NotFound("Unknown person " + id));

// Each open stream gets the events its channel filter lets through, one JSON object a line.
app.MapPost("/events/stream", async (HttpContext context) =>
{
    var filter = await ReadBody<EventsStreamFilter>(context.Request);
    var queue = Channel.CreateUnbounded<AnalyticsEvent>();
    readers[queue] = filter;
    try
    {
        context.Response.ContentType = "application/x-ndjson";
        await context.Response.StartAsync();
        await foreach (var ev in queue.Reader.ReadAllAsync(context.RequestAborted))
        {
            await context.Response.WriteAsync(JsonConvert.SerializeObject(ev) + "\n");
            await context.Response.Body.FlushAsync();
        }
    }
    catch (OperationCanceledException)
    {
    }
    finally
    {
        readers.TryRemove(queue, out _);
    }
});

app.MapPost("/camera/face_identified", (string person, int channel) =>
{
    var ev = new FaceIdentifiedEvent
    {
        Event = nameof(EventType.FaceIdentified),
        ChannelID = channel,
        ID = Guid.NewGuid().ToString(),
        ObjectID = Guid.NewGuid().ToString(),
        Timestamp = DateTime.UtcNow,
        PersonID = person
    };
    var sent = 0;
    foreach (var (queue, filter) in readers)
    {
        if (filter.ChannelFilters?.Any(f => f.ChannelID == channel &&
                f.Events?.Any(e => e.EventType == EventType.FaceIdentified) == true) == true &&
            queue.Writer.TryWrite(ev))
            sent++;
    }
    return Json(sent);
});

app.Run();
