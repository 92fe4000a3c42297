// Stands in for the mod catalogue (Thunderstore) as the mod reads it: not the real catalogue. It answers from the folder
// of packages the server is given (--packages DIR), read again on every request:
//   DIR/<Owner>-<Name>.json   one package as the community's list gives it: {"owner", "name", "full_name",
//                             "package_url", "rating_score", "is_pinned", "is_deprecated", "has_nsfw_content",
//                             "date_updated", "categories": [...], "versions": [{"version_number", "description",
//                             "icon", "download_url", "downloads", "file_size", "dependencies": [...]}, ...]},
//                             the newest version first. Only "versions" is needed: the owner and name come from the
//                             file name when missing, and so do full_name and package_url.
//   DIR/<Owner>-<Name>.png    its icon (optional): a version without an "icon" is given this server's /icons/ address.
// Routes: GET /c/<community>/api/v1/package/ (every package), GET /api/experimental/package/<owner>/<name>/ (one package
// with its newest version as "latest"), GET /icons/<Owner>-<Name>.png. The mod's fixed catalogue addresses reach it
// through UNITY_STANDIN_URLS, e.g. "https://thunderstore.io=http://127.0.0.1:5077".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Servers
{
    public static partial class Server
    {
        static partial void MapCatalogue()
        {
            Route("GET", "/c/*", CataloguePackages);
            Route("GET", "/api/experimental/package/*", CatalogueLatest);
            Route("GET", "/icons/*", CatalogueIcon);
        }

        /// <summary>GET /c/{community}/api/v1/package/: the folder's packages.</summary>
        static Answer CataloguePackages(Req req)
        {
            var parts = req.Path.Trim('/').Split('/');
            if (parts.Length != 5 || parts[2] != "api" || parts[3] != "v1" || parts[4] != "package") return Answer.Error(404, "no route " + req.Path);
            return Answer.Json(new JsonArray(CataloguePackageList(req).ToArray<JsonNode>()).ToJsonString());
        }

        /// <summary>GET /api/experimental/package/{owner}/{name}/: one package, its newest version as "latest".</summary>
        static Answer CatalogueLatest(Req req)
        {
            var parts = req.Path.Substring("/api/experimental/package/".Length).Trim('/').Split('/');
            if (parts.Length != 2) return Answer.Error(404, "no route " + req.Path);
            var package = CataloguePackageList(req).FirstOrDefault(p =>
                string.Equals((string)p["full_name"], parts[0] + "-" + parts[1], StringComparison.OrdinalIgnoreCase));
            if (package == null || !(package["versions"] is JsonArray versions) || versions.Count == 0) return Answer.Error(404, "Not found.");
            var answer = new JsonObject();
            foreach (var key in new[] { "owner", "name", "full_name", "package_url", "date_updated", "rating_score", "is_pinned", "is_deprecated" })
                if (package[key] != null) answer[key] = package[key].DeepClone();
            answer["namespace"] = (string)package["owner"];
            answer["latest"] = versions[0].DeepClone();
            return Answer.Json(answer.ToJsonString());
        }

        /// <summary>GET /icons/{Owner}-{Name}.png: a package's icon from the folder.</summary>
        static Answer CatalogueIcon(Req req)
        {
            string name = Path.GetFileName(req.Path);
            string file = PackagesFolder == null || !name.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? null : Path.Combine(PackagesFolder, name);
            return file != null && File.Exists(file) ? Answer.Bytes(File.ReadAllBytes(file), "image/png") : Answer.Error(404, "Not found.");
        }

        /// <summary>Every readable package file of the folder, with what the file leaves out filled in.</summary>
        static List<JsonObject> CataloguePackageList(Req req)
        {
            var list = new List<JsonObject>();
            if (PackagesFolder == null || !Directory.Exists(PackagesFolder)) return list;
            foreach (var file in Directory.GetFiles(PackagesFolder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                JsonObject package;
                try { package = JsonNode.Parse(File.ReadAllText(file)) as JsonObject; }
                catch (JsonException e)
                {
                    Console.WriteLine("Servers: " + Path.GetFileName(file) + " is not a package: " + e.Message);
                    continue;
                }
                if (package == null) continue;
                string stem = Path.GetFileNameWithoutExtension(file);
                int dash = stem.IndexOf('-');
                package["owner"] ??= dash > 0 ? stem.Substring(0, dash) : stem;
                package["name"] ??= dash > 0 ? stem.Substring(dash + 1) : stem;
                package["full_name"] ??= (string)package["owner"] + "-" + (string)package["name"];
                package["package_url"] ??= "https://thunderstore.io/package/" + (string)package["owner"] + "/" + (string)package["name"] + "/";
                string icon = File.Exists(Path.Combine(PackagesFolder, stem + ".png")) && req.Headers.TryGetValue("Host", out var host)
                    ? "http://" + host + "/icons/" + stem + ".png" : "";
                if (package["versions"] is JsonArray versions)
                    foreach (var version in versions.OfType<JsonObject>())
                        version["icon"] ??= icon;
                list.Add(package);
            }
            return list;
        }
    }
}
