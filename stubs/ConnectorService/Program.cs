// Stand-in for the ERP's ConnectorService web service and its OAuth token endpoint, for running the
// connector without the ERP. It serves POST /rest, POST /soap and POST /token in the forms the
// connector's REST.cs, SOAP.cs and OAuthSettings.cs use, and keeps the items' state in memory.
//
// dotnet run --project stubs/ConnectorService -- --urls http://127.0.0.1:5080 --items FILE
//     --images DIR --user U --password P --client-id C --client-secret S
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var app = builder.Build();

string itemsFile = Path.GetFullPath(config["items"] ?? "items.json");
string imagesFolder = Path.GetFullPath(config["images"] ?? "images");
Directory.CreateDirectory(imagesFolder);

var items = new ConcurrentDictionary<string, JsonObject>();
foreach (var node in JsonNode.Parse(File.ReadAllText(itemsFile))!.AsArray())
{
    var item = node!.AsObject();
    // A relative file-share path is taken from the items file's folder.
    var storage = item["storage"]!.AsObject();
    if ((string?)storage["type"] == "unc")
        storage["path"] = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(itemsFile)!, (string)storage["path"]!));
    items[(string)item["guid"]!] = item;
}
var checkedOutBy = new ConcurrentDictionary<string, string>();
var chunks = new ConcurrentDictionary<string, SortedDictionary<int, string>>();
var tokens = new ConcurrentDictionary<string, bool>();
var imageLock = new object();

// Basic with the configured user and password, or Bearer with an issued token. No header stands for
// Windows (NTLM) sign-in, which is let through.
bool SignedIn(HttpRequest request)
{
    string header = request.Headers.Authorization.ToString();
    if (header.Length == 0)
        return true;
    if (header.StartsWith("Basic "))
    {
        string pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim()));
        return pair == $"{config["user"]}:{config["password"]}";
    }
    return header.StartsWith("Bearer ") && tokens.ContainsKey(header[7..].Trim());
}

// The operations: each gives the item (for the requests) or null, or throws with the refusal.
JsonObject? Run(string method, string guid, string user, JsonObject? image)
{
    if (!items.TryGetValue(guid, out var item))
        throw new InvalidOperationException($"Item {guid} not found.");
    switch (method)
    {
        case "RequestCheckOut":
            return item;
        case "ConfirmCheckOut":
            checkedOutBy[guid] = user;
            return null;
        case "RequestCheckIn":
            if (!checkedOutBy.TryGetValue(guid, out var holder) || holder != user)
                throw new InvalidOperationException($"Item {guid} is not checked out by {user}.");
            return item;
        case "UploadImage":
            SaveImage(guid, image!);
            return null;
        case "ConfirmCheckIn":
            checkedOutBy.TryRemove(guid, out _);
            return null;
        default:
            throw new InvalidOperationException($"Unknown method {method}.");
    }
}

// Joins the chunks of one image in part order and, once all are in, writes the PNG and its line in
// index.jsonl.
void SaveImage(string guid, JsonObject image)
{
    string identifier = (string)image["identifier"]!;
    int part = (int)image["chunkpart"]!, total = (int)image["chunktotal"]!;
    var parts = chunks.GetOrAdd(guid + "\n" + identifier, _ => new SortedDictionary<int, string>());
    lock (parts)
    {
        parts[part] = (string)image["base64"]!;
        if (parts.Count < total)
            return;
        chunks.TryRemove(guid + "\n" + identifier, out _);
    }
    byte[] png = Convert.FromBase64String(string.Concat(parts.Values));
    lock (imageLock)
    {
        string file = Path.Combine(imagesFolder, $"{guid}_{Directory.GetFiles(imagesFolder, "*.png").Length + 1}.png");
        File.WriteAllBytes(file, png);
        var line = new JsonObject { ["guid"] = guid, ["identifier"] = identifier, ["pagetext"] = (string?)image["pagetext"], ["file"] = file };
        File.AppendAllText(Path.Combine(imagesFolder, "index.jsonl"), line.ToJsonString() + "\n");
    }
}

app.MapPost("/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form["grant_type"] != "client_credentials" || form["client_id"] != config["client-id"] || form["client_secret"] != config["client-secret"])
        return Results.Unauthorized();
    // Every issued token stays valid for as long as the process runs: the expires_in of 3600 that
    // is reported is never enforced here, whereas under OAuth 2.0 it marks the token's lifetime.
    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    tokens[token] = true;
    return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
});

app.MapPost("/rest", async (HttpRequest request) =>
{
    if (!SignedIn(request))
        return Results.Unauthorized();
    var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync())!;
    var utils = JsonNode.Parse((string)body["utils"]!)!.AsObject();
    string guid = (string?)utils["guid"] ?? "";
    try
    {
        var item = Run((string)body["method"]!, guid, (string?)utils["user"] ?? "", utils);
        return Results.Json(new { value = item?.ToJsonString() ?? "ok" });
    }
    catch (InvalidOperationException ex)
    {
        return Results.Json(new { value = new JsonObject { ["guid"] = guid, ["errorMessage"] = ex.Message }.ToJsonString() });
    }
});

app.MapPost("/soap", async (HttpRequest request) =>
{
    if (!SignedIn(request))
        return SoapFault("Unauthorized: the user name or password is not valid.");
    XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
    var operation = XDocument.Parse(await new StreamReader(request.Body).ReadToEndAsync())
        .Root!.Element(soap + "Body")!.Elements().First();
    string Field(string name) => operation.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value ?? "";
    string method = operation.Name.LocalName, guid = Field("input");
    var reply = new XElement("quarevel", new XElement("status", "ok"));
    try
    {
        var image = new JsonObject { ["identifier"] = Field("name"), ["pagetext"] = Field("pageText"), ["base64"] = Field("payload"), ["chunkpart"] = 1, ["chunktotal"] = 1 };
        var item = Run(method, guid, Field("clientId"), image);
        if (item != null)
        {
            var storage = item["storage"]!.AsObject();
            reply.Add(
                new XElement("item", new XElement("name", (string?)item["name"]), new XElement("filename", (string?)item["filename"]),
                    new XElement("template", (string?)item["template"]), new XElement("guid", guid)),
                new XElement("storage", storage.Select(p => new XElement(p.Key, p.Value?.ToString()))));
        }
    }
    catch (InvalidOperationException ex) when (method is "RequestCheckOut" or "RequestCheckIn")
    {
        reply = new XElement("quarevel", new XElement("status", "error"), new XElement("message", ex.Message), new XElement("item", new XElement("guid", guid)));
    }
    catch (Exception ex)
    {
        return SoapFault(ex.Message);
    }
    XNamespace urn = "urn:microsoft-dynamics-schemas/codeunit/ConnectorService";
    var envelope = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "Soap", soap),
        new XElement(soap + "Body", new XElement(urn + (method + "_Result"), new XAttribute("xmlns", urn),
            new XElement(urn + "return_value", reply.ToString(SaveOptions.DisableFormatting)))));
    return Results.Content(envelope.ToString(SaveOptions.DisableFormatting), "text/xml");
});

IResult SoapFault(string message)
{
    XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
    var fault = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", soap), new XElement(soap + "Body",
        new XElement(soap + "Fault", new XElement("faultcode", "s:Client"), new XElement("faultstring", message))));
    return Results.Content(fault.ToString(SaveOptions.DisableFormatting), "text/xml", Encoding.UTF8, 500);
}

app.Run();
