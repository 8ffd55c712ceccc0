// STAND-IN for the CRM's OpenCTI web service and its switch service, which cannot be reached
// here. It serves both under any base path (the method is the last part of the path):
//   ReadSettings, ReadCommands, UpdateStatus, UpdateCallHistory, Version   the OpenCTI web service
//   GtAdU                                                                  the switch service
//   AddCommand?participantId=..&Perform=..&Number=..&CallId=..&ObjectId=..  what the CRM sends
// Every reply is JSONP as the client reads it, temp(<json>); an error is { "result": false, "<text>" }.
// Usage: OpenCTIWebService.exe http://127.0.0.1:8090/ <data folder>
// The data folder holds <participantId>.json: { "password": "..", "url": "..", "settings": { key: value } };
// a url starting with / is taken on this server. The stand-in writes <participantId>.status.json
// (the last status) and <participantId>.history.txt (one call a line) beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using OpenCTILibrary.Domain.Entities;
using OpenCTILibrary.Impl;

namespace OpenCTIWebService
{
    public class Server
    {
        public const string VERSION = "1.0";

        private readonly HttpListener listener = new HttpListener();
        private readonly string dataFolder;
        private readonly List<KeyValuePair<string, OpenCTICommand>> commands = new List<KeyValuePair<string, OpenCTICommand>>();
        private int lastCommandId = 0;

        public Server(string prefix, string dataFolder)
        {
            listener.Prefixes.Add(prefix);
            this.dataFolder = dataFolder;
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private static JavaScriptSerializer Serializer()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.RegisterConverters(new JavaScriptConverter[] { new OpenCTIObjectConverter() });
            return serializer;
        }

        private void Handle(HttpListenerContext context)
        {
            string json;
            try
            {
                json = Answer(context.Request);
            }
            catch (Exception ex)
            {
                json = Error(ex.Message);
            }
            Console.WriteLine(context.Request.Url.AbsolutePath + " -> " + (json.Length > 200 ? json.Substring(0, 200) + "..." : json));
            byte[] body = Encoding.UTF8.GetBytes("temp(" + json + ");");
            context.Response.ContentType = "application/javascript";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static string Error(string text)
        {
            return "{ \"result\": false, " + new JavaScriptSerializer().Serialize(text) + " }";
        }

        private string Answer(HttpListenerRequest request)
        {
            JavaScriptSerializer serializer = Serializer();
            string method = request.Url.Segments.Last().Trim('/');
            string participant = request.QueryString["participantId"] ?? "";
            string file = Path.Combine(dataFolder, participant);
            Dictionary<string, object> data = File.Exists(file + ".json") ? serializer.DeserializeObject(File.ReadAllText(file + ".json")) as Dictionary<string, object> : null;
            bool authorized = data != null && request.QueryString["password"] == data["password"] as string;
            switch (method)
            {
                case "Version":
                    return serializer.Serialize(VERSION);
                case "GtAdU":
                    string url = data == null ? null : data["url"] as string;
                    if (url != null && url.StartsWith("/")) url = request.Url.GetLeftPart(UriPartial.Authority) + url;
                    return serializer.Serialize(url);
                case "ReadSettings":
                    if (!authorized) return Error("unknown participant or wrong password");
                    List<OpenCTISetting> settings = ((Dictionary<string, object>)data["settings"]).Select(kv => new OpenCTISetting { Key = kv.Key, Value = kv.Value as string }).ToList();
                    settings.Add(new OpenCTISetting { Key = "servertimestamp", Value = DateTime.Now.ToString("s") });
                    return serializer.Serialize(settings);
                case "ReadCommands":
                    if (!authorized) return Error("unknown participant or wrong password");
                    lock (commands) return serializer.Serialize(commands.Where(c => c.Key == participant && c.Value.Created >= DateTime.Now.AddMinutes(-1)).Select(c => c.Value).ToList());
                case "UpdateStatus":
                    File.WriteAllText(file + ".status.json", request.QueryString["obj"].Replace("%2B", "+"));
                    return "{ \"result\": true }";
                case "UpdateCallHistory":
                    File.AppendAllText(file + ".history.txt", request.QueryString["obj"] + Environment.NewLine);
                    return "{ \"result\": true }";
                case "AddCommand":
                    string perform = request.QueryString["Perform"] ?? "";
                    OpenCTICommand command = new OpenCTICommand
                    {
                        Perform = Char.IsDigit(perform.FirstOrDefault()) ? Int32.Parse(perform) : (int)Enum.Parse(typeof(OpenCTIEnum.ActionType), perform),
                        Number = request.QueryString["Number"],
                        CallId = request.QueryString["CallId"],
                        ObjectId = request.QueryString["ObjectId"],
                        ObjectName = request.QueryString["ObjectName"],
                        ObjectType = request.QueryString["ObjectType"],
                        Created = DateTime.Now
                    };
                    lock (commands)
                    {
                        command.CommandId = (++lastCommandId).ToString();
                        commands.Add(new KeyValuePair<string, OpenCTICommand>(participant, command));
                    }
                    return serializer.Serialize(command);
                default:
                    return Error("unknown method " + method);
            }
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            Server server = new Server(args[0], args[1]);
            server.Start();
            Console.WriteLine("OpenCTI web service stand-in on " + args[0] + " with data from " + args[1] + "; Ctrl+C ends it.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
