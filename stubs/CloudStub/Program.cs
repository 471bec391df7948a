// Stand-in for the shop's cloud during development: Google's secure token endpoint, the Firebase
// Realtime Database doorbell and the shop cloud's HTTP API, on 127.0.0.1 only (appsettings.json).
using CloudStub;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Logging.AddSimpleConsole(options => options.SingleLine = true);
var settings = builder.Configuration.GetSection("Stub").Get<StubSettings>()
    ?? throw new InvalidOperationException("appsettings.json has no Stub section");
var app = builder.Build();
var log = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("CloudStub");
var tokens = new TokenIssuer(settings, TimeProvider.System);
var doorbells = new Doorbells();

app.MapSecureToken(settings, tokens, log);
app.MapDoorbell(tokens, doorbells, log);
app.MapCloudApi(settings, tokens, doorbells, log);
app.Run();
