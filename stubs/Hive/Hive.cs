// Stand-in for a hive, the display device AlreTor streams to. It shows nothing: it announces
// itself, answers the stream requests on its HTTP and controller ports as a hive does, counts the
// screen and cursor datagrams that arrive and prints what happens. Run it under Mono on a loopback
// address; it runs until its standard input closes or Ctrl+C.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

class HiveStandIn
{
    const int HTTP_PORT = 80, CONTROLLER_PORT = 443, FRAME_PORT = 50007, CURSOR_PORT = 50009, DISCOVERY_PORT = 50010;
    static readonly TimeSpan SESSION_LIFETIME = TimeSpan.FromSeconds(8);

    static string address = "127.0.0.2", name, version = "2.0.6", code;
    static bool nuc, deny;

    // The session: who holds it, when it was last seen alive, and whether a controller
    // connection holds it open
    static readonly object sync = new object();
    static string holder;
    static DateTime lastSeen;
    static bool heldByConnection;
    static int sessionCounter;

    static int cursorCount, frameCount;
    static string lastCursorHeader = "", lastFrame = "";

    static void Main(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--address": address = args[++i]; break;
                case "--name": name = args[++i]; break;
                case "--version": version = args[++i]; break;
                case "--code": code = args[++i]; break;
                case "--nuc": nuc = true; break;
                case "--deny": deny = true; break;
                default: Console.Error.WriteLine("unknown option " + args[i]); return;
            }
        }
        IPAddress ip = IPAddress.Parse(address);
        if (!IPAddress.IsLoopback(ip))
        {
            Console.Error.WriteLine("a hive stand-in runs on a loopback address only");
            return;
        }
        if (name == null) name = "Hive " + address;
        if (code == null)
        {
            const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            Random random = new Random();
            code = "";
            for (int i = 0; i < 4; i++) code += chars[random.Next(chars.Length)];
        }

        HttpListener http = new HttpListener();
        http.Prefixes.Add("http://" + address + ":" + HTTP_PORT + "/");
        http.Start();
        TcpListener controller = new TcpListener(ip, CONTROLLER_PORT);
        controller.Start();
        UdpClient frames = new UdpClient(new IPEndPoint(ip, FRAME_PORT));
        UdpClient cursor = new UdpClient(new IPEndPoint(ip, CURSOR_PORT));

        Console.WriteLine("Hive " + name + " at " + address + ", version " + version + (nuc ? ", nuc" : "") + (deny ? ", denying" : "") + ", pass code " + code);

        Run(delegate { Announce(ip); });
        Run(delegate { while (true) ServeHttp(http.GetContext()); });
        Run(delegate { while (true) { TcpClient client = controller.AcceptTcpClient(); Run(delegate { ServeController(client); }); } });
        Run(delegate { Receive(frames, false); });
        Run(delegate { Receive(cursor, true); });
        Run(ReportDatagrams);

        while (Console.In.ReadLine() != null)
        {
        }
        Environment.Exit(0);
    }

    static void Run(ThreadStart work)
    {
        Thread thread = new Thread(work);
        thread.IsBackground = true;
        thread.Start();
    }

    static void Announce(IPAddress ip)
    {
        Dictionary<string, object> hive = new Dictionary<string, object>();
        hive["name"] = name;
        hive["hive_version"] = version;
        hive["nuc"] = nuc;
        hive["code"] = code;
        byte[] datagram = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(hive));
        using (UdpClient sender = new UdpClient(new IPEndPoint(ip, 0)))
        {
            while (true)
            {
                sender.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, DISCOVERY_PORT));
                Thread.Sleep(2000);
            }
        }
    }

    // "1" grants the session, "-1" while another user holds a live one, "-2" when denying
    static string RequestSession(string user, bool byConnection)
    {
        lock (sync)
        {
            if (deny) return "-2";
            bool live = holder != null && (heldByConnection || DateTime.Now - lastSeen < SESSION_LIFETIME);
            if (live && holder != user) return "-1";
            holder = user;
            lastSeen = DateTime.Now;
            heldByConnection = byConnection;
            return "1";
        }
    }

    static void ServeHttp(HttpListenerContext context)
    {
        string answer = "";
        string path = context.Request.Url.AbsolutePath;
        if (path == "/startStream")
        {
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            Dictionary<string, string> fields = new Dictionary<string, string>();
            Console.WriteLine("startStream from " + context.Request.RemoteEndPoint + ":");
            foreach (string field in body.Split('&'))
            {
                string[] pair = field.Split(new char[] { '=' }, 2);
                fields[pair[0]] = pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : "";
                Console.WriteLine("  " + field);
            }
            string user;
            fields.TryGetValue("userloggedin", out user);
            answer = RequestSession(user ?? "", false);
            if (nuc)
            {
                Dictionary<string, string> reply = new Dictionary<string, string>();
                reply["return"] = answer;
                reply["sessionID"] = Interlocked.Increment(ref sessionCounter).ToString();
                answer = new JavaScriptSerializer().Serialize(reply);
            }
            Console.WriteLine("startStream answered " + answer);
        }
        else if (path == "/heartbeat")
        {
            lock (sync)
            {
                if (holder != null) lastSeen = DateTime.Now;
            }
            Console.WriteLine("heartbeat");
            answer = "1";
        }
        else if (path == "/exitStream")
        {
            lock (sync)
            {
                holder = null;
            }
            Console.WriteLine("exitStream, session " + context.Request.QueryString["sessionID"]);
            answer = "1";
        }
        else
        {
            context.Response.StatusCode = 404;
        }
        byte[] bytes = Encoding.ASCII.GetBytes(answer);
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    // One line of user info in, one answer line out; a granted session lasts while the
    // connection stays open
    static void ServeController(TcpClient client)
    {
        using (client)
        {
            NetworkStream stream = client.GetStream();
            StreamReader reader = new StreamReader(stream);
            string userInfo = reader.ReadLine();
            if (userInfo == null) return;
            Console.WriteLine("controller call: " + userInfo);
            object user;
            new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(userInfo).TryGetValue("userloggedin", out user);
            string answer = RequestSession((user ?? "").ToString(), true);
            Console.WriteLine("controller call answered " + answer);
            byte[] bytes = Encoding.ASCII.GetBytes(answer + "\n");
            stream.Write(bytes, 0, bytes.Length);
            if (answer != "1") return;
            try
            {
                while (reader.ReadLine() != null)
                {
                }
            }
            catch (IOException)
            {
            }
            lock (sync)
            {
                holder = null;
            }
            Console.WriteLine("controller call ended");
        }
    }

    static void Receive(UdpClient socket, bool isCursor)
    {
        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
        while (true)
        {
            byte[] datagram = socket.Receive(ref from);
            string text = Encoding.ASCII.GetString(datagram, 0, Math.Min(datagram.Length, 96));
            lock (sync)
            {
                if (isCursor)
                {
                    cursorCount++;
                    int end = text.IndexOf('&', text.IndexOf('&') + 1);
                    lastCursorHeader = end < 0 ? text : text.Substring(0, end + 1);
                }
                else
                {
                    frameCount++;
                    lastFrame = text;
                }
            }
        }
    }

    static void ReportDatagrams()
    {
        while (true)
        {
            Thread.Sleep(1000);
            lock (sync)
            {
                if (cursorCount + frameCount > 0)
                {
                    Console.WriteLine("last second: " + cursorCount + " cursor datagrams (" + lastCursorHeader + "), " +
                        frameCount + " frames (" + lastFrame + ")");
                }
                cursorCount = 0;
                frameCount = 0;
            }
        }
    }
}
