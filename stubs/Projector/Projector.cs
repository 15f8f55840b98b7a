/*
 * Stands in for a projector's HTTP interface (http://127.0.0.1:PORT/signage/PjSignage/), as
 * GetProjectorData and LanOutput call it:
 *   GET  GetProjecterInfoIF.php  -> /response/result/result_cd, /response/projecter_info/...
 *   GET  GetLoginIF.php          -> /response/loginaccount/administrator/login_name
 *   POST ManageDataUploadIF.php  (multipart: tar1 file, managedata_upload_info, non_delete_path)
 *                                -> /response/result/result_cd; each part is kept in --folder
 *                                   (files under their own name, fields as NAME.txt).
 * Start: mono Projector.exe --port N [--name NAME] [--id NETWORK_ID] [--mac MAC ("" = none, as
 * older models)] [--login ADMIN] [--password PW (asks for Basic authentication)]
 * [--state standby|stop|play|pause|preview|signage] [--error CODE (info answers false with CODE)]
 * [--upload-error CODE] [--folder DIR]. It prints "listening" once ready; it serves until killed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Text;

static class Projector
{
    static readonly Dictionary<string, string> Opt = new Dictionary<string, string>
    {
        ["port"] = "8080", ["name"] = "PJ-STANDIN", ["id"] = "PJ0001", ["mac"] = "00:11:22:33:44:55",
        ["login"] = "admin", ["password"] = "", ["state"] = "stop", ["error"] = "", ["upload-error"] = "", ["folder"] = "received",
    };

    static int Main(string[] args)
    {
        for (int i = 0; i + 1 < args.Length; i += 2) Opt[args[i].TrimStart('-')] = args[i + 1];
        Directory.CreateDirectory(Opt["folder"]);
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + Opt["port"] + "/");
        if (Opt["password"] != "") listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
        listener.Start();
        Console.WriteLine("listening");
        while (true)
        {
            var context = listener.GetContext();
            try { Answer(context); }
            catch (Exception e) { Console.Error.WriteLine(e); context.Response.StatusCode = 500; }
            context.Response.Close();
        }
    }

    static void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var identity = context.User?.Identity as HttpListenerBasicIdentity;
        if (Opt["password"] != "" && (identity == null || identity.Name != Opt["login"] || identity.Password != Opt["password"]))
        {
            context.Response.StatusCode = 401;
            return;
        }
        string body;
        switch (request.Url.AbsolutePath)
        {
            case "/signage/PjSignage/GetProjecterInfoIF.php":
                body = Opt["error"] != "" ? Result("false", Opt["error"]) : Result("true", null) + "<projecter_info>"
                    + Element("power_status", Opt["state"] == "standby" ? "false" : "true")
                    + Element("projector_name", Opt["name"]) + Element("projector_id", Opt["id"])
                    + (Opt["mac"] == "" ? "" : Element("mac_address", Opt["mac"]))
                    + Element("slideshow_mode", Opt["state"] == "play" || Opt["state"] == "pause" ? Opt["state"] : "stop")
                    + Element("signage_mode", Opt["state"] == "signage" ? "true" : "false")
                    + Element("preview_mode", Opt["state"] == "preview" ? "play" : "stop") + "</projecter_info>";
                break;
            case "/signage/PjSignage/GetLoginIF.php":
                body = Result("true", null) + "<loginaccount><administrator>" + Element("login_name", Opt["login"]) + "</administrator></loginaccount>";
                break;
            case "/signage/PjSignage/ManageDataUploadIF.php":
                if (request.HttpMethod != "POST") { context.Response.StatusCode = 405; return; }
                KeepParts(request);
                body = Opt["upload-error"] != "" ? Result("false", Opt["upload-error"]) : Result("true", null);
                break;
            default:
                context.Response.StatusCode = 404;
                return;
        }
        var bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><response>" + body + "</response>");
        context.Response.ContentType = "text/xml; charset=utf-8";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    static string Element(string name, string value) => "<" + name + ">" + SecurityElement.Escape(value) + "</" + name + ">";

    static string Result(string resultCd, string errorCd) =>
        "<result>" + Element("result_cd", resultCd) + (errorCd == null ? "" : Element("error_cd", errorCd)) + "</result>";

    /// <summary>Splits the multipart body (read byte for byte as Latin-1) and writes each part to the folder.</summary>
    static void KeepParts(HttpListenerRequest request)
    {
        var latin1 = Encoding.GetEncoding("ISO-8859-1");
        string all;
        using (var memory = new MemoryStream())
        {
            request.InputStream.CopyTo(memory);
            all = latin1.GetString(memory.ToArray());
        }
        var boundary = "--" + request.ContentType.Substring(request.ContentType.IndexOf("boundary=") + 9).Trim('"');
        foreach (var part in all.Split(new[] { boundary }, StringSplitOptions.None))
        {
            int split = part.IndexOf("\r\n\r\n");
            if (split < 0) continue;
            var headers = part.Substring(0, split);
            var content = part.Substring(split + 4, part.Length - split - 4 - (part.EndsWith("\r\n") ? 2 : 0));
            var name = Value(headers, "name=");
            var fileName = Value(headers, "filename=");
            var target = fileName != null ? Path.GetFileName(fileName.Replace('\\', '/')) : name + ".txt";
            File.WriteAllBytes(Path.Combine(Opt["folder"], target), latin1.GetBytes(content));
        }
    }

    static string Value(string headers, string key)
    {
        int at = headers.IndexOf(" " + key) >= 0 ? headers.IndexOf(" " + key) + 1 : headers.IndexOf(";" + key) + 1;
        if (at <= 0) return null;
        var rest = headers.Substring(at + key.Length);
        return rest.StartsWith("\"") ? rest.Substring(1, rest.IndexOf('"', 1) - 1) : rest.Split(';', '\r', '\n')[0].Trim();
    }
}
