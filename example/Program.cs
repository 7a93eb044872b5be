// The example host: starts the Square and licence server stand-ins, then the nopCommerce stand-in with the plug-in, all on 127.0.0.1.
using LicenseServer.Stub;
using MelveVo.Plugin.Misc.SquarePOSSync;
using Nop.Web;
using Square.Stub;

var app = NopHost.Build(args, typeof(SquarePOSSyncPlugin).Assembly);

// a copy: the stand-in's builder writes its own "urls" into the configuration it is given
var square = SquareStub.Build(app.Configuration["Square:ProxyUrl"],
    new ConfigurationBuilder().AddInMemoryCollection(app.Configuration.AsEnumerable()).Build());
var licenseServer = LicenseServerStub.Build(app.Configuration["SquarePOSSync:LicenseServerUrl"]);
await square.StartAsync();
await licenseServer.StartAsync();
await app.StartAsync();

Console.WriteLine($"Store admin: {app.Urls.First()}/Admin  Square stand-in: {square.Urls.First()}  licence server stand-in: {licenseServer.Urls.First()}");

await app.WaitForShutdownAsync();
await square.StopAsync();
await licenseServer.StopAsync();
