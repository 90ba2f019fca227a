// HostStub: a STAND-IN, for local runs and tests only, for two outside hosts that can't be had on this machine:
//   1. the product's CircleSupport web service: POST /CircleSupport.asmx/{Method} (JSON body of the IPAWebService
//      parameters, answer {"d": <return value>}) and POST /Invite.ashx?t=<op> (dtoInvite JSON, answer dtoResult JSON);
//   2. Azure Service Bus topics, the REST subset the client's TopicSub speaks:
//      POST /{topic}/messages (send) and DELETE /{topic}/subscriptions/{sub}/messages/head?timeout=N (receive and delete).
// Storage itself is the real emulator Azurite; this program only creates containers and tables there and signs SAS
// with the emulator account key it is given. Its state is JSON files in the data folder it is given.
// Settings (command line "--Name value" or environment "HOSTSTUB_Name"):
//   DataDir                  folder for the state (required)
//   StorageConnectionString  Azurite connection string with the account key, blob and table endpoints (required)
//   InviteExpiresMinutes     invite lifetime answered by GetInviteExpires (default 10080)
// Listening address: --urls http://localhost:PORT
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HostStub;
using MessagesPCL;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.WindowsAzure.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddEnvironmentVariables("HOSTSTUB_");
builder.Configuration.AddCommandLine(args);
builder.Logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Warning);

string dataDir = builder.Configuration["DataDir"];
string storageConnection = builder.Configuration["StorageConnectionString"];
if (string.IsNullOrEmpty(dataDir) || string.IsNullOrEmpty(storageConnection))
{
    Console.Error.WriteLine("HostStub needs --DataDir <folder> and --StorageConnectionString <Azurite connection string>.");
    return 2;
}
int inviteExpiresMinutes = int.TryParse(builder.Configuration["InviteExpiresMinutes"], out int m) ? m : 10080;

ServiceBus bus = new ServiceBus(Path.Combine(dataDir, "bus"));
CircleSupportService cs = new CircleSupportService(dataDir, CloudStorageAccount.Parse(storageConnection), bus, inviteExpiresMinutes);

WebApplication app = builder.Build();

app.MapGet("/", () => "HostStub: stand-in for the CircleSupport web service and Azure Service Bus");

// ---- CircleSupport web service ----
app.MapPost("/CircleSupport.asmx/{method}", async (string method, HttpRequest request) =>
{
    string text = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
    JObject a = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
    Func<string, string> s = name => (string)a.GetValue(name, StringComparison.OrdinalIgnoreCase);
    Func<string, bool> b = name => (bool?)a.GetValue(name, StringComparison.OrdinalIgnoreCase) ?? false;
    Func<string, int> i = name => (int?)a.GetValue(name, StringComparison.OrdinalIgnoreCase) ?? 0;
    object d;
    switch (method.ToLowerInvariant())
    {
        case "circleexists": d = cs.CircleExists(s("circleID"), s("customerID")); break;
        case "createcirclewithid": d = cs.CreateCircleWithID(s("ownerUserID"), s("circleID"), s("ownerPublicKey"), s("circlePublicKey"), s("customerID"), s("customerAuthToken")); break;
        case "joincircle": d = cs.JoinCircle(s("circleID"), s("userID"), b("bReadAccess"), b("bWriteAccess"), s("customerID")); break;
        case "onlinestatus": d = cs.OnlineStatus(s("circleId"), s("customerId")); break;
        case "getcirclepublickey": d = cs.GetCirclePublicKey(s("inviteID")); break;
        case "requestverification": d = cs.RequestVerification(s("inviteID"), s("authCode"), s("profileID"), s("inviteePublicKey")); break;
        case "pullauthverificationrequest": d = cs.PullAuthVerificationRequest(s("authQueueName")); break;
        case "getravstatus": d = cs.GetRAVStatus(s("inviteID")); break;
        case "getinvitedetails": d = cs.GetInviteDetails(s("inviteID")); break;
        case "deleteinvite": cs.DeleteInvite(s("inviteID")); d = null; break;
        case "abandonverification": cs.AbandonVerificationDirect(s("inviteID"), s("lockToken")); d = null; break;
        case "dowebstuff": d = cs.DoWebStuff(s("circleid"), s("data")); break;
        case "storepublickey": d = cs.StorePublicKey(s("deviceID"), s("publicKey")); break;
        case "getencryptedmessages": d = cs.GetEncryptedMessages(s("deviceID"), i("sinceMsg")); break;
        case "sendencryptedmessage": d = cs.SendEncryptedMessage(s("deviceID"), s("msgToSend")); break;
        case "deletecirclekey": d = null; break;
        case "helloworld":
            dtoResult hello = new dtoResult();
            hello.Succeeded("Hello World");
            d = JsonConvert.SerializeObject(hello);
            break;
        case "createcircle":
        case "joincirclebyname":
        case "getpublickey":
        case "requestverification2":
        case "getcirclekey":
            dtoResult no = new dtoResult();
            no.Failed(method + " is not supported by this service.");
            d = JsonConvert.SerializeObject(no);
            break;
        default:
            return Results.Text(JsonConvert.SerializeObject(new { Message = "Unknown web service method " + method }), "application/json", Encoding.UTF8, 404);
    }
    return Results.Text(JsonConvert.SerializeObject(new { d = d }), "application/json", Encoding.UTF8);
});

