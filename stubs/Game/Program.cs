// Stand-in for the game's launcher: it plays the game host's part. One machine per player, each in its own
// AssemblyLoadContext with its own Stubs.dll and Desfibrilator.dll; named messages carried between them;
// simulated time in lockstep 20 ms frames; commands read from stdin (see ../shared/DESIGN.md, "Commands").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

public sealed class Session
{
    // Words each command takes, its name included; an unknown name is an unknown command.
    static readonly Dictionary<string, string> Usage = new()
    {
        ["join"] = "join", ["leave"] = "leave N", ["land"] = "land", ["orbit"] = "orbit", ["buy"] = "buy N",
        ["pocket"] = "pocket N", ["die"] = "die N", ["aim"] = "aim N M|none", ["press"] = "press N",
        ["release"] = "release N", ["speak"] = "speak N S", ["set"] = "set N SECTION KEY VALUE",
        ["wait"] = "wait S", ["status"] = "status",
    };

    readonly Action<string> output;
    readonly SortedDictionary<ulong, Instance> machines = new();
    readonly List<string[]> world = new();
    readonly List<(string Name, ulong From, ulong To, byte[] Data)> sent = new();
    readonly Instance host;
    ulong nextId = 1;

    public Session(Action<string> output)
    {
        this.output = output;
        machines.Add(0, host = new Instance(this, "host", 0));
    }

    public static void Main()
    {
        var session = new Session(Console.WriteLine);
        for (string line; (line = Console.In.ReadLine()) != null;) session.Execute(line);
    }

    public void Execute(string line)
    {
        string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0 || w[0].StartsWith('#')) return;
        string error = !Usage.TryGetValue(w[0], out string usage) ? $"unknown command '{w[0]}'"
            : w.Length != usage.Split(' ').Length ? $"usage: {usage}"
            : w[0] switch
            {
                "join" => Join(),
                "leave" => Leave(w),
                "land" or "orbit" => World(w),
                "aim" => Player(w[1], out _) ?? (w[2] == "none" ? null : Player(w[2], out _, false)) ?? World(w),
                "buy" or "pocket" or "die" => Player(w[1], out _) ?? World(w),
                "wait" => Wait(w[1]),
                "status" => Status(),
                _ => Player(w[1], out ulong id) ?? machines[id].Command(w), // press, release, speak, set
            };
        if (error != null) output("error: " + error);
        Deliver(); // messages sent while a command was applied
    }

    // A player id 0..3; unless `connected` is false, also one of a machine in the session.
    string Player(string word, out ulong id, bool connected = true)
    {
        id = 0;
        if (!int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) return $"bad number '{word}'";
        if (n < 0 || n > 3 || connected && !machines.ContainsKey((ulong)n)) return $"no player {n}";
        id = (ulong)n;
        return null;
    }

    // A world command: the host first (its error stops it), then every other machine; kept for later joiners.
    string World(string[] w)
    {
        string error = host.Command(w);
        if (error != null) return error;
        foreach (Instance m in machines.Values) if (m != host) m.Command(w);
        world.Add(w);
        return null;
    }

    string Join()
    {
        if (nextId > 3) return "no free player slot";
        ulong id = nextId++;
        var m = new Instance(this, "client" + id, id);
        foreach (string[] w in world) m.Command(w);
        machines.Add(id, m);
        string error = World(["join", id.ToString(CultureInfo.InvariantCulture)]);
        if (error != null) machines.Remove(id);
        else m.Import(host.Export());
        return error;
    }

    string Leave(string[] w)
    {
        string error = Player(w[1], out ulong id) ?? (id == 0 ? "player 0 is the host" : null) ?? World(w);
        if (error == null) machines.Remove(id); // what it was sent is dropped: Deliver skips a missing receiver
        return error;
    }

    string Wait(string word)
    {
        if (!double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out double s) || !(s >= 0 && s <= 1e6))
            return $"bad number '{word}'";
        for (long step = (long)Math.Round(s / 0.02); step > 0; step--)
        {
            foreach (Instance m in machines.Values) m.Frame();
            Deliver();
        }
        return null;
    }

    string Status()
    {
        foreach (Instance m in machines.Values) m.Command(["status"]);
        return null;
    }

    // Hands every message sent since the last time to its receiver, in send order.
    void Deliver()
    {
        var batch = sent.ToArray();
        sent.Clear();
        foreach (var (name, from, to, data) in batch)
            if (machines.TryGetValue(to, out Instance m)) m.Receive(name, from, data);
    }

    // One game instance: its own load context, reached only through the static class Machine of its Stubs.dll.
    sealed class Instance
    {
        public readonly Func<string[], string> Command;
        public readonly Action Frame;
        public readonly Action<string, ulong, byte[]> Receive;
        public readonly Func<string> Export;
        public readonly Action<string> Import;

        public Instance(Session session, string name, ulong id)
        {
            var context = new Context(name);
            Type type = context.LoadFromAssemblyName(new AssemblyName("Stubs")).GetType("Machine", true);
            T Get<T>(string method) where T : Delegate => (T)Delegate.CreateDelegate(typeof(T), type, method);
            Command = Get<Func<string[], string>>("Command");
            Frame = Get<Action>("Frame");
            Receive = Get<Action<string, ulong, byte[]>>("Receive");
            Export = Get<Func<string>>("Export");
            Import = Get<Action<string>>("Import");
            Get<Action<string, ulong, Action<string>, Action<string, ulong, byte[]>>>("Start")(name, id,
                line => session.output($"[{name}] {line}"),
                (message, to, data) => session.sent.Add((message, id, to, (byte[])data.Clone())));
            Get<Action<Assembly>>("Load")(context.LoadFromAssemblyName(new AssemblyName("Desfibrilator")));
        }
    }

    // Loads Stubs.dll and Desfibrilator.dll from the launcher's folder; everything else is the default context's.
    sealed class Context(string name) : AssemblyLoadContext(name)
    {
        static readonly string Folder = Path.GetDirectoryName(typeof(Session).Assembly.Location);

        protected override Assembly Load(AssemblyName assembly) => assembly.Name is "Stubs" or "Desfibrilator"
            ? LoadFromAssemblyPath(Path.Combine(Folder, assembly.Name + ".dll")) : null;
    }
}
