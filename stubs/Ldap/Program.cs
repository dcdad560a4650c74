// Stand-in Active Directory (test double): a small LDAP v3 server (bind, search, unbind) over entries from an LDIF file.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

var db = Ldap.Load(args[1]);
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine("LISTENING " + ((IPEndPoint)listener.LocalEndpoint).Port);
Console.Out.Flush();
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new Ldap(db).Serve(client)) { IsBackground = true }.Start();
}

class Entry
{
    public string Dn;
    public Dictionary<string, List<string>> A = new(StringComparer.OrdinalIgnoreCase);
}

class Ber
{
    public int Tag;
    public byte[] V;
    public List<Ber> Kids = new();
    public string Str => Encoding.UTF8.GetString(V);
    public int Int => V.Skip(1).Aggregate((int)(sbyte)V[0], (n, b) => n << 8 | b);
}

class Ldap(List<Entry> db)
{
    const StringComparison IC = StringComparison.OrdinalIgnoreCase;
    bool bound;

    /// <summary>Reads an LDIF file: entries separated by blank lines, "name: value" or "name:: base64", folded lines.</summary>
    public static List<Entry> Load(string path)
    {
        var db = new List<Entry>();
        Entry e = null;
        foreach (var line in Regex.Replace(File.ReadAllText(path), @"\r?\n ", "").Split('\n').Select(l => l.TrimEnd('\r')))
        {
            if (line == "") { e = null; continue; }
            if (line[0] == '#') continue;
            int i = line.IndexOf(':');
            var v = line[(i + 1)..];
            v = v.StartsWith(':') ? Encoding.UTF8.GetString(Convert.FromBase64String(v[1..].Trim())) : v.TrimStart();
            if (e == null) db.Add(e = new Entry { Dn = v });
            else (e.A.TryGetValue(line[..i], out var l) ? l : e.A[line[..i]] = new()).Add(v);
        }
        return db;
    }

    static Ber Read(Stream s)
    {
        int tag = s.ReadByte(), len = s.ReadByte();
        if (tag < 0 || len < 0) return null;
        if (len > 0x7f) len = Enumerable.Range(0, len & 0x7f).Aggregate(0, (n, _) => n << 8 | s.ReadByte());
        var b = new Ber { Tag = tag, V = new byte[len] };
        s.ReadExactly(b.V);
        for (var m = new MemoryStream(b.V); (tag & 0x20) != 0 && m.Position < len;) b.Kids.Add(Read(m));
        return b;
    }

    static byte[] T(int tag, params IEnumerable<byte[]> parts)
    {
        var c = parts.SelectMany(p => p).ToArray();
        var len = new List<byte>();
        for (int n = c.Length; n > 0; n >>= 8) len.Insert(0, (byte)n);
        if (c.Length < 0x80) len = [(byte)c.Length];
        else len.Insert(0, (byte)(0x80 | len.Count));
        return [(byte)tag, .. len, .. c];
    }

    static byte[] S(string s) => T(4, Encoding.UTF8.GetBytes(s));

    static byte[] I(int tag, int v)
    {
        var b = BitConverter.GetBytes(v).Reverse().ToList();
        while (b.Count > 1 && (b[0] == 0 && b[1] < 0x80 || b[0] == 0xff && b[1] >= 0x80)) b.RemoveAt(0);
        return T(tag, b.ToArray());
    }

    static byte[] Msg(int id, byte[] op) => T(0x30, I(2, id), op);
    static byte[] Result(int id, int op, int code, string text = "") => Msg(id, T(op, I(10, code), S(""), S(text)));

    public void Serve(TcpClient client)
    {
        using var s = client.GetStream();
        try
        {
            for (Ber m; (m = Read(s)) != null;)
            {
                int id = m.Kids[0].Int;
                // A request other than bind, search or unbind gets no response in this stub, while
                // Active Directory answers every request, such as an add or a modify, with a
                // result message.
                var op = m.Kids[1];
                if (op.Tag == 0x42) continue; // unbind: the client closes the connection
                if (op.Tag == 0x60) s.Write(Bind(id, op.Kids[1].Str, op.Kids[2].Str));
                if (op.Tag == 0x63) Search(s, id, op);
            }
        }
        catch (IOException) { }
    }

