// Stands in for the product's ReqResp server: answers /SIMPLEREQUEST?RID=n and ?API=name requests
// from a JSON data file kept in memory, and serves plain files from a folder for other GET paths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReqRespDNClient;

namespace ReqRespServer
{
    class Program
    {
        // Request IDs the client code sends by number.
        enum ServerRequest : uint
        {
            ClientLogin = 30,
            LongRunningResult = 40,
            MonitorStatus = 202,
            InventoryReport = 232,
            GetStatID = 248,
            RecordStat = 249,
            GetStoredValue = 250,
            StoreValue = 251
        }

        class Pending { public uint rid; public string body; public int pollsLeft; }

        static JObject data;
        static string dataDir;
        static string fileDir;
        static uint nextAsyncID = 1;
        static readonly Dictionary<uint, Pending> pending = new Dictionary<uint, Pending>();
        static readonly Dictionary<string, uint> statIDs = new Dictionary<string, uint>();
        static readonly Dictionary<uint, List<string>> stats = new Dictionary<uint, List<string>>();

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: ReqRespServer.exe <port> <data.json> [<folder for plain files>]");
                return 1;
            }
            data = JObject.Parse(File.ReadAllText(args[1]));
            dataDir = Path.GetDirectoryName(Path.GetFullPath(args[1]));
            fileDir = args.Length > 2 ? Path.GetFullPath(args[2]) : null;

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(String.Format("http://127.0.0.1:{0}/", UInt16.Parse(args[0])));
            listener.Start();
            Console.WriteLine("ReqRespServer listening on http://127.0.0.1:{0}/", args[0]);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                string line;
                try
                {
                    if (ctx.Request.Url.AbsolutePath == "/SIMPLEREQUEST") line = Simple(ctx);
                    else if (ctx.Request.QueryString["API"] != null) line = Api(ctx);
                    else line = PlainFile(ctx);
                }
                catch (Exception e)
                {
                    line = String.Format("{0} -> exception {1}", ctx.Request.Url.PathAndQuery, e.Message);
                    try { Reply(ctx, 500, "text/plain", e.Message); } catch (Exception) { }
                }
                string sid = ctx.Request.Headers["APP_SESSIONID"];
                int firstLineEnd = line.IndexOf(Environment.NewLine);
                Console.WriteLine(sid == null ? line : line.Insert(firstLineEnd == -1 ? line.Length : firstLineEnd, "  SID=" + sid));
            }
        }

        static void Reply(HttpListenerContext ctx, int status, string contentType, string text)
        {
            Reply(ctx, status, contentType, Encoding.UTF8.GetBytes(text));
        }

        static void Reply(HttpListenerContext ctx, int status, string contentType, byte[] bytes)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        static string Short(string s)
        {
            s = Regex.Replace(s ?? "", @"\s+", " ").Trim();
            return s.Length > 90 ? s.Substring(0, 87) + "..." : s;
        }

        // ------------------------------------------------------------------ /SIMPLEREQUEST?RID=n
        static string Simple(HttpListenerContext ctx)
        {
            uint rid = 0;
            UInt32.TryParse(ctx.Request.QueryString["RID"], out rid);
            string body = new StreamReader(ctx.Request.InputStream, Encoding.Unicode).ReadToEnd();
            string outData = "";
            StringBuilder extra = new StringBuilder();
            Request.rrCode rc = Handle(rid, body, false, ref outData, extra);
            Reply(ctx, 200, "text/plain; charset=utf-8", String.Format("RC:{0}\n{1}", (uint)rc, outData));
            return String.Format("RID {0} {1} [{2}] -> {3} [{4}]{5}", rid, RequestName(rid), Short(body), rc, Short(outData), extra);
        }

        static string RequestName(uint rid)
        {
            return Enum.GetName(typeof(reqRespCollapsedCommand), rid) ?? Enum.GetName(typeof(Request.RequestCode), rid)
                ?? Enum.GetName(typeof(ServerRequest), rid) ?? "unknown";
        }

        static Request.rrCode Handle(uint rid, string body, bool bDeferred, ref string outData, StringBuilder extra)
        {
            JToken longRunning = data["longRunning"];
            if (!bDeferred && longRunning != null && longRunning.Values<uint>().Contains(rid))
            {
                uint asyncID = nextAsyncID++;
                pending[asyncID] = new Pending { rid = rid, body = body, pollsLeft = 1 };
                outData = String.Format("<ASYNCREQID>{0}</ASYNCREQID>", asyncID);
                return Request.rrCode.E_LONG_RUNNING_TXN;
            }
            if (Enum.IsDefined(typeof(reqRespCollapsedCommand), rid))
            {
                return Collapsed(((reqRespCollapsedCommand)rid).ToString(), body, ref outData, extra);
            }

            JObject mon, comp;
            string name;
            switch (rid)
            {
                case (uint)ServerRequest.ClientLogin:
                    outData = String.Format("<SID>{0}</SID>", Guid.NewGuid().ToString("N").ToUpper());
                    return Request.rrCode.S_SUCCESS;

                case (uint)ServerRequest.LongRunningResult:
                    Pending p;
                    uint asyncReqID = 0;
                    if (!UInt32.TryParse(Tag(body, "ASYNCREQID"), out asyncReqID) || !pending.TryGetValue(asyncReqID, out p))
                    {
                        return Request.rrCode.E_BAD_OR_MISSING_PARAMS;
                    }
                    if (p.pollsLeft-- > 0)
                    {
                        outData = String.Format("<ASYNCREQID>{0}</ASYNCREQID>", asyncReqID);
                        return Request.rrCode.E_LONG_RUNNING_TXN;
                    }
                    pending.Remove(asyncReqID);
                    extra.AppendFormat("  (result of RID {0} {1})", p.rid, RequestName(p.rid));
                    return Handle(p.rid, p.body, true, ref outData, extra);

                case (uint)ServerRequest.MonitorStatus:
                    XMLArchive arch = new XMLArchive(eXMLArchiveMode.xamREAD);
                    string oc = "", mt = "";
                    arch.SetXML(body);
                    arch.ReadFromArchive("OC", ref oc, "");
                    arch.ReadFromArchive("MT", ref mt, "");
                    string mty = Regex.Match(body, "<MTy t=\"[^\"]*\">([^<]*)</MTy>").Groups[1].Value;
                    mon = Computers().Where(c => String.Equals((string)c["name"], oc, StringComparison.OrdinalIgnoreCase))
                        .SelectMany(c => Monitors(c)).FirstOrDefault(m => (string)m["name"] == mt && (m["type"] == null || (string)m["type"] == mty));
                    extra.AppendFormat("  OC={0} MT={1} MTy={2}", oc, mt, mty);
                    if (mon == null) return Request.rrCode.E_REQUEST_FAILED;
                    eMonitorStatus status = (eMonitorStatus)Enum.Parse(typeof(eMonitorStatus), (string)mon["status"]);
                    outData = String.Format("<STAT>{0}</STAT>", (int)status);
                    return Request.rrCode.S_SUCCESS;

                case (uint)ServerRequest.InventoryReport:
                    try
                    {
                        extra.Append(Environment.NewLine).Append(JToken.Parse(body).ToString(Formatting.Indented));
                    }
                    catch (JsonException)
                    {
                        return Request.rrCode.E_MALFORMED_DATA;
                    }
                    return Request.rrCode.S_SUCCESS;

                case (uint)ServerRequest.GetStatID:
                    mon = Monitor(Tag(body, "MONID"));
                    name = Tag(body, "STATNAME");
                    if (mon == null || name == null) return Request.rrCode.E_BAD_OR_MISSING_PARAMS;
                    string key = (string)mon["id"] + "|" + name;
                    if (!statIDs.ContainsKey(key)) statIDs[key] = (uint)statIDs.Count + 1;
                    outData = statIDs[key].ToString();
                    return Request.rrCode.S_SUCCESS;

                case (uint)ServerRequest.RecordStat:
                    uint statID = 0;
                    if (!UInt32.TryParse(Tag(body, "STATID"), out statID) || !statIDs.ContainsValue(statID) || Tag(body, "VAL") == null)
                    {
                        return Request.rrCode.E_BAD_OR_MISSING_PARAMS;
                    }
                    if (!stats.ContainsKey(statID)) stats[statID] = new List<string>();
                    stats[statID].Add(Tag(body, "VAL"));
                    extra.AppendFormat("  stat {0} ({1}) now [{2}]", statID, statIDs.First(s => s.Value == statID).Key, String.Join(", ", stats[statID]));
                    return Request.rrCode.S_SUCCESS;

                case (uint)ServerRequest.GetStoredValue:
                case (uint)ServerRequest.StoreValue:
                    mon = Monitor(Tag(body, "MONID"));
                    name = Tag(body, "NAME");
                    if (mon == null || name == null) return Request.rrCode.E_BAD_OR_MISSING_PARAMS;
                    if (mon["values"] == null) mon["values"] = new JObject();
                    if (rid == (uint)ServerRequest.StoreValue) mon["values"][name] = Tag(body, "VAL") ?? "";
                    else outData = (string)mon["values"][name] ?? "";
                    return Request.rrCode.S_SUCCESS;

                case (uint)Request.RequestCode.rrSendMail:
                    extra.AppendFormat("{0}    mail to {1} from {2}: {3}{0}    {4}", Environment.NewLine,
                        Tag(body, "TO"), Tag(body, "FROM"), Tag(body, "SUBJECT"), Tag(body, "BODY"));
                    return Request.rrCode.S_SUCCESS;

                case (uint)Request.RequestCode.rrSetCustomInfo:
                    name = Tag(body, "NAME");
                    if (Tag(body, "TYPE") == "C" && name != null && Tag(body, "VAL") != null)
                    {
                        comp = Computer(Tag(body, "ID"));
                        if (comp == null) return Request.rrCode.E_REQUEST_FAILED;
                        if (comp["props"] == null) comp["props"] = new JObject();
                        comp["props"][name] = Tag(body, "VAL");
                        return Request.rrCode.S_SUCCESS;
                    }
                    if (Tag(body, "OT") == "1" && name != null)
                    {
                        mon = Monitor(Tag(body, "OID"));
                        if (mon == null || mon["props"] == null || mon["props"][name] == null) return Request.rrCode.E_REQUEST_FAILED;
                        outData = (string)mon["props"][name];
                        return Request.rrCode.S_SUCCESS;
                    }
                    return Request.rrCode.E_BAD_OR_MISSING_PARAMS;

                case (uint)Request.RequestCode.rrGetSystemInfo:
                    comp = Computer(Tag(body, "CID"));
                    string pid = Tag(body, "PID");
                    if (comp == null || pid == null || comp["inventory"] == null || comp["inventory"][pid] == null)
                    {
                        return Request.rrCode.E_REQUEST_FAILED;
                    }
                    outData = (string)comp["inventory"][pid];
                    return Request.rrCode.S_SUCCESS;
            }
            return Request.rrCode.E_UNKNOWN_REQUESTID;
        }

        // Members of reqRespCollapsedCommand are served by their name: ..._KeepAlive, ..._Retrieve...
        // (the data kept under the DEXID) and ...XMLPackage (a result sent back under the DEXID).
        static Request.rrCode Collapsed(string name, string body, ref string outData, StringBuilder extra)
        {
            if (name.EndsWith("_KeepAlive")) return Request.rrCode.S_SUCCESS;

            string dexid = Tag(body, "DEXID");
            if (dexid == null) return Request.rrCode.E_BAD_OR_MISSING_PARAMS;
            if (name.Contains("_Retrieve"))
            {
                JToken val = data["dex"] != null && data["dex"][name] != null ? data["dex"][name][dexid] : null;
                if (val == null) return Request.rrCode.E_REQUEST_FAILED;
                if (val.Type == JTokenType.Object)
                {
                    XMLArchive arch = new XMLArchive(eXMLArchiveMode.xamWRITE);
                    WriteObject(arch, (JObject)val);
                    outData = arch.GetXML();
                }
                else
                {
                    outData = (string)val;
                    if (outData.StartsWith("@")) outData = File.ReadAllText(Path.Combine(dataDir, outData.Substring(1)));
                }
                return Request.rrCode.S_SUCCESS;
            }
            if (name.EndsWith("XMLPackage"))
            {
                int start = body.IndexOf("<DATA>"), end = body.LastIndexOf("</DATA>");
                if (start == -1 || end < start) return Request.rrCode.E_BAD_OR_MISSING_PARAMS;
                string xml = body.Substring(start + 6, end - start - 6);
                foreach (Match m in Regex.Matches(xml, "<([^ >/]+) t=\"([^\"]*)\">(.*?)</\\1>", RegexOptions.Singleline))
                {
                    extra.AppendFormat("{0}    {1} = {2}", Environment.NewLine, m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[3].Value));
                }
                return Request.rrCode.S_SUCCESS;
            }
            return Request.rrCode.E_UNKNOWN_REQUESTID;
        }

        // Strings as strings, integers as DWORDs.
        static void WriteObject(XMLArchive arch, JObject obj)
        {
            foreach (JProperty prop in obj.Properties())
            {
                if (prop.Value.Type == JTokenType.Integer)
                {
                    arch.WriteToArchive(prop.Name, (uint)prop.Value);
                }
                else
                {
                    arch.WriteToArchive(prop.Name, (string)prop.Value);
                }
            }
        }

        static string Tag(string body, string tag)
        {
            int start = body.IndexOf("<" + tag + ">");
            int end = body.IndexOf("</" + tag + ">");
            if (start == -1 || end < start) return null;
            start += tag.Length + 2;
            return body.Substring(start, end - start);
        }

        static IEnumerable<JObject> Computers()
        {
            return (data["computers"] ?? new JArray()).Cast<JObject>();
        }

        static IEnumerable<JObject> Monitors(JObject computer)
        {
            return (computer["monitors"] ?? new JArray()).Cast<JObject>();
        }

        static JObject Computer(string id)
        {
            return Computers().FirstOrDefault(c => (string)c["id"] == id);
        }

        static JObject Monitor(string id)
        {
            return Computers().SelectMany(c => Monitors(c)).FirstOrDefault(m => (string)m["id"] == id);
        }

        // ------------------------------------------------------------------ ?API=name&...
        static string Api(HttpListenerContext ctx)
        {
            var q = ctx.Request.QueryString;
            string api = q["API"];
            string text;
            int status = 200;
            switch (api)
            {
                case "ACK_ALERT":
                    text = "OK";
                    break;
                case "GET_SERVER_LIST":
                    HashSet<string> gids = new HashSet<string> { q["GID"] ?? "0" };
                    for (int added = 1; q["ALL"] == "1" && added != 0; )
                    {
                        added = 0;
                        foreach (JToken g in data["groups"] ?? new JArray())
                        {
                            if (gids.Contains((string)g["parent"]) && gids.Add((string)g["id"])) added++;
                        }
                    }
                    text = new XElement("servers", Computers().Where(c => gids.Contains((string)c["gid"])).Select(c => ApiElement("server", c))).ToString();
                    break;
                case "GET_MONITOR_INFO":
                    JObject comp = Computer(q["CID"]);
                    if (comp == null)
                    {
                        status = 400;
                        text = "ERROR: no computer with CID " + q["CID"];
                        break;
                    }
                    text = new XElement("monitors", Monitors(comp).Select(m => ApiElement("monitor", m))).ToString();
                    break;
                default:
                    status = 400;
                    text = "ERROR: unknown API " + api;
                    break;
            }
            Reply(ctx, status, "text/xml; charset=utf-8", text);
            return String.Format("API {0} [{1}] -> {2} [{3}]", api, Short(ctx.Request.Url.Query), status, Short(text));
        }

        // Every plain value of the JSON object as an attribute, its "id" as ID.
        static XElement ApiElement(string tag, JObject obj)
        {
            return new XElement(tag, obj.Properties().Where(p => p.Value is JValue)
                .Select(p => new XAttribute(p.Name == "id" ? "ID" : p.Name, (string)p.Value)));
        }

        // ------------------------------------------------------------------ other GET paths
        static string PlainFile(HttpListenerContext ctx)
        {
            string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/');
            string full = fileDir == null ? null : Path.GetFullPath(Path.Combine(fileDir, path));
            string cookie = ctx.Request.Headers["Cookie"];
            cookie = cookie == null ? "" : "  cookie: " + cookie;
            if (full == null || !full.StartsWith(fileDir + Path.DirectorySeparatorChar) || !File.Exists(full))
            {
                Reply(ctx, 404, "text/plain", "not found");
                return String.Format("GET {0} -> 404{1}", ctx.Request.Url.AbsolutePath, cookie);
            }
            string type = Path.GetExtension(full).ToLower() == ".html" ? "text/html" : "application/octet-stream";
            byte[] bytes = File.ReadAllBytes(full);
            Reply(ctx, 200, type, bytes);
            return String.Format("GET {0} -> 200 {1} ({2} bytes){3}", ctx.Request.Url.AbsolutePath, type, bytes.Length, cookie);
        }
    }
}
