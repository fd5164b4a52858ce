// Stand-in for the maker's servers, which cannot be had here: the update service's HTTP API
// (api/ORCAHDMInfo, api/ORCAFileIntegrity, monitor.html), the DownloadCenter SOAP service, and the
// file and image servers. It serves on 127.0.0.1 only and works every answer out of a data folder:
//   models.txt   one model a line: "ModelName|ModelCode|OS1,OS2"
//   files/       <ModelCode>.XML (the model's item list), the packages and images the items name
// Usage: mono UpdateServer.exe <data folder> <port>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace UpdateServer
{
    internal static class Program
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Service = "http://download-service.example/";
        private static readonly XNamespace Types = "http://orcaservice.example/";
        private static string _data;
        private static string _base;

        private static void Main(string[] args)
        {
            _data = Path.GetFullPath(args[0]);
            _base = "http://127.0.0.1:" + args[1] + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(_base);
            listener.Start();
            Console.WriteLine("Serving " + _data + " on " + _base);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            try
            {
                string path = request.Url.AbsolutePath.TrimStart('/');
                if (path.Equals("api/ORCAHDMInfo", StringComparison.OrdinalIgnoreCase))
                    Reply(context, "application/json", HdmInfo(JObject.Parse(Body(request))));
                else if (path.Equals("api/ORCAFileIntegrity", StringComparison.OrdinalIgnoreCase))
                    Reply(context, "application/json", FileIntegrity(request.QueryString["filename"]));
                else if (path.Equals("DownloadCenter.asmx", StringComparison.OrdinalIgnoreCase))
                    Reply(context, "text/xml; charset=utf-8", DownloadCenter((request.Headers["SOAPAction"] ?? "").Trim('"'), XDocument.Parse(Body(request))));
                else if (path.Equals("monitor.html", StringComparison.OrdinalIgnoreCase))
                    Reply(context, "text/html", "<html>ok</html>");
                else if (path.Equals("filedownloader.aspx", StringComparison.OrdinalIgnoreCase))
                    SendFile(context, request.QueryString["filename"]);
                else if (path.StartsWith("files/", StringComparison.OrdinalIgnoreCase))
                    SendFile(context, Uri.UnescapeDataString(path.Substring("files/".Length)));
                else
                    Fail(context, HttpStatusCode.NotFound);
            }
            catch (Exception error)
            {
                Console.WriteLine(request.Url + ": " + error.Message);
                // A client that dropped a download has its headers already: its response is dropped too.
                try { Fail(context, HttpStatusCode.InternalServerError); }
                catch (InvalidOperationException) { context.Response.Abort(); }
            }
        }

        private static string Body(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                return reader.ReadToEnd();
        }

        /// <summary>The model's item list, by the model code sent as SN; its revision is the list's hash.</summary>
        private static string HdmInfo(JObject query)
        {
            string code = (string)query["SN"];
            string list = Path.Combine(_data, "files", code + ".XML");
            if (string.IsNullOrEmpty(code) || !File.Exists(list))
                return new JObject { ["Result"] = "FAIL" }.ToString();

            string rev = Hash(list).Substring(0, 8);
            return new JObject
            {
                ["Result"] = "SUCC",
                ["HDM"] = new JObject
                {
                    ["REV"] = rev,
                    ["ITEM"] = new JArray(new JObject { ["ID"] = "SGL" + code, ["HASHCODE"] = rev, ["FURL"] = _base + "files/" + Uri.EscapeDataString(code + ".XML") })
                }
            }.ToString();
        }

        private static string FileIntegrity(string name)
        {
            string file = FilePath(name);
            return file == null
                ? new JObject { ["Result"] = "FAIL" }.ToString()
                : new JObject { ["Result"] = "SUCC", ["CRC"] = Hash(file) }.ToString();
        }

        private static string Hash(string file)
        {
            using (var sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToUpperInvariant();
        }

        private static string[][] Models()
        {
            return File.ReadAllLines(Path.Combine(_data, "models.txt")).Where(l => l.Contains('|')).Select(l => l.Split('|')).ToArray();
        }

        /// <summary>The three DownloadCenter operations the engine calls, as SOAP 1.1 document/literal.</summary>
        private static string DownloadCenter(string action, XDocument envelope)
        {
            string operation = action.Substring(action.LastIndexOf('/') + 1);
            XElement call = envelope.Root.Element(Soap + "Body").Elements().First();
            Func<string, string> arg = name => (string)call.Elements().FirstOrDefault(e => e.Name.LocalName == name) ?? string.Empty;
            string[][] models = Models();

            XElement result;
            switch (operation)
            {
                case "GetModelListBykeyword":
                    string keyword = arg("keyword");
                    result = Result(models.Where(m => m[0].IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0).Select(m => new XElement(Types + "DerivedModel", m[0])),
                        new XElement(Types + "Keyword", keyword));
                    break;
                case "GetSupportedOSList":
                    string[] model = models.FirstOrDefault(m => m[0] == arg("modelName"));
                    result = Result(model == null ? Enumerable.Empty<XElement>() : model[2].Split(',').Select(os => new XElement(Types + "OS", os.Trim())));
                    break;
                case "GetModelCode":
                    string[] derived = models.FirstOrDefault(m => m[0] == arg("derivedModel"));
                    result = Result(derived == null ? Enumerable.Empty<XElement>() : new[] { new XElement(Types + "ModelCode", derived[1]) });
                    break;
                default:
                    throw new NotSupportedException(operation);
            }

            result.Name = Service + (operation + "Result");
            return new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XElement(Soap + "Body", new XElement(Service + (operation + "Response"), result)))).ToString();
        }

        private static XElement Result(System.Collections.Generic.IEnumerable<XElement> values, params XElement[] before)
        {
            return new XElement("Result",
                new XElement(Types + "ResultInfo", new XElement(Types + "ResultCode", 0), new XElement(Types + "ResultDesc", "SUCC")),
                before, values);
        }

        private static string FilePath(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Contains("..") || name.Contains('/') || name.Contains('\\'))
                return null;
            string file = Path.Combine(_data, "files", name);
            return File.Exists(file) ? file : null;
        }

        /// <summary>A file of the data folder; a Range request gets the rest of it from the given byte.</summary>
        private static void SendFile(HttpListenerContext context, string name)
        {
            string file = FilePath(name);
            if (file == null)
            {
                Fail(context, HttpStatusCode.NotFound);
                return;
            }

            byte[] content = File.ReadAllBytes(file);
            long from = 0;
            string range = context.Request.Headers["Range"];
            if (range != null && range.StartsWith("bytes=") && long.TryParse(range.Substring(6).TrimEnd('-').Split('-')[0], out from) && from > 0)
            {
                if (from >= content.Length)
                {
                    Fail(context, (HttpStatusCode)416);
                    return;
                }
                context.Response.StatusCode = 206;
                context.Response.AddHeader("Content-Range", "bytes " + from + "-" + (content.Length - 1) + "/" + content.Length);
            }

            context.Response.ContentType = "application/octet-stream";
            context.Response.ContentLength64 = content.Length - from;
            if (context.Request.HttpMethod != "HEAD")
                context.Response.OutputStream.Write(content, (int)from, (int)(content.Length - from));
            context.Response.Close();
        }

        private static void Reply(HttpListenerContext context, string type, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            context.Response.ContentType = type;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static void Fail(HttpListenerContext context, HttpStatusCode code)
        {
            context.Response.StatusCode = (int)code;
            context.Response.Close();
        }
    }
}
