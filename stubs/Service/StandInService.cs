// Service: a stand-in for the game's server, that is the soundset web service and the
// online-player service. The server is not rebuilt: this plain stand-in only lets the project's
// code run. On 127.0.0.1 and a given port, GET serves the files of a data folder (in .xml files
// "$ROOT" becomes this service's own base URL), sign-in always refuses and never issues a key or
// a token, and the websocket /ws-online-player/websocket passes text messages to and from the
// connected players.

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using WebSocketSharp;
using WebSocketSharp.Server;

public class StandInService
{
    public const string PlayerPath = "/ws-online-player/websocket";

    // Auth.AUTH_URL and Auth.VERIFY_EDITOR_KEY_URL, without their trailing slash.
    static readonly string[] SignInPaths = { "/account/get-key", "/account/verify-key" };

    const string SignInRefusal = "<Response><Error>Sign-in is not available on this service.</Error></Response>";

    readonly string dataFolder;
    readonly HttpServer server;
    readonly List<string> received = new List<string>();

    public string BaseUrl { get; private set; }

    public StandInService(string dataFolder, int port)
    {
        this.dataFolder = Path.GetFullPath(dataFolder);
        BaseUrl = "http://127.0.0.1:" + port + "/";

        server = new HttpServer(IPAddress.Loopback, port);
        server.OnGet += (sender, e) => Answer(e, true);
        server.OnPost += (sender, e) => Answer(e, false);
        server.AddWebSocketService<PlayerSession>(PlayerPath, session => session.Service = this);
    }

    public void Start()
    {
        server.Start();
    }

    public void Stop()
    {
        server.Stop();
    }

    // Sends one text message to every connected player.
    public void Send(string message)
    {
        server.WebSocketServices[PlayerPath].Sessions.Broadcast(message);
    }

    public int PlayerCount
    {
        get { return server.WebSocketServices[PlayerPath].Sessions.Count; }
    }

    // Every message the players have sent, oldest first.
    public string[] Received
    {
        get
        {
            lock (received)
            {
                return received.ToArray();
            }
        }
    }

    void OnPlayerMessage(string message)
    {
        lock (received)
        {
            received.Add(message);
        }
        Console.WriteLine(message);
    }

    void Answer(HttpRequestEventArgs e, bool isGet)
    {
        // The query string is not part of the path, so it plays no part in the answer.
        string path = Uri.UnescapeDataString(e.Request.Url.AbsolutePath);

        if (Array.IndexOf(SignInPaths, path.TrimEnd('/')) >= 0)
        {
            // Status 200: the player reads the Error element only from an answer without an HTTP error.
            Write(e.Response, 200, "text/xml; charset=utf-8", Encoding.UTF8.GetBytes(SignInRefusal));
            return;
        }

        string file = isGet ? FindFile(path) : null;
        if (file == null)
        {
            Write(e.Response, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Not found"));
            return;
        }

        if (Path.GetExtension(file) == ".xml")
        {
            string text = File.ReadAllText(file).Replace("$ROOT", BaseUrl);
            Write(e.Response, 200, "text/xml; charset=utf-8", Encoding.UTF8.GetBytes(text));
        }
        else if (Path.GetExtension(file) == ".wav")
        {
            Write(e.Response, 200, "audio/wav", File.ReadAllBytes(file));
        }
        else
        {
            Write(e.Response, 200, "application/octet-stream", File.ReadAllBytes(file));
        }
    }

    // The file of the data folder that a request path names, a path ending in "/" naming that
    // folder's index.xml; null when there is no such file inside the data folder.
    string FindFile(string path)
    {
        string relative = path.TrimStart('/');
        if (path.EndsWith("/"))
        {
            relative += "index.xml";
        }

        string file = Path.GetFullPath(Path.Combine(dataFolder, relative));
        if (!file.StartsWith(dataFolder + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
        {
            return null;
        }
        return file;
    }

    static void Write(WebSocketSharp.Net.HttpListenerResponse response, int status, string contentType, byte[] body)
    {
        response.StatusCode = status;
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
        response.Close();
    }

    // One connected player of the online-player websocket.
    class PlayerSession : WebSocketBehavior
    {
        public StandInService Service;

        protected override void OnMessage(MessageEventArgs e)
        {
            Service.OnPlayerMessage(e.Data);
        }
    }

    // Service.exe PORT [DATA_FOLDER]: prints the base URL, then sends each line of standard input
    // to the connected players. The data folder defaults to the "data" folder beside the program.
    public static void Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: Service.exe PORT [DATA_FOLDER]");
            Environment.Exit(2);
        }

        int port = int.Parse(args[0]);
        string data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

        StandInService service = new StandInService(data, port);
        service.Start();
        Console.WriteLine(service.BaseUrl);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            service.Send(line);
        }

        // With standard input at its end, the service goes on serving until the process is ended.
        Thread.Sleep(Timeout.Infinite);
    }
}
