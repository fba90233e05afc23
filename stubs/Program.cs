// Stand-ins for the outside services the game server talks to, for local runs and tests:
// LlmStandIn.cs (Anthropic Messages + OpenAI Chat Completions) and SignInStandIn.cs (game-services
// sign-in: JWKS + tokens). Run: dotnet run --project stubs -- --urls http://127.0.0.1:5100
var builder = WebApplication.CreateBuilder(args);
// Loopback only; --urls (or ASPNETCORE_URLS) may pick another port.
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5100");
var app = builder.Build();
LlmStandIn.Map(app);
SignInStandIn.Map(app);
app.Run();
