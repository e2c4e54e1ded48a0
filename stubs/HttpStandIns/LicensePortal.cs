// Stand-in for the licence portal on loopback: it reads the activation request an installation
// sends (POST api/v1/activations, api/v1/renewals) and refuses every one, so no licence is ever
// issued: 403 for an activation code, 401 for a renewal token, 400 for a body with no request.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Solretor.StandIns;

public static class LicensePortal
{
    public static WebApplication Create(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        app.MapPost("/api/v1/{kind}", async (string kind, HttpRequest request) =>
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            var installation = body.RootElement.TryGetProperty("activationRequest", out var text) && text.ValueKind == JsonValueKind.String
                ? JsonDocument.Parse(text.GetString()!).RootElement.GetProperty("installationId").GetString()
                : null;
            return (installation, kind) switch
            {
                (null, _) => Results.Json(new { message = "Pedido sem a identificação da instalação." }, statusCode: 400),
                (_, "renewals") => Results.Json(new { message = $"Portal de teste: nenhuma licença a renovar para a instalação {installation}." }, statusCode: 401),
                _ => Results.Json(new { message = $"Portal de teste: código recusado para a instalação {installation}." }, statusCode: 403),
            };
        });
        return app;
    }
}
