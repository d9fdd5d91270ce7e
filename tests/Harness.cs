/*
 * Starts the Logic server from a fresh copy of the run folder for each test, optionally with
 * Python bus stubs, and connects to it as the editor on port 10000. Messages both ways are framed
 * as a 4-byte length followed by a UTF-8 body; a background reader appends each incoming frame to
 * a shared list that WaitFor searches and takes from. The constructor runs its steps in a fixed
 * order: dispose the previous instance, copy the folder, edit settings, start the bus stub, run
 * the hook, launch the server, connect, then start the reader. Console output of every process
 * goes into StringBuilders that are locked on themselves. Tests run one at a time because every
 * instance uses the same fixed ports and the static last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the Logic server from a copy of the run folder, as the README does, and talks to it as the editor.
public class LogicServer : IDisposable
{
    /// <summary>
    /// FindRoot runs once per test process, and every instance copies from this folder.
    /// </summary>
    public static readonly string Root = FindRoot();
    /// <summary>
    /// A new folder for each instance, so each server starts from an untouched run/ copy and
    /// Dispose can delete the whole folder.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "logic-" + Guid.NewGuid().ToString("N"));
    readonly Process server;
    /// <summary>
    /// Server stdout and stderr are interleaved here; it is locked because the process events
    /// append on other threads.
    /// </summary>
    readonly StringBuilder output = new StringBuilder();
    readonly List<Process> stubs = new List<Process>();
    /// <summary>
    /// Set only by the constructor's connect loop; it stays null until the server accepts the
    /// connection.
    /// </summary>
    TcpClient client;
    /// <summary>
    /// Frames read but not yet taken by WaitFor; guarded by its own lock and pulsed after each add.
    /// </summary>
    readonly List<string> received = new List<string>();

    // The EVE bus stand-in (stubs/eden_server.py) when started with eve: true; EdenOut is what it prints.
    public Process Eden;
    /// <summary>
    /// A second Dispose of this instance is harmless, because each step in Dispose swallows its own
    /// exception.
    /// </summary>
    static LogicServer last;
    public readonly StringBuilder EdenOut = new StringBuilder();

    /// <summary>
    /// The settings, the bus stub and beforeStart all run before the server is launched, so a hook
    /// can still change files in Dir, as the SQLite tests do when they delete stores.
    /// </summary>
    public LogicServer(Dictionary<string, string> settings = null, Action<LogicServer> beforeStart = null, bool eve = false, string edenArgs = "", Dictionary<string, string> env = null)
    {
        // tests run one at a time: a server that a failed test left running goes first
        if (last != null) last.Dispose();
        last = this;
        CopyDir(Path.Combine(Root, "run"), Dir);
        if (settings != null) SetSettings(settings);
        if (eve) Eden = StartStub("eden_server.py", "--port 18000 " + edenArgs, EdenOut);
        if (beforeStart != null) beforeStart(this);
        server = Start("mono", "Logic.exe", Dir, output, env);
        // Retries every 100 ms. It gives up after about 200 attempts, or at once if the server
        // process has exited, and puts the console output into the exception.
        for (int i = 0; client == null; i++)
        {
            try { client = new TcpClient("127.0.0.1", 10000); }
            catch (SocketException) { if (i > 200 || server.HasExited) throw new Exception("server did not start: " + Output); Thread.Sleep(100); }
        }
        // A background thread, so it does not keep the test process alive; it ends when the socket
        // closes.
        new Thread(ReadFrames) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Trailing '/' is trimmed so that GetDirectoryName moves up one folder instead of only
    /// removing the slash.
    /// </summary>
    static string FindRoot()
    {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "run", "Logic.exe"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
        return d;
    }

    /// <summary>
    /// File.Copy does not overwrite here, which works because the target is always a new Guid-named
    /// folder.
    /// </summary>
    static void CopyDir(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
        foreach (string d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
    }

    public static Process Start(string file, string args, string dir, StringBuilder sink, Dictionary<string, string> env = null)
    {
        // Stdin is redirected so that EdenSays can write to a stub; both output streams go into
        // the same sink.
        var p = new Process { StartInfo = new ProcessStartInfo(file, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true } };
        // These entries override or add to the inherited environment, for example LC_ALL in the
        // locale test.
        foreach (var kv in env ?? new Dictionary<string, string>()) p.StartInfo.EnvironmentVariables[kv.Key] = kv.Value;
        p.OutputDataReceived += (s, e) => { lock (sink) sink.AppendLine(e.Data); };
        p.ErrorDataReceived += (s, e) => { lock (sink) sink.AppendLine(e.Data); };
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    // A stand-in from stubs/, stopped with the server.
    public Process StartStub(string script, string args, StringBuilder sink)
    {
        // With -u, Python does not buffer its output, so printed lines reach the sink while
        // EdenShows is polling.
        Process p = Start("python3", "-u " + Path.Combine(Root, "stubs", script) + " " + args, Dir, sink);
        // Kept so that Dispose kills each stub along with the server.
        stubs.Add(p);
        return p;
    }

    public void SetSettings(Dictionary<string, string> settings)
    {
        string file = Path.Combine(Dir, "Logic.exe.config");
        var doc = new XmlDocument();
        doc.Load(file);
        foreach (var kv in settings)
        {
            // Each key must already exist as an add element under appSettings; for a missing key
            // node is null and SetAttribute throws.
            var node = (XmlElement)doc.SelectSingleNode("/configuration/appSettings/add[@key='" + kv.Key + "']");
            node.SetAttribute("value", kv.Value);
        }
        doc.Save(file);
    }

    // A line typed into the bus stand-in, e.g. "set 12 1".
    public void EdenSays(string line)
    {
        // Requires eve: true, because otherwise Eden is null. The flush sends the line to the stub
        // immediately.
        Eden.StandardInput.WriteLine(line);
        Eden.StandardInput.Flush();
    }

    public bool EdenShows(string text, int timeoutMs = 20000)
    {
        DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
        // Matches against everything printed so far, so text printed before the call also counts.
        while (!EdenText.Contains(text)) { if (DateTime.Now > end) return false; Thread.Sleep(50); }
        return true;
    }

    public string Output { get { lock (output) return output.ToString(); } }

    // what the bus stand-in has printed so far (its reader threads keep appending)
    public string EdenText { get { lock (EdenOut) return EdenOut.ToString(); } }

    /// <summary>
    /// Reads a length in the host's BitConverter byte order, then exactly that many body bytes. Any
    /// exception, including EndOfStreamException when the socket closes, silently ends the loop.
    /// </summary>
    void ReadFrames()
    {
        try
        {
            var stream = client.GetStream();
            var len = new byte[4];
            while (true)
            {
                ReadAll(stream, len);
                var body = new byte[BitConverter.ToInt32(len, 0)];
                ReadAll(stream, body);
                lock (received) { received.Add(Encoding.UTF8.GetString(body)); Monitor.PulseAll(received); }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Read may return fewer bytes than asked for, so the loop continues until the buffer is full;
    /// a return of 0 means the peer closed.
    /// </summary>
    static void ReadAll(Stream s, byte[] buf)
    {
        for (int n = 0; n < buf.Length;)
        {
            int r = s.Read(buf, n, buf.Length - n);
            if (r == 0) throw new EndOfStreamException();
            n += r;
        }
    }

    public void Send(string request)
    {
        // Uses the same framing as ReadFrames, with a newline appended. The 50 ms pause after
        // writing spaces consecutive requests apart.
        byte[] body = Encoding.UTF8.GetBytes(request + "\n");
        var stream = client.GetStream();
        stream.Write(BitConverter.GetBytes(body.Length), 0, 4);
        stream.Write(body, 0, body.Length);
        Thread.Sleep(50);
    }

    // Takes the first message received (and not yet taken) that starts with prefix and contains every text given.
    public string WaitFor(string prefix, params string[] contains)
    {
        return WaitFor(20000, prefix, contains);
    }

    /// <summary>
    /// Monitor.Wait releases the lock until the reader pulses or the remaining time runs out, and
    /// the whole list is rescanned on every wake. A taken message is removed, so a second call with
    /// the same prefix gets the next one. Returns null on timeout.
    /// </summary>
    public string WaitFor(int timeoutMs, string prefix, params string[] contains)
    {
        DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
        lock (received)
        {
            while (true)
            {
                string m = received.FirstOrDefault(x => x.StartsWith(prefix) && contains.All(x.Contains));
                if (m != null) { received.Remove(m); return m; }
                // The remaining time is recomputed on every pass, so the total wait stays within
                // timeoutMs however often the thread is woken.
                int left = (int)(end - DateTime.Now).TotalMilliseconds;
                if (left <= 0) return null;
                Monitor.Wait(received, left);
            }
        }
    }

    /// <summary>
    /// Drops frames received so far, so that a later WaitFor cannot match a stale push.
    /// </summary>
    public void Clear()
    {
        lock (received) received.Clear();
    }

    // Waits until the server's console shows text.
    public bool OutputShows(string text, int timeoutMs = 20000)
    {
        DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
        while (!Output.Contains(text)) { if (DateTime.Now > end) return false; Thread.Sleep(50); }
        return true;
    }

    // One component of an editor logic, as the editor sends it: connectors <uid>.I1.., <uid>.O1..; wires "A.O1>B.I1".
    public static string Comp(string uid, string cls, int ins, int outs, params string[] wires)
    {
        var sb = new StringBuilder("<Component UID=\"" + uid + "\" ORIGINALUID=\"" + cls + "\" PLUGINUID=\"Logic Components\" TYPE=\"\" VERSION=\"\" X=\"0\" Y=\"0\" SETUPVIEW=\"False\" PARAMETER=\"\"><INPUTS>");
        for (int i = 1; i <= ins; i++) sb.Append("<C X=\"0\" Y=\"0\" NAME=\"IN" + i + "\" UID=\"" + uid + ".I" + i + "\"/>");
        sb.Append("</INPUTS><OUTPUTS>");
        for (int i = 1; i <= outs; i++) sb.Append("<C X=\"0\" Y=\"0\" NAME=\"OUT" + i + "\" UID=\"" + uid + ".O" + i + "\"/>");
        sb.Append("</OUTPUTS><CONNECTIONS>");
        foreach (string w in wires)
        {
            string[] p = w.Split('>');
            sb.Append("<C COMPONENTSTART=\"" + p[0].Split('.')[0] + "\" CONNECTORSTART=\"" + p[0] + "\" COMPONENTSTOP=\"" + p[1].Split('.')[0] + "\" CONNECTORSTOP=\"" + p[1] + "\"/>");
        }
        return sb.Append("</CONNECTIONS></Component>").ToString();
    }

    // UPDATE LOGIC with these components, then START LOGIC.
    public void StartLogic(params string[] components)
    {
        Send("<<UPDATE LOGIC>>" + string.Concat(components));
        Send("<<START LOGIC>>");
    }

    // The editor's configuration of a component in the logic (UPDATE COMPONENT with info).
    public void Info(string uid, string info)
    {
        Send("<<UPDATE COMPONENT>><c uid=\"" + uid + "\" info=\"" + System.Security.SecurityElement.Escape(info) + "\"/>");
    }

    public void Config(string uid, string update, string originalUID = "")
    {
        Send("<<UPDATE PLUGIN CONFIG>><c uid=\"" + uid + "\" originalUID=\"" + originalUID + "\" setupView=\"false\" update=\"" + System.Security.SecurityElement.Escape(update) + "\"/>");
    }

    /// <summary>
    /// The condition is checked before the first sleep, so one that is already true returns at
    /// once; after that it is polled every 100 ms.
    /// </summary>
    public static bool Until(Func<bool> done, int seconds = 20)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!done()) { if (DateTime.Now > end) return false; Thread.Sleep(100); }
        return true;
    }

    // waits until the server has made the component (e.g. the EVE component of the last bus parameter)
    public void WaitForComponent(string uid)
    {
        // Each attempt sends its own request and takes its answer. The result of Until is ignored,
        // so a component that never appears only costs the timeout.
        Until(() => { Send("<<GET COMPONENTS>>"); return WaitFor("<<GET COMPONENTS>>").Contains("UID=\"" + uid + "\""); });
    }

    // GET INFO / GET DATA of a plug-in base, without the function's prefix
    public string GetInfo(string uid)
    {
        Send("<<GET INFO>><c uid=\"" + uid + "\"/>");
        return WaitFor("<<GET INFO>>").Substring("<<GET INFO>>".Length);
    }

    public string GetData(string uid, string parameters, int timeoutMs = 20000)
    {
        // Parameters such as "15|start|5" pass through unchanged; quotes or angle brackets are
        // escaped for the XML attribute.
        Send("<<GET DATA>><c uid=\"" + uid + "\" parameters=\"" + System.Security.SecurityElement.Escape(parameters) + "\"/>");
        return WaitFor(timeoutMs, "<<GET DATA>>").Substring("<<GET DATA>>".Length);
    }

    // uid of the first component with this ORIGINALUID in a GET COMPONENTS answer.
    public string PaletteUid(string originalUID)
    {
        Send("<<GET COMPONENTS>>");
        var doc = new XmlDocument();
        doc.LoadXml(WaitFor("<<GET COMPONENTS>>").Substring("<<GET COMPONENTS>>".Length));
        // Throws NullReferenceException if no component has that ORIGINALUID.
        return ((XmlElement)doc.SelectSingleNode("//Component[@ORIGINALUID='" + originalUID + "']")).GetAttribute("UID");
    }

    // An attribute of the component in a pushed message.
    public static string Attr(string message, string attribute)
    {
        var doc = new XmlDocument();
        // The XML starts after the first ">>", which closes the function prefix, for example
        // <<UPDATE COMPONENT>><Component .../>.
        doc.LoadXml(message.Substring(message.IndexOf(">>") + 2));
        return ((XmlElement)doc.SelectSingleNode("//Component")).GetAttribute(attribute);
    }

    public void Dispose()
    {
        // Each step is guarded on its own, so a failed close or an already exited process does not
        // stop the rest. The folder is deleted last, after the processes are killed and waited on
        // for up to 5 s each.
        try { client.Close(); } catch (Exception) { }
        foreach (Process p in stubs.Concat(new[] { server })) { try { p.Kill(); p.WaitForExit(5000); } catch (Exception) { } }
        try { Directory.Delete(Dir, true); } catch (Exception) { }
    }
}