app.MapPost("/Invite.ashx", async (HttpRequest request) =>
{
    string text = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
    string op = request.Query["t"];
    string answer;
    if (op == "invite-send")
    {
        answer = cs.InviteSend(text);
    }
    else
    {
        dtoResult no = new dtoResult();
        no.Failed(op == "sms-send" || op == "invite-phone-hint" ? "Text messages are not available from this service." : "Unknown operation " + op);
        answer = JsonConvert.SerializeObject(no);
    }
    return Results.Text(answer, "application/json", Encoding.UTF8);
});

// ---- Service Bus topics ----
app.MapPost("/{topic}/messages", async (string topic, HttpRequest request) =>
{
    if (!bus.TopicExists(topic))
        return Results.StatusCode(404);
    string why = bus.CheckSas(topic, request.Headers.Authorization);
    if (why != null)
        return Results.Text(why, "text/plain", Encoding.UTF8, 401);
    string body = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
    bus.Publish(topic, body, request.ContentType, Unquote(request.Headers["ObjectName"]), Unquote(request.Headers["SenderID"]));
    return Results.StatusCode(201);
});

app.MapDelete("/{topic}/subscriptions/{sub}/messages/head", async (string topic, string sub, HttpContext context) =>
{
    if (!bus.TopicExists(topic))
        return Results.StatusCode(410);
    string why = bus.CheckSas(topic, context.Request.Headers.Authorization);
    if (why != null)
        return Results.Text(why, "text/plain", Encoding.UTF8, 401);
    int timeout = int.TryParse(context.Request.Query["timeout"], out int t) ? Math.Clamp(t, 0, 120) : 60;
    Tuple<ServiceBus.ReceiveOutcome, BusMessage> got;
    using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, app.Lifetime.ApplicationStopping))
    {
        got = await bus.ReceiveAsync(topic, sub, TimeSpan.FromSeconds(timeout), cts.Token);
    }
    if (got.Item1 == ServiceBus.ReceiveOutcome.NoSuchSubscription)
        return Results.StatusCode(410);
    if (got.Item1 == ServiceBus.ReceiveOutcome.Timeout)
        return Results.StatusCode(204);
    BusMessage msg = got.Item2;
    context.Response.Headers["ObjectName"] = msg.ObjectName ?? "";
    context.Response.Headers["SenderID"] = msg.SenderID ?? "";
    context.Response.Headers["BrokerProperties"] = JsonConvert.SerializeObject(new { msg.SequenceNumber, EnqueuedTimeUtc = msg.EnqueuedTimeUtc.ToString("R") });
    return Results.Text(msg.Body ?? "", string.IsNullOrEmpty(msg.ContentType) ? "application/json" : msg.ContentType, Encoding.UTF8);
});

app.Run();
return 0;

// custom properties may come JSON-quoted, as Service Bus REST clients often send them
static string Unquote(string value)
{
    if (value != null && value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
        return value.Substring(1, value.Length - 2);
    return value;
}
