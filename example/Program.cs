// The example host: starts the Square and licence server stand-ins, then the nopCommerce stand-in with the plug-in, all on 127.0.0.1.
using LicenseServer.Stub;
using MelveVo.Plugin.Misc.SquarePOSSync;
using Nop.Web;
using Square.Stub;

var app = NopHost.Build(args, typeof(SquarePOSSyncPlugin).Assembly);

var square = SquareStub.Build(app.Configuration["Square:ProxyUrl"], app.Configuration);
var licenseServer = LicenseServerStub.Build(app.Configuration["SquarePOSSync:LicenseServerUrl"]);
await square.StartAsync();
await licenseServer.StartAsync();
await app.StartAsync();

Console.WriteLine($"Store admin: {app.Urls.First()}/Admin  Square stand-in: {square.Urls.First()}  licence server stand-in: {licenseServer.Urls.First()}");

await app.WaitForShutdownAsync();
await square.StopAsync();
await licenseServer.StopAsync();
