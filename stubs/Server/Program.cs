/*
 * Stand-in for the maker's server, for development and tests only: it is not the real service and
 * sells, licenses and grants nothing. It refuses every licence key, answers every trial request with
 * no time left, serves components.json signed with update-key.pem (the private half of
 * src/UpdatePublicKey.pem), a signed launcher update for the executable given with --update, that
 * file itself, and a purchase page that says nothing can be bought here.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var root = builder.Environment.ContentRootPath;
var update = app.Configuration["update"] is { } given ? Path.GetFullPath(given) : null;
using var key = RSA.Create();
key.ImportFromPem(File.ReadAllText(Path.Combine(root, "update-key.pem")));

// The launcher reads the envelope and the release with PascalCase names, as JsonSerializer writes them.
IResult Signed(byte[] payload) => Results.Text(JsonSerializer.Serialize(new
{
    Payload = Convert.ToBase64String(payload),
    Signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
}), "application/json");

app.MapPost("/api/licenca", () => Results.Json(new { status = "invalid", error = "Este servidor de desenvolvimento não aceita chaves de licença." }, statusCode: StatusCodes.Status403Forbidden));

app.MapPost("/api/trial", () => Results.Json(new { status = "expired", remainingMs = 0 }));

app.MapGet("/api/components", () => Signed(File.ReadAllBytes(Path.Combine(root, "components.json"))));

app.MapGet("/atualizacoes/{edition}.json", async (string edition, HttpRequest request) =>
{
    if (update is null || edition is not ("personal" or "commercial")) return Results.NotFound();
    var version = FileVersionInfo.GetVersionInfo(update);
    await using var file = File.OpenRead(update);
    var release = new
    {
        Version = $"{version.FileMajorPart}.{version.FileMinorPart}.{version.FileBuildPart}",
        Url = $"{request.Scheme}://{request.Host}/atualizacoes/{Uri.EscapeDataString(Path.GetFileName(update))}",
        Sha256 = Convert.ToHexString(await SHA256.HashDataAsync(file)),
        Bytes = file.Length,
        Channel = edition
    };
    return Signed(JsonSerializer.SerializeToUtf8Bytes(release));
});

app.MapGet("/atualizacoes/{name}", (string name) =>
    update is not null && name == Path.GetFileName(update) ? Results.File(update, "application/octet-stream") : Results.NotFound());

app.MapGet("/comprar", () => Results.Content("""
    <!doctype html>
    <html lang="pt-BR">
    <head><meta charset="utf-8"><title>TorveLio · Compras</title></head>
    <body>
    <h1>Compras indisponíveis</h1>
    <p>Este é um servidor de desenvolvimento do TorveLio. Nenhuma compra pode ser feita aqui, e nenhuma chave é vendida ou ativada.</p>
    </body>
    </html>
    """, "text/html; charset=utf-8"));

app.Run();
