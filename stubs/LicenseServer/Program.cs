// Stand-in for the licence server, which cannot be had here. It answers the version page and
// refuses every licence request (licence, release, licence list, sublicense list); it never sends
// a licence file and grants nothing.
WebApplication app = WebApplication.Create(args);
const string refusal = "{\"O_ERR\":\"-1\",\"O_MSG\":\"The licence server stand-in grants no licence.\"}";

app.MapGet("/license_server/web/site/version", () => Results.Text("{\"O_ERR\":\"200\",\"O_MSG\":\"1.0 (stand-in)\"}", "application/json"));
foreach (string page in new[] { "license", "release", "licenselist", "sublicense-state" })
{
    app.MapPost("/license_server/web/site/" + page, () => Results.Text(refusal, "application/json"));
}

app.Run();
