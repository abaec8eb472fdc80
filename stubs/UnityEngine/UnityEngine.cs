// A plain stand-in for the Unity engine, which cannot run here: only the members that
// src/TPClientLog.cs calls, each doing the real work on this machine.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception,
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        // A folder of this program's own under the temporary folder, made when first asked for.
        public static string persistentDataPath
        {
            get
            {
                return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "persistentDataPath", AppDomain.CurrentDomain.FriendlyName)).FullName;
            }
        }

        internal static void Raise(object message, LogType type)
        {
            Console.WriteLine(message);
            LogCallback callback = logMessageReceived;
            if (callback != null)
            {
                // Frames of Debug and of this method are left out, as the engine leaves out its own.
                callback(message + "", new StackTrace(2, true).ToString(), type);
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Application.Raise(message, LogType.Log);
        }

        public static void LogWarning(object message)
        {
            Application.Raise(message, LogType.Warning);
        }

        public static void LogError(object message)
        {
            Application.Raise(message, LogType.Error);
        }
    }

    public static class Time
    {
        private static readonly DateTime s_start = Process.GetCurrentProcess().StartTime;

        public static float time
        {
            get
            {
                return (float)(DateTime.Now - s_start).TotalSeconds;
            }
        }
    }

    public static class SystemInfo
    {
        public static string deviceName
        {
            get
            {
                return Environment.MachineName;
            }
        }

        // The SHA-1 of this machine's id (its name where it has none), so it stays the same here.
        public static string deviceUniqueIdentifier
        {
            get
            {
                string id = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
                return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(id))).ToLowerInvariant();
            }
        }
    }

    public class WWWForm
    {
        internal List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value)
        {
            fields.Add(new KeyValuePair<string, string>(fieldName, value));
        }
    }

    public class WWW
    {
        private static HttpClient s_client = new HttpClient();

        // Starts a POST of the form's fields, application/x-www-form-urlencoded, and does not wait for
        // it; as in the engine, a failure is not thrown to the caller.
        public WWW(string url, WWWForm form)
        {
            FormUrlEncodedContent content = new FormUrlEncodedContent(form.fields);
            Task.Run(() => s_client.PostAsync(url, content));
        }
    }
}
