// Stand-in for the PowerShell engine: runs a pipeline's scripts in the served pwsh and talks to it over a
// loopback socket (output items, error records, and calls on the host's live objects).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation.Language;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.Management.Automation.Runspaces
{
    internal static class Pwsh
    {
        // Runs in pwsh's global scope; the scripts run there as one pipeline of a nested PowerShell, as a host
        // runs them. Lines to the host: O <item>, E <error>, C <id> <M|G|S> <member> <args>,
        // D (done); from the host: the job, then R <value literal> or X <message> for each call. Payloads are
        // base64 UTF-8; items and arguments travel as CliXml, values from the host as PowerShell literals.
        const string Prelude = @"
$__smaE = @{}
function __smaEnc($s) { [Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes([string]$s)) }
function __smaDec($s) { [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($s)) }
function __smaSer($o) { [System.Management.Automation.PSSerializer]::Serialize($o, 6) }
function __smaErr($e) {
  $__smaW.WriteLine('E ' + (__smaEnc (__smaSer @{ M = $e.Exception.Message; I = $e.FullyQualifiedErrorId; C = [string]$e.CategoryInfo;
    N = $e.InvocationInfo.MyCommand.Name; P = $e.InvocationInfo.PositionMessage })))
}
function __smaEnum($f, $b, $u, $v) {
  if (-not $__smaE.ContainsKey($f)) { $n = ($f -split '[.+]')[-1]; $__smaE[$f] = Invoke-Expression ""enum $n : $u { $b }; [$n]"" }
  [enum]::ToObject($__smaE[$f], $v)
}
function __smaCall($i, $k, $n, $a) {
  $__smaW.WriteLine(""C $i $k $n "" + (__smaEnc (__smaSer ([object[]]$a))))
  $l = $__smaR.ReadLine()
  $t = __smaDec $l.Substring(2)
  if ($l[0] -eq 'X') { throw $t }
  if ($t) { $v = & ([scriptblock]::Create(""return ,($t)"")); ,$v }
}
function __smaProxy($i, $m, $p, $s) {
  $o = [pscustomobject]@{}
  foreach ($n in $m) { $o.psobject.Methods.Add([psscriptmethod]::new($n, [scriptblock]::Create(""__smaCall $i M $n `$args""))) }
  foreach ($n in $p) {
    $set = if ($s -contains $n) { [scriptblock]::Create(""__smaCall $i S $n `$args"") }
    $o.psobject.Properties.Add([psscriptproperty]::new($n, [scriptblock]::Create(""__smaCall $i G $n @()""), $set))
  }
  $o
}
$__smaC = [System.Net.Sockets.TcpClient]::new('127.0.0.1', $__smaPort)
$__smaR = [System.IO.StreamReader]::new($__smaC.GetStream(), [System.Text.UTF8Encoding]::new($false))
$__smaW = [System.IO.StreamWriter]::new($__smaC.GetStream(), [System.Text.UTF8Encoding]::new($false))
$__smaW.AutoFlush = $true
$__smaW.NewLine = ""`n""
$__smaW.WriteLine($__smaTok)
. ([scriptblock]::Create((__smaDec $__smaR.ReadLine())))
$__smaPs = [powershell]::Create([System.Management.Automation.RunspaceMode]::CurrentRunspace)
foreach ($__smaS in $__smaScripts) { $null = $__smaPs.AddScript($__smaS, $false) }
$__smaO = [System.Management.Automation.PSDataCollection[psobject]]::new()
try { $__smaPs.Invoke($null, $__smaO) } catch { $__smaX = $_ }
foreach ($__smaI in $__smaO) { $__smaW.WriteLine('O ' + (__smaEnc (__smaSer $__smaI))) }
foreach ($__smaI in $__smaPs.Streams.Error) { __smaErr $__smaI }
if ($__smaX -and $__smaX.Exception.InnerException -is [System.Management.Automation.IContainsErrorRecord]) { __smaErr $__smaX.Exception.InnerException.ErrorRecord }
elseif ($__smaX) { __smaErr $__smaX }
$__smaW.WriteLine('D')
$__smaC.Close()
";

        /// <summary>PWSH if set, else .tools/pwsh of the repository holding this program, else pwsh on PATH.</summary>
        static string PwshPath()
        {
            string path = Environment.GetEnvironmentVariable("PWSH");
            if (!string.IsNullOrEmpty(path))
                return path;
            for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, "WindowsTools.slnx")))
                {
                    path = Path.Combine(dir.FullName, ".tools", "pwsh");
                    if (File.Exists(path))
                        return path;
                    break;
                }
            }
            return "pwsh";
        }

        internal static Collection<PSObject> Run(IDictionary<string, object> variables, IList<string> scripts, PipelineReader<object> errors, Action<Process> onStart)
        {
            Collection<PSObject> output = new Collection<PSObject>();
            List<object> live = new List<object>();
            StringBuilder job = new StringBuilder();
            foreach (KeyValuePair<string, object> v in variables)
            {
                // A variable value that is not null, IConvertible or IEnumerable reaches the
                // script as a proxy whose members call back into this process. Every other value,
                // lists and hashtables included, is rebuilt in pwsh as a literal copy. A script
                // that changes a collection it was given therefore leaves the caller's collection
                // unchanged, unlike the real engine, where the script gets the caller's object
                // itself.
                job.Append("Set-Variable -Name ").Append(Quote(v.Key)).Append(" -Value (")
                   .Append(v.Value == null || v.Value is IConvertible || v.Value is IEnumerable ? Literal(v.Value) : Proxy(v.Value, live)).Append(")\n");
            }
            job.Append("$__smaScripts = ").Append(Literal(scripts)).Append("\n");

            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                string token = Guid.NewGuid().ToString("N");
                string command = "$__smaPort = " + ((IPEndPoint)listener.LocalEndpoint).Port + "; $__smaTok = '" + token + "'" + Prelude;
                ProcessStartInfo psi = new ProcessStartInfo(PwshPath(), "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(command)));
                psi.UseShellExecute = false;
                psi.RedirectStandardInput = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.EnvironmentVariables["POWERSHELL_TELEMETRY_OPTOUT"] = "1";
                psi.EnvironmentVariables["POWERSHELL_UPDATECHECK"] = "Off";
                StringBuilder stderr = new StringBuilder();
                Process started;
                try
                {
                    started = Process.Start(psi);
                }
                catch (System.ComponentModel.Win32Exception e)
                {
                    throw new InvalidOperationException("Cannot start pwsh (" + psi.FileName + "; set PWSH to its path): " + e.NativeErrorCode, e);
                }
                using (Process process = started)
                {
                    onStart(process);
                    // Console output of the script (Write-Host and the like) is not part of the pipeline's result.
                    process.OutputDataReceived += (s, e) => { };
                    process.ErrorDataReceived += (s, e) => { lock (stderr) stderr.AppendLine(e.Data); };
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.StandardInput.Close();

                    IAsyncResult accept = listener.BeginAcceptTcpClient(null, null);
                    while (!accept.AsyncWaitHandle.WaitOne(100))
                    {
                        if (process.HasExited)
                        {
                            process.WaitForExit();
                            lock (stderr)
                                throw new InvalidOperationException("pwsh ended before running the scripts: " + stderr);
                        }
                    }
                    using (TcpClient client = listener.EndAcceptTcpClient(accept))
                    {
                        StreamReader reader = new StreamReader(client.GetStream(), new UTF8Encoding(false));
                        StreamWriter writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                        if (reader.ReadLine() != token)
                            throw new InvalidOperationException("Unexpected connection to the pwsh channel.");
                        writer.WriteLine(Encode(job.ToString()));

                        string line;
                        while ((line = reader.ReadLine()) != null && line != "D")
                        {
                            string[] f = line.Split(' ');
                            if (f[0] == "O")
                            {
                                // Each output item comes back as a deserialized copy. Numbers,
                                // strings, dates and similar values keep their type, but any other
                                // object returns as a Hashtable of its properties or as its text.
                                // BaseObject thus holds a copy rather than the object the script
                                // emitted, which is what it holds in the real engine.
                                object item = ReadCliXml(Decode(f[1]));
                                output.Add(item == null ? null : new PSObject(item));
                            }
                            else if (f[0] == "E")
                                errors.Add(new PSObject(new ErrorRecord((Hashtable)ReadCliXml(Decode(f[1])))));
                            else if (f[0] == "C")
                                writer.WriteLine(Call(live[int.Parse(f[1])], f[2], f[3], (object[])ReadCliXml(Decode(f[4]))));
                        }
                    }
                    if (!process.WaitForExit(10000))
                        process.Kill();
                }
            }
            finally
            {
                listener.Stop();
            }
            return output;
        }

        /// <summary>Calls a method (M), reads (G) or sets (S) a property or field of a live object.</summary>
        static string Call(object target, string kind, string name, object[] args)
        {
            try
            {
                Type type = target.GetType();
                object result;
                if (kind == "M")
                {
                    // The method chosen is the first public instance method with this name whose
                    // parameter count can take the arguments; argument types are not considered.
                    // With overloads of equal count, the call may bind to a different overload
                    // than PowerShell's own overload resolution would pick.
                    MethodInfo method = type.GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m => m.Name == name
                        && m.GetParameters().Length >= args.Length && m.GetParameters().Count(p => !p.HasDefaultValue) <= args.Length);
                    if (method == null)
                        throw new MissingMethodException(string.Format("Cannot find an overload for \"{0}\" and the argument count: \"{1}\".", name, args.Length));
                    ParameterInfo[] ps = method.GetParameters();
                    result = method.Invoke(target, ps.Select((p, i) => i < args.Length ? ConvertTo(args[i], p.ParameterType) : p.DefaultValue).ToArray());
                    if (method.ReturnType == typeof(void))
                        return "R ";
                }
                else
                {
                    PropertyInfo property = type.GetProperty(name);
                    FieldInfo field = type.GetField(name);
                    if (kind == "S")
                    {
                        if (property != null)
                            property.SetValue(target, ConvertTo(args[0], property.PropertyType));
                        else
                            field.SetValue(target, ConvertTo(args[0], field.FieldType));
                        return "R ";
                    }
                    result = property != null ? property.GetValue(target) : field.GetValue(target);
                }
                // A result that Literal cannot express as a value, enum, date, collection or table
                // reaches the script as its ToString text in quotes, and a collection arrives as a
                // copy. The real engine hands the script the returned object itself, with its
                // members.
                return "R " + Encode(Literal(result));
            }
            catch (Exception e)
            {
                while (e is TargetInvocationException && e.InnerException != null)
                    e = e.InnerException;
                return "X " + Encode(e.Message);
            }
        }

        static object ConvertTo(object value, Type type)
        {
            if (value == null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value))
                return value;
            if (type.IsEnum)
                return value is string s ? Enum.Parse(type, s, true) : Enum.ToObject(type, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            if (type.IsArray && value is object[] items)
            {
                Array array = Array.CreateInstance(type.GetElementType(), items.Length);
                for (int i = 0; i < items.Length; i++)
                    array.SetValue(ConvertTo(items[i], type.GetElementType()), i);
                return array;
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>The pwsh-side object whose script methods and properties call the live object.</summary>
        static string Proxy(object value, List<object> live)
        {
            live.Add(value);
            Type type = value.GetType();
            BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;
            PropertyInfo[] properties = type.GetProperties(flags).Where(p => p.GetIndexParameters().Length == 0 && p.GetGetMethod() != null).ToArray();
            FieldInfo[] fields = type.GetFields(flags);
            string[] methods = type.GetMethods(flags).Where(m => !m.IsSpecialName && m.DeclaringType != typeof(object)).Select(m => m.Name).Distinct().ToArray();
            string[] readable = properties.Select(p => p.Name).Concat(fields.Select(f => f.Name)).ToArray();
            string[] settable = properties.Where(p => p.GetSetMethod() != null).Select(p => p.Name)
                .Concat(fields.Where(f => !f.IsInitOnly && !f.IsLiteral).Select(f => f.Name)).ToArray();
            return "__smaProxy " + (live.Count - 1) + " " + Literal(methods) + " " + Literal(readable) + " " + Literal(settable);
        }

        /// <summary>A PowerShell expression giving the value: strings, numbers, bools, enums, dates, arrays, tables, null.</summary>
        static string Literal(object value)
        {
            if (value == null || value is DBNull)
                return "$null";
            if (value is bool b)
                return b ? "$true" : "$false";
            if (value is string || value is char || value is Guid)
                return Quote(value.ToString());
            if (value is DateTime d)
                return "[datetime]::new(" + d.Ticks + ", '" + d.Kind + "')";
            if (value is Enum)
            {
                Type type = value.GetType();
                Type underlying = Enum.GetUnderlyingType(type);
                string body = string.Join("\n", Enum.GetNames(type).Select(n => n + " = " + Convert.ToString(Convert.ChangeType(Enum.Parse(type, n), underlying), CultureInfo.InvariantCulture)));
                return "(__smaEnum " + Quote(type.FullName) + " " + Quote(body) + " " + underlying.Name + " (" + Literal(Convert.ChangeType(value, underlying)) + "))";
            }
            if (value is IDictionary dictionary)
            {
                StringBuilder sb = new StringBuilder("@{");
                foreach (DictionaryEntry e in dictionary)
                    sb.Append(Literal(e.Key)).Append(" = ").Append(Literal(e.Value)).Append("; ");
                return sb.Append("}").ToString();
            }
            if (value is IEnumerable enumerable)
            {
                string[] items = enumerable.Cast<object>().Select(o => "(" + Literal(o) + ")").ToArray();
                return "@(" + (items.Length == 1 ? "," : "") + string.Join(",", items) + ")";
            }
            if (value is IConvertible && value.GetType().IsPrimitive || value is decimal)
            {
                string text = value is double dbl ? dbl.ToString("R", CultureInfo.InvariantCulture)
                    : value is float flt ? flt.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
                return "[" + value.GetType().Name + "]'" + text + "'";
            }
            return Quote(value.ToString());
        }

        static string Quote(string text)
        {
            return "'" + CodeGeneration.EscapeSingleQuotedStringContent(text) + "'";
        }

        static string Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        static string Decode(string text)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(text));
        }

        /// <summary>The one object of a CliXml document: arrays as object[], tables as Hashtable, objects with
        /// properties as a Hashtable of them, other objects as their text.</summary>
        static object ReadCliXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlElement first = doc.DocumentElement.ChildNodes.OfType<XmlElement>().FirstOrDefault();
            return first == null ? null : ReadValue(first, new Dictionary<string, object>());
        }

        static object ReadValue(XmlElement e, Dictionary<string, object> refs)
        {
            string t = e.InnerText;
            CultureInfo inv = CultureInfo.InvariantCulture;
            switch (e.LocalName)
            {
                case "Nil": return null;
                case "B": return XmlConvert.ToBoolean(t);
                case "C": return (char)ushort.Parse(t, inv);
                case "By": return byte.Parse(t, inv);
                case "SB": return sbyte.Parse(t, inv);
                case "I16": return short.Parse(t, inv);
                case "U16": return ushort.Parse(t, inv);
                case "I32": return int.Parse(t, inv);
                case "U32": return uint.Parse(t, inv);
                case "I64": return long.Parse(t, inv);
                case "U64": return ulong.Parse(t, inv);
                case "Sg": return XmlConvert.ToSingle(t);
                case "Db": return XmlConvert.ToDouble(t);
                case "D": return XmlConvert.ToDecimal(t);
                case "DT": return XmlConvert.ToDateTime(t, XmlDateTimeSerializationMode.RoundtripKind);
                case "TS": return XmlConvert.ToTimeSpan(t);
                case "G": return new Guid(t);
                case "Ref": return refs.TryGetValue(e.GetAttribute("RefId"), out object seen) ? seen : null;
                case "Obj": break;
                default: return Unescape(t);
            }

            object result;
            XmlElement[] children = e.ChildNodes.OfType<XmlElement>().ToArray();
            XmlElement list = children.FirstOrDefault(c => c.LocalName == "LST" || c.LocalName == "IE" || c.LocalName == "STK" || c.LocalName == "QUE");
            XmlElement dct = children.FirstOrDefault(c => c.LocalName == "DCT");
            XmlElement value = children.FirstOrDefault(c => !new[] { "TN", "TNRef", "ToString", "Props", "MS", "LST", "IE", "STK", "QUE", "DCT" }.Contains(c.LocalName));
            XmlElement[] members = children.Where(c => c.LocalName == "Props" || c.LocalName == "MS").SelectMany(c => c.ChildNodes.OfType<XmlElement>()).ToArray();
            if (list != null)
                result = list.ChildNodes.OfType<XmlElement>().Select(c => ReadValue(c, refs)).ToArray();
            else if (dct != null)
            {
                Hashtable table = new Hashtable();
                foreach (XmlElement en in dct.ChildNodes.OfType<XmlElement>())
                {
                    XmlElement[] kv = en.ChildNodes.OfType<XmlElement>().ToArray();
                    table[ReadValue(kv.First(c => c.GetAttribute("N") == "Key"), refs)] = ReadValue(kv.First(c => c.GetAttribute("N") == "Value"), refs);
                }
                result = table;
            }
            else if (value != null)
                result = ReadValue(value, refs);
            else if (members.Length > 0)
            {
                Hashtable table = new Hashtable();
                foreach (XmlElement m in members)
                    table[Unescape(m.GetAttribute("N"))] = ReadValue(m, refs);
                result = table;
            }
            else
                result = Unescape(children.FirstOrDefault(c => c.LocalName == "ToString")?.InnerText ?? "");
            if (e.HasAttribute("RefId"))
                refs[e.GetAttribute("RefId")] = result;
            return result;
        }

        static string Unescape(string text)
        {
            return Regex.Replace(text, "_x([0-9A-Fa-f]{4})_", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        }
    }
}
