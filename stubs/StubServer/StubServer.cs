// Stand-in server for the platform's API and download host, which cannot be had here. It serves
// the files of one folder under /files/ (HEAD with their length, Range requests with 206 unless
// told to ignore them), the version index at /index and the update checks at /check?v= and
// /check_ac?v=, all worked out from the folder's release data, releases.txt (its format is in
// the README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public class StubServer
{
    private readonly HttpListener listener = new HttpListener();
    private readonly string folder;
    private readonly string baseUrl;

    /// <summary>False: HEAD answers carry no length.</summary>
    public bool HeadLength = true;

    /// <summary>False: Range headers are ignored and the whole file comes with 200.</summary>
    public bool Ranges = true;

    /// <summary>Each request as "METHOD path" and, for a ranged one, its range.</summary>
    public readonly List<string> Requests = new List<string>();

    public StubServer(string folder, int port)
    {
        this.folder = folder;
        baseUrl = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(baseUrl);
    }

    public static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: StubServer.exe <folder> <port> [--no-head-length] [--no-range]");
            return;
        }
        StubServer server = new StubServer(args[0], int.Parse(args[1]));
        server.HeadLength = !args.Contains("--no-head-length");
        server.Ranges = !args.Contains("--no-range");
        server.Start();
        Console.WriteLine("serving " + args[0] + " at " + server.baseUrl);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                Task.Run(() => Handle(context));
            }
        }) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        listener.Close();
    }

    private void Handle(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        string range = request.Headers["Range"];
        string line = request.HttpMethod + " " + request.Url.PathAndQuery + (range != null ? " " + range : "");
        lock (Requests) Requests.Add(line);
        Console.WriteLine(line);
        try
        {
            string path = request.Url.AbsolutePath;
            Dictionary<string, string[]> releases = ReadReleases(out List<string[]> patches);
            if (path == "/index")
            {
                WriteJson(response, Index(releases));
            }
            else if (path == "/check" || path == "/check_ac")
            {
                string kind = path == "/check" ? "client" : "ac";
                WriteJson(response, Check(request.QueryString["v"], releases.ContainsKey(kind) ? releases[kind] : null,
                    patches.Where(p => p[0] == kind + "_patch").ToList()));
            }
            else if (path.StartsWith("/files/") && File.Exists(Path.Combine(folder, path.Substring(7))))
            {
                ServeFile(request, response, Path.Combine(folder, path.Substring(7)), range);
            }
            else
            {
                response.StatusCode = 404;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
            response.StatusCode = 500;
        }
        try { response.Close(); } catch (Exception) { }
    }

    /// <summary>
    /// Reads releases.txt: one entry a line, its words split by white space; "#" starts a comment.
    /// Patch lines are kept in order apart from the others, which are keyed by their first word.
    /// </summary>
    private Dictionary<string, string[]> ReadReleases(out List<string[]> patches)
    {
        Dictionary<string, string[]> releases = new Dictionary<string, string[]>();
        patches = new List<string[]>();
        foreach (string raw in File.ReadAllLines(Path.Combine(folder, "releases.txt")))
        {
            string[] words = raw.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            if (words[0].EndsWith("_patch")) patches.Add(words);
            else releases[words[0]] = words;
        }
        return releases;
    }

    private string FileUrl(string name)
    {
        return baseUrl + "files/" + Uri.EscapeDataString(name);
    }

    private Dictionary<string, object> Index(Dictionary<string, string[]> releases)
    {
        Dictionary<string, object> index = new Dictionary<string, object>();
        if (releases.ContainsKey("client"))
        {
            index["version"] = releases["client"][1];
            index["download_url_cdn"] = FileUrl(releases["client"][2]);
        }
        if (releases.ContainsKey("ac")) index["download_url_ac_cdn"] = FileUrl(releases["ac"][2]);
        if (releases.ContainsKey("threads")) index["threads"] = int.Parse(releases["threads"][1]);
        if (releases.ContainsKey("runtime"))
        {
            index["runtime_download_url"] = new Dictionary<string, object>
            {
                { "VC_REDISTRIB_X86_URL", FileUrl(releases["runtime"][1]) },
                { "VC_REDISTRIB_X64_URL", FileUrl(releases["runtime"][1]) }
            };
        }
        return index;
    }

    /// <summary>
    /// No update when v is the latest; else the shortest chain of patches from v to the latest:
    /// one package is "incremental", several "multi_incremental"; with none, "full".
    /// </summary>
    private Dictionary<string, object> Check(string version, string[] latest, List<string[]> patches)
    {
        Dictionary<string, object> answer = new Dictionary<string, object>();
        answer["has_update"] = version != latest[1];
        answer["current_version"] = version;
        answer["latest_version"] = latest[1];
        if (version == latest[1]) return answer;

        Dictionary<string, string[]> reachedBy = new Dictionary<string, string[]> { { version, null } };
        Queue<string> queue = new Queue<string>(new[] { version });
        while (queue.Count > 0 && !reachedBy.ContainsKey(latest[1]))
        {
            string from = queue.Dequeue();
            foreach (string[] patch in patches.Where(p => p[1] == from && !reachedBy.ContainsKey(p[2])))
            {
                reachedBy[patch[2]] = patch;
                queue.Enqueue(patch[2]);
            }
        }

        List<string[]> chain = new List<string[]>();
        for (string v = latest[1]; reachedBy.ContainsKey(v) && reachedBy[v] != null; v = reachedBy[v][1])
        {
            chain.Insert(0, reachedBy[v]);
        }

        if (chain.Count == 0)
        {
            answer["update_type"] = "full";
            answer["download_url"] = FileUrl(latest[2]);
        }
        else if (chain.Count == 1)
        {
            answer["update_type"] = "incremental";
            answer["download_url"] = FileUrl(chain[0][3]);
        }
        else
        {
            answer["update_type"] = "multi_incremental";
            answer["incremental_updates"] = chain.Select(p => new Dictionary<string, object>
            {
                { "from_version", p[1] }, { "to_version", p[2] }, { "download_url", FileUrl(p[3]) }
            }).ToList();
        }
        return answer;
    }

    private static void WriteJson(HttpListenerResponse response, object value)
    {
        byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
    }

    private void ServeFile(HttpListenerRequest request, HttpListenerResponse response, string file, string range)
    {
        long length = new FileInfo(file).Length;
        long start = 0, end = length - 1;
        if (Ranges && range != null && range.StartsWith("bytes="))
        {
            string[] bounds = range.Substring(6).Split('-');
            // Only "bytes=start-" and "bytes=start-end" are read. A suffix range such as
            // bytes=-500 makes long.Parse throw, and this stub answers 500, whereas HTTP range
            // rules treat it as a request for the last 500 bytes.
            start = long.Parse(bounds[0]);
            if (bounds[1] != "") end = Math.Min(long.Parse(bounds[1]), length - 1);
            response.StatusCode = 206;
            response.AddHeader("Content-Range", $"bytes {start}-{end}/{length}");
        }
        response.AddHeader("Accept-Ranges", "bytes");
        if (request.HttpMethod == "HEAD")
        {
            if (HeadLength) response.ContentLength64 = length;
            return;
        }

        response.ContentLength64 = end - start + 1;
        using (FileStream stream = File.OpenRead(file))
        {
            stream.Seek(start, SeekOrigin.Begin);
            byte[] buffer = new byte[65536];
            long left = end - start + 1;
            while (left > 0)
            {
                int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                if (read <= 0) break;
                response.OutputStream.Write(buffer, 0, read);
                left -= read;
            }
        }
    }
}
