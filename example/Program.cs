// The library's example: a game's calls to Log, with the log folder and the log server URL as its
// arguments, such as: dotnet run --project example -- /tmp/tplog http://127.0.0.1:8089/log/
using System;
using System.IO;
using System.Threading;
using Typhoon.Client.Base;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        Log.Init(args[0], args[1], "Net+UI", 100, 3, LogLevel.DEBUG, LogOutdevice.eConsole | LogOutdevice.eLocal);
        Log.Write(LogLevel.DEBUG, "Net", "connecting to {0}", "game server");
        Log.Write(LogLevel.WARN, "UI", "panel {0} missing", "Shop");
        Log.Write(LogLevel.INFO, "Battle", "kept, not echoed: Battle is not listed");
        Log.Write(LogLevel.ERROR, "Battle", "an error is echoed whatever its subsystem");
        Debug.Log("an engine message");
        Log.OutputLog();
        Log.SendWebMsg("player reached level 5");
        Log.SendLogs();
        Thread.Sleep(1000);
        foreach (string path in Directory.GetFiles(args[0] + "/PkmonLog", "*.log", SearchOption.AllDirectories))
        {
            Console.WriteLine("Written: " + path);
        }
    }
}
