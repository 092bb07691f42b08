// Stand-in for the servers the program talks to, all on this machine: its own translation,
// account and payment server (AppConfig.ServerUrl), the WeChat Pay gateway (AppConfig.WxPayBaseUrl
// = {this server}/api/v3/wxpay) and an OpenAI-compatible model endpoint ({this server}/v1).
// Sign-in and billing are plain stand-ins: codes are printed to the console, orders never get paid.
// State lives in memory. Start: dotnet run --project stubs/server --urls http://localhost:8000
//   [--latest-version 1.2.0 --installer path/to/setup.exe]
using EvbeVio.StubServer;

var store = new StubStore();
var app = Stub.Create(args, store);
store.LatestVersion = app.Configuration["latest-version"];
store.InstallerPath = app.Configuration["installer"];
app.Run();
