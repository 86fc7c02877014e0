/*
 * Starts the Bridge executable as a child process on a free loopback port and waits for its health
 * endpoint to answer. It then reads the access token the Bridge wrote into its data folder and
 * attaches it to every later request. Get, Post and Session all go through Send, which turns a
 * refused connection into status 0 so the startup poll can keep retrying. Standard output and
 * error are merged into Out, and Dispose kills the whole process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace DALLELIA.Tests;

/// <summary>The Bridge as its own process, with the README's arguments, driven over HTTP.</summary>
sealed class BridgeProc : IDisposable
{
    readonly Process _p;
    public readonly HttpClient Http;
    public string Data { get; }
    public string Token { get; }
    /// <summary>
    /// Both output handlers run on their own threads, so every append and every reader locks this
    /// builder.
    /// </summary>
    public readonly StringBuilder Out = new();

    public BridgeProc(params string[] args) : this(null, args) { }

    /// <summary>With env, no --data: the Bridge's default data folder under env's XDG_DATA_HOME.</summary>
    public BridgeProc(Dictionary<string, string>? env, params string[] args)
    {
        int port = Util.FreePort();
        // Without env, a fresh temp folder is passed as --data. With env, the folder is only
        // predicted from XDG_DATA_HOME, so env must contain that key.
        Data = env == null ? Util.TempDir() : Path.Combine(env["XDG_DATA_HOME"], "dallelia-hn212");
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "DALLELIA.HN212.Bridge"))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (k, v) in env ?? []) psi.Environment[k] = v;
        string[] data = env == null ? ["--data", Data] : [];
        foreach (var a in new[] { "--port", port.ToString() }.Concat(data).Concat(args)) psi.ArgumentList.Add(a);
        _p = Process.Start(psi)!;
        _p.OutputDataReceived += (_, e) => { lock (Out) Out.AppendLine(e.Data); };
        _p.ErrorDataReceived += (_, e) => { lock (Out) Out.AppendLine(e.Data); };
        _p.BeginOutputReadLine(); _p.BeginErrorReadLine();
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(90) };
        // The health poll runs before the token header is added, and the token file is read only
        // after the Bridge answers.
        Util.WaitFor(() => Get("v1/health").Code == HttpStatusCode.OK, 30);
        Token = File.ReadAllText(Path.Combine(Data, "bridge.token")).Trim();
        Http.DefaultRequestHeaders.Add("x-dallelia-token", Token);
    }

    public (HttpStatusCode Code, JsonNode? Json) Get(string path) => Send(HttpMethod.Get, path, null);
    public (HttpStatusCode Code, JsonNode? Json) Post(string path, string json = "{}") => Send(HttpMethod.Post, path, json);

    (HttpStatusCode, JsonNode?) Send(HttpMethod m, string path, string? json)
    {
        try
        {
            using var req = new HttpRequestMessage(m, path);
            if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using var r = Http.Send(req);
            var body = r.Content.ReadAsStringAsync().Result;
            // Only a body starting with '{' is parsed; arrays, plain text or empty bodies give a
            // null Json alongside the real status.
            return (r.StatusCode, body.StartsWith('{') ? JsonNode.Parse(body) : null);
        }
        catch (HttpRequestException) { return (0, null); }
    }

    public string Session() => Post("v1/session/start").Json!["session"]!.ToString();

    public void Dispose() { try { _p.Kill(true); _p.WaitForExit(5000); } catch { } }
}
