/*
 * Stands in for the agent's service, which can't be had here. It listens on 127.0.0.1 at the
 * port given on the command line and serves the three calls the agent makes: pairing with the one
 * code given on the command line (where the parent's panel would issue it), heartbeats and the
 * policy, whose lock the console's lines "lock" and "unlock" set.
 * Usage: Service <port> <pairing code> <child's name>
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Stubs
{
  public class Service : IDisposable
  {
    private readonly HttpListener listener = new HttpListener();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private readonly string code;
    private readonly string childName;
    /// <summary>
    /// The paired devices by the token each was given.
    /// </summary>
    public readonly ConcurrentDictionary<string, (string Name, string Kind)> Devices = new ConcurrentDictionary<string, (string Name, string Kind)>();
    /// <summary>
    /// The parent's lock, which the next policy read returns.
    /// </summary>
    public volatile bool Locked;

    public Service(int port, string code, string childName)
    {
      this.code = code;
      this.childName = childName;
      listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
      listener.Start();
      new Thread(Serve) { IsBackground = true }.Start();
    }

    public static void Main(string[] args)
    {
      using (var service = new Service(int.Parse(args[0]), args[1], args[2]))
      {
        Console.WriteLine("Listening on 127.0.0.1:" + args[0] + "; type lock or unlock.");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
          if (line == "lock" || line == "unlock") service.Locked = line == "lock";
        }
      }
    }

    public void Dispose()
    {
      listener.Close();
    }

    private void Serve()
    {
      while (true)
      {
        HttpListenerContext context;
        try
        {
          context = listener.GetContext();
        }
        catch (Exception)
        {
          // Close makes the waiting GetContext throw.
          return;
        }
        var route = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
        var auth = context.Request.Headers["Authorization"] ?? "";
        (string Name, string Kind) device;
        if (route == "POST /v1/devices/pair") Pair(context);
        else if (route != "POST /v1/agent/heartbeat" && route != "GET /v1/agent/policy") Reply(context, 404, new { error = "no such call: " + route });
        else if (!auth.StartsWith("Bearer ") || !Devices.TryGetValue(auth.Substring(7), out device)) Reply(context, 401, new { error = "missing or unknown bearer token" });
        else if (route == "GET /v1/agent/policy") Reply(context, 200, new { locked = Locked, childName });
        else
        {
          Console.WriteLine("heartbeat: " + device.Name + " (" + device.Kind + ")");
          Reply(context, 200, new { });
        }
      }
    }

    private void Pair(HttpListenerContext context)
    {
      Dictionary<string, object> fields;
      using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
        fields = json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
      var given = Text(fields, "pairingCode");
      if (string.IsNullOrEmpty(given)) Reply(context, 400, new { error = "pairing code is empty" });
      else if (given != code) Reply(context, 404, new { error = "unknown pairing code: " + given });
      else
      {
        var token = Guid.NewGuid().ToString("N");
        var device = (Name: Text(fields, "name"), Kind: Text(fields, "kind"));
        Devices[token] = device;
        Console.WriteLine("paired: " + device.Name + " (" + device.Kind + ")");
        Reply(context, 200, new { token });
      }
    }

    private static string Text(Dictionary<string, object> fields, string key)
    {
      return fields.TryGetValue(key, out var value) ? value as string : null;
    }

    private void Reply(HttpListenerContext context, int status, object body)
    {
      var data = Encoding.UTF8.GetBytes(json.Serialize(body));
      context.Response.StatusCode = status;
      context.Response.ContentType = "application/json; charset=utf-8";
      context.Response.ContentLength64 = data.Length;
      context.Response.OutputStream.Write(data, 0, data.Length);
      context.Response.Close();
    }
  }
}
