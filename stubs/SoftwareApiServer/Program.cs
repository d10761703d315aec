// Stand-in for the DaltaDor software API server, on 127.0.0.1 (port from the command line, 5080
// by default). At its start it makes the package files that packages/catalog.json lists into
// files/ beside itself: every exe is the stand-in program, a zip holds the listed entries (exe
// entries are the stand-in program too), and msi and ps1 files are text placeholders.
using DaltaDor.Models;
using DaltaDor.Models.Enumerations;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace DaltaDor.SoftwareApiServer
{
    internal class Catalog
    {
        public Dictionary<string, PackageInfos> Products { get; set; }

        /// <summary>
        /// Package file name ("{productCode}-{version}.{format}") -> zip entries.
        /// </summary>
        public Dictionary<string, string[]> Files { get; set; }
    }

    internal static class Program
    {
        private static readonly string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string filesDir = Path.Combine(baseDir, "files");
        private static readonly string standIn = Path.Combine(baseDir, "StandIn.exe");
        private static Catalog catalog;

        private static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            catalog = JsonConvert.DeserializeObject<Catalog>(File.ReadAllText(Path.Combine(baseDir, "packages", "catalog.json")));
            MakePackages();

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"Software API stand-in on http://127.0.0.1:{port}/ serving {filesDir}");
            while (true)
            {
                var context = listener.GetContext();
                Task.Run(() => Answer(context));
            }
        }

        private static void MakePackages()
        {
            Directory.CreateDirectory(filesDir);
            foreach (var package in catalog.Files)
            {
                var path = Path.Combine(filesDir, package.Key);
                File.Delete(path);
                switch (Path.GetExtension(path))
                {
                    case ".exe":
                        File.Copy(standIn, path);
                        break;
                    case ".zip":
                        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                        {
                            foreach (var entry in package.Value)
                            {
                                if (entry.EndsWith(".exe"))
                                {
                                    zip.CreateEntryFromFile(standIn, entry);
                                    continue;
                                }
                                using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                                {
                                    writer.Write($"Stand-in {entry}");
                                }
                            }
                        }
                        break;
                    default:
                        File.WriteAllText(path, $"Stand-in {package.Key}");
                        break;
                }
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var segments = request.Url.AbsolutePath.Trim('/').Split('/');
                if (request.HttpMethod == "GET" && segments.Length == 3 && segments[0] == "packages"
                    && Enum.IsDefined(typeof(PlatformType), segments[2]) && catalog.Products.TryGetValue(segments[1], out var infos))
                {
                    SendJson(response, infos);
                }
                else if (request.HttpMethod == "POST" && segments[0] == "locate")
                {
                    var download = JsonConvert.DeserializeObject<Download>(new StreamReader(request.InputStream).ReadToEnd());
                    var located = Locate(download);
                    if (located == null)
                    {
                        response.StatusCode = 404;
                        return;
                    }
                    download.Uri = new Uri(request.Url, $"/files/{located}");
                    download.Format = Path.GetExtension(located).TrimStart('.');
                    SendJson(response, download);
                }
                else if (request.HttpMethod == "GET" && segments.Length == 2 && segments[0] == "files" && catalog.Files.ContainsKey(segments[1]))
                {
                    var file = new FileInfo(Path.Combine(filesDir, segments[1]));
                    response.ContentLength64 = file.Length;
                    using (var stream = file.OpenRead())
                    {
                        stream.CopyTo(response.OutputStream);
                    }
                }
                else
                {
                    response.StatusCode = 404;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                response.StatusCode = 500;
            }
            finally
            {
                Console.WriteLine($"{request.HttpMethod} {request.Url.AbsolutePath} -> {response.StatusCode}");
                response.Close();
            }
        }

        /// <summary>
        /// The newest package file of the product whose version is at least the asked one: zip or
        /// ps1 when the installer is to be avoided, otherwise an installer (msi, exe) where one
        /// exists. Null when none fits.
        /// </summary>
        private static string Locate(Download download)
        {
            var asked = download.Version == null ? null : new SamVer(download.Version);
            var fitting = catalog.Files.Keys
                .Where(name => name.Substring(0, name.IndexOf('-')) == download.ProductCode && VersionOf(name) >= asked)
                .ToList();
            var candidates = fitting.Where(name => name.EndsWith(".msi") || name.EndsWith(".exe")).ToList();
            if (download.AvoidInstaller || candidates.Count == 0)
            {
                candidates = fitting.Where(name => name.EndsWith(".zip") || name.EndsWith(".ps1")).ToList();
            }
            return candidates.OrderByDescending(VersionOf).FirstOrDefault();
        }

        private static SamVer VersionOf(string fileName)
        {
            var withoutFormat = Path.GetFileNameWithoutExtension(fileName);
            return new SamVer(withoutFormat.Substring(withoutFormat.IndexOf('-') + 1));
        }

        private static void SendJson(HttpListenerResponse response, object answer)
        {
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            response.ContentType = "application/json";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
