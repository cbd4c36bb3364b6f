// Stand-in for the Cirrus server that MyE911 talks to (cirrus.info, auth-service, admin-service,
// mye911-service and the MyE911 web page), following shared/PROTOCOL.md. State lives in memory for
// the run. Sign-in is not rebuilt: tokens are random strings it remembers, with no signature.
// The verification code of a registration is printed on the console, in place of the e-mail.
// Options: --build <client build offered, "1.0.0-1">, --token-lifetime <access token's seconds,
// 300>, --disable-notifications <MYE911_DISABLE_INFORMATIONAL_NOTIFICATIONS, false>.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string clientBuild = app.Configuration["build"] ?? "1.0.0-1";
int tokenLifetime = int.Parse(app.Configuration["token-lifetime"] ?? "300");
string disableNotifications = app.Configuration["disable-notifications"] ?? "false";

var pending = new ConcurrentDictionary<Guid, (string Email, string Code)>();
var devices = new ConcurrentDictionary<Guid, string>();
var accessTokens = new ConcurrentDictionary<string, (Guid Device, DateTime Exp, Guid RefreshId)>();
var refreshTokens = new ConcurrentDictionary<Guid, DateTime>();
var exchangeCodes = new ConcurrentDictionary<string, Guid>();
var locations = new List<(string Address, HashSet<string> Keys)>();
var lastNetwork = new ConcurrentDictionary<Guid, HashSet<string>>();
var currentLocation = new ConcurrentDictionary<Guid, string?>();

string Origin(HttpRequest request) => $"{request.Scheme}://{request.Host}";
string NewCode() => Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();

// The device of an unexpired access token in "Bearer <token>", or null.
Guid? Authorized(HttpRequest request)
{
    string token = request.Headers.Authorization.ToString().Replace("Bearer ", "");
    return accessTokens.TryGetValue(token, out var t) && t.Exp > DateTime.Now ? t.Device : null;
}

IResult AuthResult(Guid device)
{
    DateTime now = DateTime.Now, exp = now.AddSeconds(tokenLifetime), refreshExp = now.AddDays(30);
    string token = NewCode();
    Guid refreshId = Guid.NewGuid();
    accessTokens[token] = (device, exp, refreshId);
    refreshTokens[refreshId] = refreshExp;
    return Results.Json(new
    {
        accessToken = token,
        claims = new { iat = now.Ticks, exp = exp.Ticks, username = devices[device] },
        refreshTokenInfo = new { iat = now.Ticks, exp = refreshExp.Ticks, id = refreshId },
        additionalProperties = new Dictionary<string, string> { ["MYE911_DISABLE_INFORMATIONAL_NOTIFICATIONS"] = disableNotifications }
    });
}

// The keys a discover request names its network by: LLDP pairs, BSSIDs and the gateway MAC.
HashSet<string> NetworkKeys(JsonNode request)
{
    string Mac(JsonNode? mac) => mac!.GetValue<string>().ToLowerInvariant().Replace('-', ':');
    var keys = new HashSet<string>();
    foreach (JsonNode? device in request["device"]?.AsArray() ?? [])
    {
        foreach (JsonNode? lldp in device?["lldpSet"]?.AsArray() ?? [])
            keys.Add($"lldp {lldp?["chassisID"]} {lldp?["portID"]}");
        if (device?["bssid"] is JsonNode bssid) keys.Add("bssid " + Mac(bssid));
    }
    foreach (JsonNode? ssid in request["ssidList"]?.AsArray() ?? [])
        foreach (var bssid in ssid?["bssidsAndSignalStrength"]?.AsObject() ?? [])
            keys.Add("bssid " + Mac(JsonValue.Create(bssid.Key)));
    if (request["gatewayMac"] is JsonNode gateway) keys.Add("gateway " + Mac(gateway));
    return keys;
}

string? FindLocation(HashSet<string> keys)
{
    lock (locations)
        foreach (string kind in new[] { "lldp ", "bssid ", "gateway " })
            foreach (var location in locations)
                if (location.Keys.Any(k => k.StartsWith(kind) && keys.Contains(k))) return location.Address;
    return null;
}

