// Runs one of the HTTP stand-ins on a loopback port until stopped:
//   dotnet run --project stubs/HttpStandIns -- objects 9000 DIR   (S3-compatible store and release feed, kept in DIR)
//   dotnet run --project stubs/HttpStandIns -- portal 9001         (licence portal that refuses every request)
//   dotnet run --project stubs/HttpStandIns -- focus 9002 TOKEN    (Focus NFe, authorizes NFC-e sent with TOKEN)
using Solretor.StandIns;

var port = args.Length > 1 ? int.Parse(args[1]) : 9000;
var url = $"http://127.0.0.1:{port}";
await using var app = args.FirstOrDefault() switch
{
    "objects" => ObjectStore.Create(url, args.Length > 2 ? args[2] : "objetos"),
    "portal" => LicensePortal.Create(url),
    "focus" => FocusNfe.Create(url, args.Length > 2 ? args[2] : "token-de-teste"),
    _ => throw new ArgumentException("uso: objects PORTA PASTA | portal PORTA | focus PORTA TOKEN"),
};
await app.StartAsync();
Console.WriteLine($"{args[0]} em {app.Urls.First()}");
await app.WaitForShutdownAsync();