    byte[] Bind(int id, string name, string password)
    {
        bound = false;
        if (name == "" && password == "") return Result(id, 0x61, 0);
        int k = name.IndexOf('\\');
        // The domain is a NetBIOS or DNS name; a ":port" the client connected with is not part of it.
        var domain = k < 0 ? null : name[..k].Split(':')[0];
        var nc = db.FirstOrDefault(e => Has(e, "nETBIOSName", domain) || Has(e, "dnsRoot", domain))?.A["nCName"][0];
        bound = nc != null && db.Any(e => Under(e.Dn, nc, 2) && Has(e, "sAMAccountName", name[(k + 1)..])
            && e.A.TryGetValue("userPassword", out var p) && p.Contains(password));
        return Result(id, 0x61, bound ? 0 : 49, bound ? "" : "Invalid credentials");
    }

    void Search(Stream s, int id, Ber op)
    {
        string b = op.Kids[0].Str;
        int scope = op.Kids[1].Int;
        // The search's size and time limits, its typesOnly flag and any request controls, such as
        // paged results, are ignored in this stub; Active Directory honours them.
        var attrs = op.Kids[7].Kids.Select(a => a.Str).ToList();
        IEnumerable<Entry> hits;
        if (b == "" && scope == 0) hits = [RootDse()];
        else if (!bound) { s.Write(Result(id, 0x65, 1, "A successful bind must be completed on the connection.")); return; }
        else if (b != "" && !db.Any(e => Under(e.Dn, b, 0))) { s.Write(Result(id, 0x65, 32, "No such object")); return; }
        else hits = db.Where(e => Under(e.Dn, b, scope));
        foreach (var e in hits.Where(e => Match(e, op.Kids[6])))
        {
            var found = e.A.Where(a => !a.Key.Equals("userPassword", IC) && (attrs.Count == 0 || attrs.Any(n => n == "*" || n == "+" || n.Equals(a.Key, IC))));
            s.Write(Msg(id, T(0x64, S(e.Dn), T(0x30, found.Select(a => T(0x30, S(a.Key), T(0x31, a.Value.Select(S))))))));
        }
        s.Write(Result(id, 0x65, 0));
    }

    Entry RootDse()
    {
        var r = new Entry { Dn = "" };
        r.A["objectClass"] = ["top"];
        r.A["supportedLDAPVersion"] = ["3"];
        r.A["defaultNamingContext"] = r.A["rootDomainNamingContext"] = [db[0].Dn];
        r.A["namingContexts"] = [db[0].Dn];
        var config = db.Select(e => Regex.Match(e.Dn, "CN=Configuration,.*", RegexOptions.IgnoreCase)).FirstOrDefault(m => m.Success)?.Value;
        if (config != null)
        {
            r.A["configurationNamingContext"] = [config];
            r.A["namingContexts"].Add(config);
        }
        return r;
    }

    static bool Has(Entry e, string name, string v) => e.A.TryGetValue(name, out var l) && l.Any(x => x.Equals(v, IC));

    /// <summary>
    /// Greater-or-equal, less-or-equal, approximate and extensible-match filters match no entry in
    /// this stub, while Active Directory evaluates them.
    /// </summary>
    static bool Match(Entry e, Ber f) => f.Tag switch
    {
        0xa0 => f.Kids.All(k => Match(e, k)),
        0xa1 => f.Kids.Any(k => Match(e, k)),
        0xa2 => !Match(e, f.Kids[0]),
        0xa3 => Has(e, f.Kids[0].Str, f.Kids[1].Str),
        // Every entry has an object class.
        0x87 => f.Str.Equals("objectClass", IC) || e.A.ContainsKey(f.Str),
        0xa4 => e.A.TryGetValue(f.Kids[0].Str, out var l) && l.Any(v => Regex.IsMatch(v,
            "^" + string.Concat(f.Kids[1].Kids.Select(k => (k.Tag == 0x80 ? "" : ".*") + Regex.Escape(k.Str) + (k.Tag == 0x82 ? "$" : ""))),
            RegexOptions.IgnoreCase | RegexOptions.Singleline)),
        _ => false
    };

    static string N(string dn) => Regex.Replace(dn, @"\s*,\s*", ",").ToLowerInvariant();

    /// <summary>Whether dn is in scope (0 base, 1 one level, 2 subtree) of base b; "" is the root of the tree.</summary>
    static bool Under(string dn, string b, int scope)
    {
        dn = N(dn);
        b = N(b);
        if (dn == b) return scope != 1;
        if (scope == 0 || b != "" && !dn.EndsWith("," + b)) return false;
        return scope == 2 || !(b == "" ? dn : dn[..^(b.Length + 1)]).Contains(',');
    }
}
