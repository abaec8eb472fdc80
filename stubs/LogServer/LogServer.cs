// A small stand-in for the game's log server, which cannot be had here. It listens on the URL given
// as its argument (such as http://127.0.0.1:8089/log/) and prints what each upload carries.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Web;

public static class LogServer
{
    public static void Main(string[] args)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(args[0]);
        listener.Start();
        Console.WriteLine("Listening on " + args[0]);
        while (true)
        {
            foreach (KeyValuePair<string, string> field in Receive(listener.GetContext()))
            {
                Console.WriteLine(field.Key + ": " + field.Value);
            }
            Console.WriteLine();
        }
    }

    // Reads one POSTed form, decodes it and answers 200. Returns access_token, the JSON's fields and
    // info as text (gunzipped unless status is "0").
    public static Dictionary<string, string> Receive(HttpListenerContext context)
    {
        NameValueCollection form;
        using (StreamReader reader = new StreamReader(context.Request.InputStream))
        {
            form = HttpUtility.ParseQueryString(reader.ReadToEnd());
        }
        Dictionary<string, string> upload = new Dictionary<string, string>();
        upload["access_token"] = form["access_token"];
        string json = Encoding.UTF8.GetString(Convert.FromBase64String(form["data"]));
        foreach (JsonProperty field in JsonDocument.Parse(json).RootElement.EnumerateObject())
        {
            upload[field.Name] = field.Value.GetString();
        }
        if (upload["status"] != "0")
        {
            using (GZipStream zip = new GZipStream(new MemoryStream(Convert.FromBase64String(upload["info"])), CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(zip, Encoding.UTF8))
            {
                upload["info"] = reader.ReadToEnd();
            }
        }
        context.Response.StatusCode = 200;
        context.Response.Close();
        return upload;
    }
}
