/*
 * Static logger for a Unity client with two separate paths. Messages passed to Write are filtered
 * by level, kept in memory per subsystem and echoed to the Unity console; OutputLog later appends
 * them to dated files on disk. Separately, Init subscribes to Unity's log event, so every engine
 * log is collected into a cache file or a memory list, and SendLogs drains that store and posts it
 * to the web path as a Base64 JSON form field, optionally gzip-compressed. Init must run first:
 * until it sets the subsystem list, nothing reaches the console or disk, and without a web path
 * nothing is collected.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.GZip;

namespace Typhoon.Client.Base
{
    /// <summary>
    /// The numeric order matters: AddLog drops any level below m_outputLevel, so with INFO set,
    /// DEBUG (1) is discarded while WARN (3) is kept. END matches none of the console branches, so
    /// it is stored but never printed.
    /// </summary>
    public enum LogLevel
    {
        DEBUG = 1,
        INFO = 2,
        WARN = 3,
        ERROR = 4,
        END,
    }

    /// <summary>
    /// Values combine with |; for example eConsole | eLocal (3) enables both the console echo and
    /// the file flush.
    /// </summary>
    [System.Flags]
    public enum LogOutdevice
    {
        eConsole = 1 << 0,
        eLocal = 1 << 1,
        eWeb = 1 << 2,
    }

    public static class Log
    {
        /// <summary>
        /// One buffered message; LogMsg builds the single line format used for both console and
        /// file output, "[LEVEL] time Device:name, text".
        /// </summary>
        private class LogData
        {
            public LogLevel logLevel;
            public string logSystem;

            public string logContent;
            public string logTime;

            public LogData(string logContent, LogLevel logLevel, string logSystem, string logTime)
            {
                this.logContent = logContent;
                this.logLevel = logLevel;
                this.logSystem = logSystem;
                this.logTime = logTime;
            }

            public string LogMsg()
            {
                return "[" + logLevel.ToString() + "] " + logTime + " Device:" + SystemInfo.deviceName + ", " + logContent;
            }
        }

        /// <summary>
        /// Keyed by subsystem name; AddLog creates each list on first use, and DoLocalLog empties
        /// the lists for listed subsystems.
        /// </summary>
        private static Dictionary<string, List<LogData>> m_logs = new Dictionary<string, List<LogData>>();

        /// <summary>
        /// Engine log entries (condition, newline, stack trace) waiting for SendLogs while
        /// auto-send is off.
        /// </summary>
        private static List<string> m_webLogs = new List<string>();
        private static int MAX_LOGS = 20480;
        private static string m_logPath = "";
        /// <summary>
        /// Subsystem names from Init; while null, both DoConsoleLog and DoLocalLog return at once.
        /// </summary>
        private static string[] m_outputSystem = null;
        private static LogOutdevice m_device = LogOutdevice.eConsole;
        private static string m_webPath = "";
        private static LogLevel m_outputLevel = LogLevel.DEBUG;

        private static bool m_bSendingWeb = false;
        private static bool m_bAutoSendLog = false;
        //发送日志的平台
        private static string game_id = "8";
        //客户端版本
        public static int client_version = 0;
        //渠道
        public static int source_client = 0;
        //key
        private static string web_key = "YOUR_WEB_KEY";
        //发送日志间隔时间
        private static int m_nSendLogPeriod = 300000;

        //过滤机制
        private static List<string> m_filterHold = new List<string>();

        /// <summary>
        /// The setter always disposes any running timer, and when true starts a
        /// System.Threading.Timer whose callback runs SendLogs on a thread-pool thread, first after
        /// m_nSendLogPeriod ms and then every period (300000 ms is five minutes). Set
        /// uSendLogDueTime before enabling, because the period is read only here.
        /// </summary>
        public static bool bAutoSendLog
        {
            get
            {
                return m_bAutoSendLog;
            }
            set
            {
                m_bAutoSendLog = value;
                if (m_timer != null)
                {
                    m_timer.Dispose();
                    m_timer = null;
                }
                if (value)
                {
                    m_timer = new System.Threading.Timer(delegate { SendLogs(); }, null, m_nSendLogPeriod, m_nSendLogPeriod);
                }
            }
        }
        //该值单位是毫秒
        public static int uSendLogDueTime
        {
            // Changing this does not affect a running timer until bAutoSendLog is assigned again.
            set
            {
                m_nSendLogPeriod = value;
            }
            get
            {
                return m_nSendLogPeriod;
            }
        }
        private static System.Threading.Timer m_timer;

        /// <summary>
        /// outputSystem is a '+'-separated list, so "Net+UI" gives {"Net","UI"}; only those
        /// subsystems are echoed (except ERROR) and written to disk. outputNetDir becomes the
        /// upload URL, and if it is empty LogCallback ignores all engine logs.
        /// </summary>
        public static void Init(string outputPathDir, string outputNetDir,
            string outputSystem, int client_version_, int source_client_,
            LogLevel outputLevel = LogLevel.DEBUG, LogOutdevice device = LogOutdevice.eConsole)
        {
            m_logPath = outputPathDir + "/PkmonLog";
            m_outputSystem = outputSystem.Split('+');
            m_device = device;
            m_webPath = outputNetDir;
            m_outputLevel = outputLevel;
            client_version = client_version_;
            source_client = source_client_;
            // The handler is taken off before it is added, so calling Init again does not make every
            // engine log arrive twice.
            UnityEngine.Application.logMessageReceived -= LogCallback;
            UnityEngine.Application.logMessageReceived += LogCallback;
        }

        /// <summary>
        /// All Write overloads end here; the shorter ones fill in the "Default" subsystem and DEBUG
        /// level.
        /// </summary>
        public static void Write(LogLevel level, string logSystem, string format, params object[] args)
        {
            AddLog(level, logSystem, format, args);
        }

        public static void Write(LogLevel level, string format, params object[] args)
        {
            Write(level, defaultLogSystem, format, args);
        }

        public static void Write(string format, params object[] args)
        {
            Write(LogLevel.DEBUG, format, args);
        }

        static void AddLog(LogLevel level, string logSystem, string format, params object[] args)
        {
            //小于添加日志级别，则不添加
            if (m_outputLevel > level)
                return;

            // Wall-clock time plus Unity's Time.time seconds since startup, e.g. "...(12.5)".
            string s_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "(" + Time.time + ")";
            string s_logContent = string.Empty;
            // If the placeholders don't match the arguments, String.Format throws FormatException
            // and the raw format is stored instead, so Write("{0} {1}", 5) records "{0} {1}".
            try
            {
                s_logContent = String.Format(format, args);
            }
            catch (System.Exception)
            {
                s_logContent = format;
            }

            //消息类型，日志消息
            LogData data = new LogData(s_logContent, level, logSystem, s_time);
            if (!m_logs.ContainsKey(logSystem))
            {
                m_logs.Add(logSystem, new List<LogData>());
            }
            // Messages are kept in memory per subsystem until DoLocalLog writes and clears them; past
            // MAX_LOGS the oldest is dropped.
            if (m_logs[logSystem].Count >= MAX_LOGS)
            {
                m_logs[logSystem].RemoveAt(0);
            }
            m_logs[logSystem].Add(data);
            // The message is stored whatever the subsystem, but only listed subsystems are ever
            // flushed, so others just fill up to MAX_LOGS.
            DoConsoleLog(data);
        }

        /// <summary>
        /// Public flush trigger; it writes only when the eLocal flag was given to Init.
        /// </summary>
        public static void OutputLog()
        {
            DoLog();
        }

        static void DoLog()
        {
            if ((m_device & LogOutdevice.eLocal) != 0)
            {
                DoLocalLog();
            }
        }

        /// <summary>
        /// ERROR goes to Debug.LogError before the subsystem check, so errors from any subsystem
        /// are printed; other levels only for listed subsystems. Lines printed here also raise
        /// Unity's log event and so come back through LogCallback.
        /// </summary>
        static void DoConsoleLog(LogData data)
        {
            if (m_outputSystem == null || m_outputSystem.Length <= 0 || (m_device & LogOutdevice.eConsole) == 0)
            {
                return;
            }

            if (data.logLevel == LogLevel.ERROR)
            {
                UnityEngine.Debug.LogError(data.LogMsg());
                return;
            }

            for (int i = 0; i < m_outputSystem.Length; i++)
            {
                string system = m_outputSystem[i];
                if (system != data.logSystem)
                    continue;
 
                if (data.logLevel == LogLevel.ERROR)
                {
                    UnityEngine.Debug.LogError(data.LogMsg());
                }
                else if (data.logLevel == LogLevel.WARN)
                {
                    UnityEngine.Debug.LogWarning(data.LogMsg());
                }
                else if (data.logLevel == LogLevel.INFO)
                {
                    UnityEngine.Debug.Log(data.LogMsg());
                }
                else if (data.logLevel == LogLevel.DEBUG)
                {
                    UnityEngine.Debug.Log(data.LogMsg());
                }
                else
                {
                    continue;
                }
            }
        }

        /// <summary>
        /// For each listed subsystem that has a buffer, appends every line to
        /// m_logPath/yyyy-MM-dd/system.log and then empties the buffer. For example, Init("/data",
        /// ..., "Net+UI", ...) writes /data/PkmonLog/&lt;today&gt;/Net.log and UI.log.
        /// </summary>
        static void DoLocalLog()
        {
            if (m_outputSystem == null || m_outputSystem.Length <= 0 || String.IsNullOrEmpty(m_logPath))
            {
                return;
            }

            for (int i = 0; i < m_outputSystem.Length; i++)
            {
                string system = m_outputSystem[i];
                if (!m_logs.ContainsKey(system))
                {
                    continue;
                }

                DateTime time = System.DateTime.Now;
                string s_time = time.ToString("yyyy-MM-dd");
                string logPath = m_logPath + "/" + s_time;

                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }

                string path = logPath + "/" + system + ".log";
                // FileMode.Append creates the file if it is missing and adds to the end otherwise,
                // so several flushes on one day share one file.
                FileStream file = new FileStream(path, FileMode.Append);
                StreamWriter sw = new StreamWriter(file);
                foreach (LogData logData in m_logs[system])
                {
                    sw.WriteLine(logData.LogMsg());
                }
                sw.Close();
                file.Close();
                // The buffer is cleared only after its lines are written; an exception from file
                // I/O propagates before this point and leaves the buffer in place.
                m_logs[system].Clear();
            }
        }

        /// <summary>
        /// Receives every Unity log message; filter keywords are applied only in auto-send mode,
        /// not to the memory list.
        /// </summary>
        private static void LogCallback(string condition, string stackTrace, LogType type)
        {
            if (string.IsNullOrEmpty(m_webPath) || m_bSendingWeb)
                return;

            // In auto-send mode messages go to a cache file on disk, otherwise they are held in
            // memory, the newest MAX_LOGS of them.
            if (m_bAutoSendLog)
            {
                //过滤发送内容
                if (IsContainFilterKeyword(condition))
                {
                    return;
                }

                string filePath = Application.persistentDataPath + "/sendLogCache";
                WriteLogMsg(filePath, condition + "\n" + stackTrace);
            }
            else
            {
                if (m_webLogs.Count >= MAX_LOGS)
                {
                    m_webLogs.RemoveAt(0);
                }
                m_webLogs.Add(condition + "\n" + stackTrace);
            }
        }

        //追加写入
        public static void WriteLogMsg(string path, string info)
        {
            FileStream fs = new FileStream(path, FileMode.Append);
            if (fs.Length < logFileMaxSize)
            {
                StreamWriter sw = new StreamWriter(fs, Encoding.Default);
                sw.WriteLine(info);
                sw.Close();
            }
            fs.Close();
        }

        //读取，读完之后再删除
        public static void ReadLogMsg(string filePath)
        {
            if (File.Exists(filePath) == false)
            {
                return;
            }
            else
            {
                FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                StreamReader sr = new StreamReader(fs, Encoding.Default);
                sendStrInfo = "";
                while (sr.Peek() != -1)
                {
                    sendStrInfo += "\n" + sr.ReadLine();
                }
                sr.Close();
                fs.Close();
                File.Delete(filePath);
            }
        }

        /// <summary>
        /// Empty text sends nothing. The JSON built below is itself encoded as UTF-8 and Base64, so
        /// with infoStutas 1 the info field is Base64 inside Base64. The form carries fields data
        /// and access_token (the mac value).
        /// </summary>
        public static void SendLogMsg(string mac, string info)
        {
            if (info == "")
            {
                return;
            }
            string logInfo = "";

            // infoStutas 0 sends the text itself, escaped for the JSON; any other value sends it
            // gzip-compressed and Base64-encoded.
            if (infoStutas == 0)
            {
                logInfo = info.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
            }
            else
            {
                logInfo = Compress(info);
            }
            string jsonData = "{" + string.Format("\"mac\":\"{0}\",\"client_version\":\"{1}\", \"source_client\":\"{2}\",\"game_id\":\"{3}\",\"status\":\"{4}\",\"info\":\"{5}\"", mac, client_version, source_client, game_id, infoStutas, logInfo) + "}";
            WWWForm form = new WWWForm();
            byte[] jsonBytes = Encoding.UTF8.GetBytes(jsonData);
            jsonData = Convert.ToBase64String(jsonBytes);
            form.AddField("data", jsonData);
            form.AddField("access_token", mac);
            // The request is started and not awaited; its response and errors are never read.
            new WWW(m_webPath, form);
        }

        /// <summary>
        /// Drains the store that matches the current mode and sends it under the device's unique
        /// identifier; with nothing cached the text is empty and SendLogMsg returns without
        /// sending.
        /// </summary>
        public static void SendLogs()
        {
            // Engine logs raised while sending are not captured.
            m_bSendingWeb = true;
            string info = "";
            if (m_bAutoSendLog)
            {
                sendStrInfo = "";
                ReadLogMsg(Application.persistentDataPath + "/sendLogCache");
                info = sendStrInfo;
            }
            else
            {
                info = string.Join("\n", m_webLogs.ToArray());
                m_webLogs.Clear();
            }
            SendLogMsg(SystemInfo.deviceUniqueIdentifier, info);
            m_bSendingWeb = false;
        }

        /// <summary>
        /// Sends the text at once, then also logs it at INFO in the Default subsystem.
        /// </summary>
        public static void SendWebMsg(string mac, string msg)
        {
            SendLogMsg(mac, msg);
            Write(LogLevel.INFO, msg);
        }

        public static void SendWebMsg(string msg)
        {
            SendLogMsg(SystemInfo.deviceUniqueIdentifier, msg);
            Write(LogLevel.INFO, msg);
        }

        #region MD5
        //MD5
        public static string GetMD5(string data)
        {
            StringBuilder sb = new StringBuilder();
            MD5 md5 = MD5.Create();//实例化一个md5对像
            // 加密后是一个字节类型的数组，这里要注意编码UTF8/Unicode等的选择　
            byte[] md5Data = md5.ComputeHash(Encoding.UTF8.GetBytes(data));
            for (int i = 0; i < md5Data.Length; i++)
            {
                // 将得到的字符串使用十六进制类型格式。格式后的字符是小写的字母，如果使用大写（X）则格式后的字符是大写字符 ，32位
                sb.Append(md5Data[i].ToString("x2"));
            }
            return sb.ToString();
        }
        #endregion

        #region 过滤机制
        /// <summary>
        /// Duplicates are ignored; the list only grows.
        /// </summary>
        public static void AddFilterKeyword(string keyword)
        {
            if (!m_filterHold.Contains(keyword))
            {
                m_filterHold.Add(keyword);
            }
        }

        /// <summary>
        /// Matches by ordinal, case-sensitive substring, so keyword "Net" drops "NetError:
        /// timeout"; with no keywords the result is false.
        /// </summary>
        public static bool IsContainFilterKeyword(string logMsg)
        {
            bool isContain = false;
            foreach (string keyInfo in m_filterHold)
            {
                if (logMsg.Contains(keyInfo))
                {
                    isContain = true;
                    break;
                }
            }
            return isContain;
        }
        #endregion

        #region 压缩算法, UTF8
        /// <summary> 
        /// GZip压缩
        /// </summary> 
        /// <param name="uncompressedString">待压缩字符串</param> 
        /// <returns>压缩后字符串</returns> 
        public static string Compress(string uncompressedString)
        {
            byte[] uncompressedBytes = Encoding.UTF8.GetBytes(uncompressedString);

            MemoryStream ms = new MemoryStream();
            GZipOutputStream zip_stream = new GZipOutputStream(ms);
            zip_stream.Write(uncompressedBytes, 0, uncompressedBytes.Length);
            zip_stream.Close();
            byte[] compressedBytes = ms.ToArray();
            return Convert.ToBase64String(compressedBytes, 0, compressedBytes.Length);
        }

        /// <summary> 
        /// GZip解压
        /// </summary> 
        /// <param name="compressedString">待解压的字符串</param> 
        /// <returns>解压后的字符串</returns> 
        public static string DeCompress(string compressedString)
        {
            byte[] compressedBytes = Convert.FromBase64String(compressedString);
            MemoryStream ms = new MemoryStream(compressedBytes);
            GZipInputStream zip_stream = new GZipInputStream(ms);
            MemoryStream output = new MemoryStream();
            byte[] buffer = new byte[1024];
            while (true)
            {
                int size = zip_stream.Read(buffer, 0, buffer.Length);
                if (size > 0)
                {
                    output.Write(buffer, 0, size);
                }
                else
                {
                    break;
                }
            }
            zip_stream.Close();
            return Encoding.UTF8.GetString(output.ToArray());
        }
        #endregion

        #region Config
        /// <summary>
        /// 写文件上报尺寸
        /// </summary>
        public static uint logFileMaxSize = 1024 * 300;

        /// <summary>
        /// 发送日志格式 0文本格式，1；GZip压缩
        /// </summary>
        public static byte infoStutas = 1;
        public static readonly string defaultLogSystem = "Default";
        /// <summary>
        /// Hand-off buffer: ReadLogMsg fills it and SendLogs reads it.
        /// </summary>
        public static string sendStrInfo = "";
        #endregion
    }
}
