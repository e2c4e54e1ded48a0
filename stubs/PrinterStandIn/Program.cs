// Stand-in for a network receipt printer (raw TCP, like port 9100): listens on a loopback port
// and appends the raw bytes of every connection to a file, so a run can read what was printed.
// Usage: dotnet run --project stubs/PrinterStandIn -- <port> <file>
using System.Net;
using System.Net.Sockets;

var port = args.Length > 0 ? int.Parse(args[0]) : 9100;
var file = args.Length > 1 ? args[1] : "impressora.bin";
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Impressora simulada em 127.0.0.1:{port}, gravando em {file}");
while (true)
{
    using var client = await listener.AcceptTcpClientAsync();
    await using var output = new FileStream(file, FileMode.Append, FileAccess.Write);
    await client.GetStream().CopyToAsync(output);
    Console.WriteLine($"Trabalho recebido ({output.Length} bytes no arquivo)");
}