app.MapGet("/cirrus.info", (HttpRequest request) =>
    Results.Text($"cirrus.api.url={Origin(request)}\ncirrus.mye911.ui.url={Origin(request)}\n"));

app.MapPost("/auth-service/registration/v2", (JsonNode body) =>
{
    var (email, device) = (body["email"]!.GetValue<string>(), Guid.Parse(body["deviceId"]!.GetValue<string>()));
    string code = Random.Shared.Next(100000, 1000000).ToString();
    pending[device] = (email, code);
    Console.WriteLine($"Verification code for {email} (device {device}): {code}");
    return Results.Ok();
});

app.MapGet("/auth-service/registration/verify", (string verificationKey, string userEmail) =>
{
    var match = pending.FirstOrDefault(p => p.Value.Email == userEmail && p.Value.Code == verificationKey);
    if (match.Value.Code == null) return Results.BadRequest("Wrong verification code");
    pending.TryRemove(match.Key, out _);
    devices[match.Key] = userEmail;
    return Results.Ok();
});

app.MapPost("/auth-service/login/device", (JsonNode body) =>
{
    Guid device = Guid.Parse(body["deviceId"]!.GetValue<string>());
    return devices.ContainsKey(device) ? AuthResult(device) : Results.Unauthorized();
});

app.MapPost("/auth-service/token/refresh", (HttpRequest request, Guid refreshTokenId) =>
{
    string token = request.Headers.Authorization.ToString().Replace("Bearer ", "");
    if (!accessTokens.TryGetValue(token, out var t) || t.RefreshId != refreshTokenId ||
        !refreshTokens.TryRemove(refreshTokenId, out DateTime exp) || exp < DateTime.Now) return Results.Unauthorized();
    accessTokens.TryRemove(token, out _);
    return AuthResult(t.Device);
});

app.MapGet("/auth-service/token/exchange", (HttpRequest request) =>
{
    if (Authorized(request) is not Guid device) return Results.Unauthorized();
    string code = NewCode();
    exchangeCodes[code] = device;
    return Results.Text(code);
});

app.MapGet("/admin-service/clientDownloads", (HttpRequest request) => Authorized(request) is null
    ? Results.Unauthorized()
    : Results.Json(new[] { new { clientBuildNumber = clientBuild, downloadLink = $"{Origin(request)}/downloads/MyE911-{clientBuild}.zip" } }));

app.MapPost("/mye911-service/locations/discover", (HttpRequest request, JsonNode body) =>
{
    if (Authorized(request) is not Guid device) return Results.Unauthorized();
    HashSet<string> keys = NetworkKeys(body);
    lastNetwork[device] = keys;
    string? address = currentLocation[device] = FindLocation(keys);
    return Results.Json(new { normalizedAddress = address });
});

app.MapGet("/mye911-service/deviceUser/device/{deviceId}", (HttpRequest request, Guid deviceId) =>
    Authorized(request) is Guid device && device == deviceId
        ? Results.Json(new { normalizedAddress = currentLocation.GetValueOrDefault(device) })
        : Results.Unauthorized());

app.MapGet("/login/{deviceId}", (Guid deviceId, string exToken, string? versionUpdate) =>
    exchangeCodes.TryGetValue(exToken, out Guid device) && device == deviceId
        ? Results.Content("<html><body><h3>MyE911: where are you?</h3><form method=\"post\">" +
                          "<input name=\"address\" size=\"60\"> <button>Save</button></form>" +
                          (versionUpdate == "True" ? "<p>A new version of MyE911 is available.</p>" : "") +
                          "</body></html>", "text/html")
        : Results.Unauthorized());

app.MapPost("/login/{deviceId}", (Guid deviceId, string exToken, HttpRequest request) =>
{
    if (!exchangeCodes.TryGetValue(exToken, out Guid device) || device != deviceId || !request.HasFormContentType)
        return Results.Unauthorized();
    string address = request.Form["address"].ToString();
    lock (locations) locations.Add((address, lastNetwork.GetValueOrDefault(device) ?? []));
    currentLocation[device] = address;
    exchangeCodes.TryRemove(exToken, out _);
    return Results.Content($"<html><body>Saved: {WebUtility.HtmlEncode(address)}</body></html>", "text/html");
}).DisableAntiforgery();

app.Run();
