// Stand-in for the GalteTia backend: serves every route the desktop ApiClient calls, from
// in-memory state seeded by seed.json. Start: dotnet run --project stubs/GalteTia.Backend -- --urls http://127.0.0.1:5080
using GalteTia.Backend;

var url = args.SkipWhile(arg => arg != "--urls").Skip(1).FirstOrDefault() ?? "http://127.0.0.1:5080";
var host = BackendHost.Create(url, Path.Combine(AppContext.BaseDirectory, "seed.json"));
await host.App.RunAsync();
