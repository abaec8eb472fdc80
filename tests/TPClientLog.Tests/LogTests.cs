/*
 * Exercises the static Log class through xunit facts. Each test calls Log.Init with a fresh
 * temporary folder, drives Write, OutputLog, engine Debug calls or the send methods, and then
 * checks one of four places: what reached Application.logMessageReceived, the daily files, the
 * sendLogCache file under the persistent data path, or uploads caught by an HttpListener on a free
 * loopback port and decoded with LogServer.Receive. Log keeps static settings, so several tests
 * put back the flags they change before they end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Typhoon.Client.Base;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TPClientLog.Tests
{
    public class LogTests
    {
        static string NewDir()
        {
            return Directory.CreateTempSubdirectory("tplog").FullName;
        }

        // A log server stand-in on a free loopback port.
        static HttpListener Listen(out string url)
        {
            // Binding to port 0 lets the system pick a free port; the probe is stopped at once so
            // the HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/log/";
            probe.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            return listener;
        }

        // The next upload, or null when none arrives within the time.
        static Dictionary<string, string> Receive(HttpListener listener, int milliseconds = 5000)
        {
            // Waiting with a bound makes a missing upload show up as null, which the later tests
            // assert to prove that nothing was sent.
            var context = listener.GetContextAsync();
            return context.Wait(milliseconds) ? LogServer.Receive(context.Result) : null;
        }

        [Fact]
        public void WriteEchoesListedSubsystemsAndErrorsToTheConsole()
        {
            var seen = new List<(string, LogType)>();
            Application.LogCallback handler = (condition, stackTrace, type) => seen.Add((condition, type));
            Application.logMessageReceived += handler;
            // Only "Net" and "UI" are listed, and the level is INFO. The asserts therefore expect
            // four echoes: net, ui, the ERROR from the unlisted Other, and the bad format string,
            // which is kept as raw text. The unlisted INFO and the DEBUG below the level are
            // expected to be dropped.
            Log.Init(NewDir(), "", "Net+UI", 1, 2, LogLevel.INFO, LogOutdevice.eConsole);
            Log.Write(LogLevel.INFO, "Net", "net {0}", 1);
            Log.Write(LogLevel.WARN, "UI", "ui");
            Log.Write(LogLevel.INFO, "Other", "other");
            Log.Write(LogLevel.ERROR, "Other", "boom");
            Log.Write(LogLevel.DEBUG, "Net", "dropped");
            Log.Write(LogLevel.INFO, "Net", "bad {x}", 1);
            Application.logMessageReceived -= handler;

            // INFO, WARN and ERROR are expected to arrive as LogType Log, Warning and Error
            // respectively.
            Assert.Contains(seen, s => s.Item1.StartsWith("[INFO] ") && s.Item1.EndsWith(", net 1") && s.Item2 == LogType.Log);
            Assert.Contains(seen, s => s.Item1.StartsWith("[WARN] ") && s.Item1.EndsWith(", ui") && s.Item2 == LogType.Warning);
            Assert.Contains(seen, s => s.Item1.StartsWith("[ERROR] ") && s.Item1.EndsWith(", boom") && s.Item2 == LogType.Error);
            Assert.Contains(seen, s => s.Item1.EndsWith(", bad {x}"));
            Assert.DoesNotContain(seen, s => s.Item1.Contains("other") || s.Item1.Contains("dropped"));
            Assert.Equal(4, seen.Count);
        }

        [Fact]
        public void OutputLogAppendsListedSubsystemsToDailyFiles()
        {
            string dir = NewDir();
            // The folder is deleted after the first OutputLog, so the later writes check that the
            // day folder is made again.
            Log.Init(dir, "", "Net+UI", 1, 2, LogLevel.DEBUG, LogOutdevice.eLocal);
            Log.OutputLog();
            Directory.Delete(dir, true);
            Log.Write(LogLevel.INFO, "Net", "n1");
            Log.Write(LogLevel.WARN, "UI", "u1");
            Log.Write(LogLevel.INFO, "Other", "o1");
            Log.OutputLog();
            Log.Write(LogLevel.DEBUG, "Net", "n2");
            Log.OutputLog();

            string day = dir + "/PkmonLog/" + DateTime.Now.ToString("yyyy-MM-dd");
            string[] net = File.ReadAllLines(day + "/Net.log");
            Assert.Equal(2, net.Length);
            // The expected line is "[LEVEL] date time(extra) Device:name, message".
            Assert.Matches(@"^\[INFO\] \d{4}-\d\d-\d\d \d\d:\d\d:\d\d\(.+\) Device:" + Regex.Escape(SystemInfo.deviceName) + ", n1$", net[0]);
            Assert.Matches(@"^\[DEBUG\] .*, n2$", net[1]);
            Assert.Matches(@"^\[WARN\] .*, u1$", Assert.Single(File.ReadAllLines(day + "/UI.log")));
            Assert.False(File.Exists(day + "/Other.log"));

            // Past MAX_LOGS (20480) kept messages, the oldest is dropped.
            for (int i = 0; i <= 20480; i++)
            {
                Log.Write(LogLevel.INFO, "UI", "m{0}", i);
            }
            Log.OutputLog();
            string[] ui = File.ReadAllLines(day + "/UI.log");
            Assert.Equal(1 + 20480, ui.Length);
            Assert.EndsWith(", m1", ui[1]);
        }

        [Fact]
        public void AutoSendModeCachesEngineLogsUnlessFiltered()
        {
            string cache = Application.persistentDataPath + "/sendLogCache";
            File.Delete(cache);
            Log.Init(NewDir(), "http://localhost:1/log/", "Net", 1, 2);
            // Calling Init a second time must not double the engine handler, which is why the text
            // is asserted to match only once.
            Log.Init(NewDir(), "http://localhost:1/log/", "Net", 1, 2);
            // A due time of ten minutes keeps the timer from uploading and deleting the cache
            // before it is read.
            Log.uSendLogDueTime = 600000;
            Log.AddFilterKeyword("Secret");
            Log.bAutoSendLog = true;
            Debug.Log("engine kept");
            Debug.Log("engine Secret");
            Debug.Log("engine secret");
            Log.bAutoSendLog = false;

            string text = File.ReadAllText(cache);
            Assert.Single(Regex.Matches(text, "engine kept\n"));
            // The filter is case-sensitive: only "Secret" is held back, and "secret" is kept.
            Assert.Contains("engine secret\n", text);
            Assert.DoesNotContain("Secret", text);
            Assert.True(Log.IsContainFilterKeyword("a Secret b"));
            File.Delete(cache);
        }

        [Fact]
        public void CacheFileIsReadWholeAndDeletedAndStopsGrowingAtItsLimit()
        {
            string path = NewDir() + "/cache";
            Log.WriteLogMsg(path, "a");
            Log.WriteLogMsg(path, "b");
            Log.ReadLogMsg(path);
            // Each entry is stored after a newline. Reading puts the whole text into sendStrInfo
            // and removes the file.
            Assert.Equal("\na\nb", Log.sendStrInfo);
            Assert.False(File.Exists(path));

            // When the file is already at logFileMaxSize, the write is expected to be refused, so
            // the length stays the same.
            File.WriteAllBytes(path, new byte[Log.logFileMaxSize]);
            Log.WriteLogMsg(path, "c");
            Assert.Equal(Log.logFileMaxSize, new FileInfo(path).Length);
        }

        [Fact]
        public void SendWebMsgUploadsTheMessageAndKeepsItAtInfo()
        {
            using HttpListener listener = Listen(out string url);
            var seen = new List<string>();
            Application.LogCallback handler = (condition, stackTrace, type) => seen.Add(condition);
            Application.logMessageReceived += handler;
            // With this Init, client_version is expected to be 7 and source_client 9. Status 1
            // means info is gzipped, and the device id is used as both access_token and mac.
            Log.Init(NewDir(), url, "Default", 7, 9);
            Log.SendWebMsg("hello ü");
            var upload = Receive(listener);
            // With status 0, info is sent as plain text, and the second argument fills both
            // access_token and mac. The status is set back to 1 because it is static.
            Log.infoStutas = 0;
            Log.SendWebMsg("mac1", "plain");
            var plain = Receive(listener);
            Log.infoStutas = 1;
            Application.logMessageReceived -= handler;

            string id = SystemInfo.deviceUniqueIdentifier;
            Assert.Equal(new[] { id, id, "7", "9", "8", "1", "hello ü" },
                new[] { upload["access_token"], upload["mac"], upload["client_version"], upload["source_client"], upload["game_id"], upload["status"], upload["info"] });
            Assert.Equal(new[] { "mac1", "mac1", "0", "plain" }, new[] { plain["access_token"], plain["mac"], plain["status"], plain["info"] });
            Assert.Contains(seen, s => s.StartsWith("[INFO] ") && s.EndsWith(", hello ü"));
        }

        [Fact]
        public void SendLogsUploadsGatheredEngineLogsOnce()
        {
            using HttpListener listener = Listen(out string url);
            Log.Init(NewDir(), url, "Net", 1, 2);
            Debug.Log("engine one");
            Debug.Log("engine two");
            Log.SendLogs();
            string info = Receive(listener)["info"];
            // Nothing new has been gathered, so the one-second wait below is expected to see no
            // upload.
            Log.SendLogs();

            Assert.Contains("engine one\n", info);
            Assert.Contains("engine two\n", info);
            Assert.Null(Receive(listener, 1000));
        }

        [Fact]
        public void AutoSendUploadsTheCacheOnItsTimerUntilTurnedOff()
        {
            using HttpListener listener = Listen(out string url);
            string cache = Application.persistentDataPath + "/sendLogCache";
            File.Delete(cache);
            Log.Init(NewDir(), url, "Net", 1, 2);
            // The short 200 ms timer lets the upload arrive within Receive's five seconds.
            Log.uSendLogDueTime = 200;
            Log.bAutoSendLog = true;
            Debug.Log("auto one");
            var upload = Receive(listener);
            // Once auto-send is off, "auto two" must not recreate the cache or trigger another
            // upload.
            Log.bAutoSendLog = false;
            Debug.Log("auto two");

            Assert.Contains("auto one\n", upload["info"]);
            Assert.False(File.Exists(cache));
            Assert.Null(Receive(listener, 1000));
        }

        [Fact]
        public void CompressRoundTripsAndMD5IsLowerCaseHex()
        {
            string text = "日志 log \"ü\"\n";
            Assert.Equal(text, Log.DeCompress(Log.Compress(text)));
            // "abc" is a known MD5 input, and the expected digest is written in lower case.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Log.GetMD5("abc"));
        }
    }
}
