/*
 * Writes application events to the Windows event log, to a file through the NLog logger named
 * mesh, and to a trace file through the logger named trace, and forwards trace text to
 * SoftwareManager when remote tracing is on. InstallLog must run first: it sets the source name,
 * without which Log, LogToFile and StartTrace return at once, and it computes the log file paths.
 * The paths live in static fields guarded by one lock. ExtendNLogConfig pushes them into the NLog
 * file targets both when they change and after every NLog configuration reload. The entry points
 * Log, LogToFile and Trace swallow their own exceptions, so a logging failure does not reach the
 * caller.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;
using System.Linq;
using NLog;
using System.Runtime.CompilerServices;
using MeshInterface;
using System.IO;
using NLog.Layouts;
using MeshServersCommon.code.Logging;

namespace MeshServersCommon
{
    /// <summary>
    /// MeshLogger class handle EMA logs:
    ///  - Display EMA windows log on eventviewer
    ///  - Log into file if present.
    ///  - Log trace into file if enabled
    /// </summary>
    public class MeshLogger
    {
        /// <summary>
        /// Name given to InstallLog and used as the Windows event source. Null means not installed
        /// or already uninstalled, and Log, LogToFile and StartTrace then do nothing.
        /// </summary>
        private static string SourceName = null;
        /// <summary>
        /// File-name form of the source: the same string with spaces removed unless InstallLog is
        /// told the name is fixed, e.g. "Swarm Server" becomes "SwarmServer".
        /// </summary>
        private static string SourceNameEx = null;
        /// <summary>
        /// Windows event log that every event source created here is registered under, and that
        /// UninstallLog deletes at the end.
        /// </summary>
        private static string LogName = "EMA Events";
        /// <summary>
        /// Resource file for messages, parameters and categories, looked up in the application's
        /// startup folder when an event source is created.
        /// </summary>
        private static string DescriptionFile = "EventLogDescription.dll";

        /// <summary>
        /// Switches set from outside. Both start off, so until a caller turns them on, Log writes
        /// neither the file log nor the Windows event.
        /// </summary>
        public static bool FileLogActive = false;
        public static bool WindowsLogActive = false;

        /// <summary>
        /// Loggers fetched by name. The computed paths are applied to the file targets tracelogfile
        /// and meshlogfile, not to these logger objects.
        /// </summary>
        private static readonly NLog.Logger traceLogger = LogManager.GetLogger("trace");
        private static readonly NLog.Logger meshLogger = LogManager.GetLogger("mesh");
        /// <summary>
        /// Guards the three path fields below, so a log call that rechecks the folder and a
        /// StartTrace that sets the trace path cannot interleave their writes and NLog updates.
        /// </summary>
        private static Object _pathUpdateLock = new Object();
        /// <summary>
        /// Folder the current paths were built from. It starts empty, so while
        /// MeshUtils.LogFilePath is also empty, CheckLogPathAndUpdate computes no path.
        /// </summary>
        private static string _overalPathFolder = string.Empty;
        /// <summary>
        /// Full paths for the trace and mesh file targets. They stay null until computed, and
        /// ExtendNLogConfig skips any that is null or blank, which leaves the nlog.config value in
        /// place.
        /// </summary>
        private static string _traceLogFilePath = null;
        private static string _meshLogFilePath = null; 

        static MeshLogger()
        {
            // Registered once per process, so every later reload of the NLog configuration applies
            // the computed paths again.
            LogManager.ConfigurationReloaded += LogManager_ConfigurationReloaded;
        }

        /// <summary>
        /// Occurs when NLog config has been reloaded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void LogManager_ConfigurationReloaded(object sender, NLog.Config.LoggingConfigurationReloadedEventArgs e)
        {
            // A reload builds the targets again from the configuration file, which drops the file
            // names set at run time; this restores them.
            ExtendNLogConfig();
        }


        /// <summary>
        /// Extend nlog.config settings during execution
        /// / </summary>
        private static void ExtendNLogConfig()
        {
            // Records whether any target was changed, so existing loggers are reconfigured only
            // when needed.
            bool needToUpdate = false;
            if (!string.IsNullOrWhiteSpace(_traceLogFilePath))
            {
                // A missing target, or one that is not a FileTarget, throws here as a null
                // reference or invalid cast. The error is logged and the mesh target is still
                // tried.
                try
                {
                    ((NLog.Targets.FileTarget)LogManager.Configuration.FindTargetByName("tracelogfile")).FileName = _traceLogFilePath;
                                        
                    needToUpdate = true;
                }
                catch (Exception ex)
                {
                    traceLogger.Error(ex, "failed to set new tracelogfile path");
                }
            } 

            if (!string.IsNullOrWhiteSpace(_meshLogFilePath))
            {
                try
                {
                    ((NLog.Targets.FileTarget)LogManager.Configuration.FindTargetByName("meshlogfile")).FileName = _meshLogFilePath;
                    
                    needToUpdate = true;
                }
                catch (Exception ex)
                {
                    meshLogger.Error(ex, "failed to set new meshlogfile path");
                }
            }

            if (needToUpdate)
            {
                // Existing loggers keep their old target settings until reconfigured, so this
                // makes the new FileName take effect.
                LogManager.ReconfigExistingLoggers();
            }
        }

        /// <summary>
        /// Checks whether to update log file path
        /// </summary>
        /// <param name="isAtInstall">
        /// It true, file target will be checked as well, otherwise check admin log file target
        /// </param>
        /// <param name="isSourceFixed">
        /// If true, it will use source name passed at install as file name without "EMALog-" and ".txt".
        /// </param>
        private static void CheckLogPathAndUpdate(bool isAtInstall = false, bool isSourceFixed = false)
        {
            lock (_pathUpdateLock)
            {
                // Paths are rebuilt only when the configured folder differs from the cached one;
                // otherwise the call costs one string comparison. A later call with isAtInstall
                // true therefore leaves the trace path alone if the folder has not changed.
                if(_overalPathFolder != MeshUtils.LogFilePath)
                {
                    _overalPathFolder = MeshUtils.LogFilePath;

                    string path;
                    // Example with folder Logs and source "Swarm Server": fixed gives Logs\Swarm
                    // Server, because SourceNameEx keeps its spaces when fixed; not fixed gives
                    // Logs\EMALog-SwarmServer.txt.
                    if (isSourceFixed)
                    {
                        path = Path.Combine(_overalPathFolder, SourceNameEx);
                    }
                    else
                    {
                        path = Path.Combine(_overalPathFolder, "EMALog-" + SourceNameEx) + ".txt";
                    }
                    _meshLogFilePath = path;

                    // The trace path follows the folder only during install, e.g.
                    // Logs\TraceLog-SwarmServer.txt; on other calls it keeps whatever InstallLog
                    // or StartTrace last set.
                    if (isAtInstall)
                    {
                        _traceLogFilePath = Path.Combine(_overalPathFolder, "TraceLog-" + SourceNameEx) + ".txt";
                    }
                                        
                    // Pushed to NLog while still inside the lock, so the fields and the targets
                    // change together.
                    ExtendNLogConfig();
                }
            }
        }

        /// <summary>
        /// Installs all logs
        /// </summary>
        /// <param name="source">
        /// This will be used for file target if isSourceFixed set to true
        /// otherwise it will add 'EMALog-' and '.txt' in front and backward
        /// </param>
        /// <param name="isSourceFixed">
        /// If true, it will use source name passed as file name
        /// otherwise it will add 'EMALog-' and '.txt'
        /// </param>
        public static void InstallLog(string source, bool isSourceFixed = false, bool bWebServer = false)
        {
            try
            {
                // for admin executable no need to create window event
                if (!bWebServer) //casue exception as aspnet account doesn't have permission
                {
                    // If creating any source throws, the outer catch returns before SourceName is
                    // set, so the logger stays inactive.
                    CreateEventSource("Swarm Server");
                    CreateEventSource("AJAX Server");
                    CreateEventSource("Manageability Server");
                    CreateEventSource("Recovery Server");
                }
                
                // Both names are set together; SourceNameEx is then stripped of spaces unless the
                // name is used as a literal file name.
                SourceName = SourceNameEx = source;
                if (!isSourceFixed)
                {
                    SourceNameEx = source.Replace(" ", "");
                }

                try
                {
                    // Computes both file paths, the trace path included. A failure here is logged
                    // but leaves SourceName set, so logging still proceeds with the earlier
                    // targets.
                    CheckLogPathAndUpdate(true, isSourceFixed);
                }
                catch (Exception ex) //there might be exception as Users group doesn't have create file permission
                {
                    meshLogger.Error(ex, "InstallLog: unable to set EMA log file locaion");
                }
            }
            catch (Exception)
            {
            }
        }

        public static void UninstallLog()
        {
            try
            {
                // Cleared first so that logging stops even if a deletion below throws. Any such
                // throw skips every deletion after it.
                SourceName = null;
                SourceNameEx = null;

                // Each of five sources is checked and deleted if present, and then the whole log
                // is removed.
                if (EventLog.SourceExists("Swarm Server"))
                {
                    EventLog.DeleteEventSource("Swarm Server");
                }
                if (EventLog.SourceExists("AJAX Server"))
                {
                    EventLog.DeleteEventSource("AJAX Server");
                }
                if (EventLog.SourceExists("File Actions Server"))
                {
                    EventLog.DeleteEventSource("File Actions Server");
                }
                if (EventLog.SourceExists("Manageability Server"))
                {
                    EventLog.DeleteEventSource("Manageability Server");
                }
                if (EventLog.SourceExists("Recovery Server"))
                {
                    EventLog.DeleteEventSource("Recovery Server");
                }
                if (EventLog.Exists(LogName))
                {
                    EventLog.Delete(LogName);
                }
            }
            catch (Exception)
            {
            }
        }

        private static void CreateEventSource(String source)
        {
            // Only a new source is registered and announced; an existing source is left as it is.
            if (!EventLog.SourceExists(source))
            {
                // Registers the source under the EMA Events log, with message, parameter and
                // category resources all pointing at the DLL beside the executable.
                EventLog.CreateEventSource(
                    new EventSourceCreationData(source, LogName)
                    {
                        // Set the message resource file that the event source is associated with    
                        MessageResourceFile = System.Windows.Forms.Application.StartupPath + "\\" + DescriptionFile,
                        //CategoriesResourceFile is DescriptionFile dll
                        ParameterResourceFile = System.Windows.Forms.Application.StartupPath + "\\" + DescriptionFile,
                        CategoryCount = 4,
                        CategoryResourceFile = System.Windows.Forms.Application.StartupPath + "\\" + DescriptionFile
                    });

                // Write event to event log
                EventLog.WriteEntry(source, "Log creation", EventLogEntryType.Information, 106, 1);
            }
        }

        /// <summary>
        /// Category numbers passed to the Windows event log through GetCategorie.
        /// </summary>
        private enum Categories
        {
            Install = 1,
            Database = 2,
            Information = 3,
            State = 4,
            Exception = 5
        }

        /// <summary>
        /// Selects between the trace logger and the mesh file logger in the private helpers.
        /// </summary>
        private enum LoggerType
        {
            Trace,
            File
        }

        /// <summary>
        /// The values double as Windows event IDs: Log converts the message to its number, so
        /// ServerStart is written as event 101.
        /// </summary>
        public enum Message
        {
            Test = 100,
            ServerStart = 101,
            ServerStop = 102,
            ServerFault = 103,
            Exception = 104,
            Information = 105,
            LogCreation = 106,
            InvalidFile = 107,
            Warning = 108,
            DbInfo = 109,
            DbWarning = 110,
            DbError = 111
        }

        /// <summary>
        /// Maps each message to its event category; any value not listed falls back to Information.
        /// </summary>
        private static Categories GetCategorie(Message msg)
        {
            switch (msg)
            {
                case Message.Test: return Categories.Information;
                case Message.ServerStart: return Categories.State;
                case Message.ServerStop: return Categories.State;
                case Message.ServerFault: return Categories.State;
                case Message.Exception: return Categories.Exception;
                case Message.Information: return Categories.Information;
                case Message.LogCreation: return Categories.Install;
                case Message.InvalidFile: return Categories.Exception;
                case Message.Warning: return Categories.Information;
                case Message.DbInfo: return Categories.Database;
                case Message.DbWarning: return Categories.Database;
                case Message.DbError: return Categories.Database;
                default: return Categories.Information;
            }
        }

        /// <summary>
        /// Maps each message to a Windows entry type; Test becomes a success audit and any unlisted
        /// value becomes Warning.
        /// </summary>
        private static EventLogEntryType GetEventType(Message msg)
        {
            switch (msg)
            {
                case Message.Test: return EventLogEntryType.SuccessAudit;
                case Message.ServerStart: return EventLogEntryType.Information;
                case Message.ServerStop: return EventLogEntryType.Information;
                case Message.ServerFault: return EventLogEntryType.Error;
                case Message.Exception: return EventLogEntryType.Error;
                case Message.Information: return EventLogEntryType.Information;
                case Message.LogCreation: return EventLogEntryType.Information;
                case Message.InvalidFile: return EventLogEntryType.Error;
                case Message.Warning: return EventLogEntryType.Warning;
                case Message.DbInfo: return EventLogEntryType.Information;
                case Message.DbWarning: return EventLogEntryType.Warning;
                case Message.DbError: return EventLogEntryType.Error;
                default: return EventLogEntryType.Warning;
            }
        }
        
        
       /// <summary>
        /// Processing windows event
        /// </summary>
        /// <param name="type"></param>
        /// <param name="message"></param>
        /// <param name="loggerType"></param>
        /// <param name="memberName"></param>
        /// <param name="filePath"></param>
        private static void Log(SoftwareManager.EventSeverity type, string message, LoggerType loggerType = LoggerType.Trace, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "")
        {
            // The path is shortened to its last segment only when the chosen logger reports itself
            // enabled for this severity; otherwise the full string is passed.
            var logger = (loggerType == LoggerType.File) ? meshLogger : traceLogger;
            var logFilePath = filePath;
            if (logger.IsEnabled(type))
            {
                logFilePath = System.IO.Path.GetFileName(filePath);
            }
            
            // Console goes to NLog Trace, Information to Info, Warning to Warn and Error to Error.
            // Any other severity writes nothing.
            switch (type)
            {
                case SoftwareManager.EventSeverity.Console:
                    {
                        logger.Trace(_logMessageTemplate, memberName, logFilePath, message);
                        break;
                    }
                case SoftwareManager.EventSeverity.Information:
                    {
                        logger.Info(_logMessageTemplate, memberName, logFilePath, message);
                        break;
                    }
                case SoftwareManager.EventSeverity.Warning:
                    {
                        logger.Warn(_logMessageTemplate, memberName, logFilePath, message);
                        break;
                    }
                case SoftwareManager.EventSeverity.Error:
                    {
                        logger.Error(_logMessageTemplate, memberName, logFilePath, message);
                        break;
                    }
                default:
                    return;
            }
        }

        /// <summary>
        /// Logs event to file
        /// 
        /// Log Level Definition:
        /// FATAL	Something bad happened; application is going down
        /// ERROR	Something failed; application may or may not continue
        /// WARN	Something unexpected; application will continue
        /// INFO	Normal behavior like mail sent, user updated profile etc.
        /// DEBUG	For debugging; executed query, user authenticated, session expired
        /// TRACE	For trace debugging; begin method X, end method X
        /// mapping to NLog Log Level:
        /// Fatal
        /// Error
        /// Warn
        /// Info
        /// Debug
        /// Trace
        /// 
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="data"></param>
        /// <param name="functionName"></param>
        /// <param name="filePath"></param>
        /// <param name="loggerType"></param>
        private static void NLog(Message msg, string data, string functionName, string filePath, LoggerType loggerType)
        {
            // Same logger choice and path shortening as the severity-based helper, keyed on the
            // message instead.
            var logger = (loggerType == LoggerType.File) ? meshLogger : traceLogger;
            var logFilePath = filePath;
            if(logger.IsEnabled(msg))
            {
                logFilePath = System.IO.Path.GetFileName(filePath);
            }

            // Test goes to Debug. Server start and stop, information, log creation and DbInfo go
            // to Info. Faults, exceptions, invalid files and DbError go to Error. Warning,
            // DbWarning and anything else go to Warn.
            switch (msg)
            {
                case Message.Test:
                    {
                        logger.Debug(_logMessageTemplate, functionName, logFilePath, data);
                        break;
                    }

                case Message.ServerStart:
                case Message.ServerStop:
                case Message.Information:
                case Message.LogCreation:
                case Message.DbInfo:
                    {
                        logger.Info(_logMessageTemplate, functionName, logFilePath, data);
                        break;
                    }
                case Message.ServerFault:
                case Message.Exception:
                case Message.InvalidFile:
                case Message.DbError:
                    {
                        logger.Error(_logMessageTemplate, functionName, logFilePath, data);
                        break;
                    }
                default:
                    {
                        logger.Warn(_logMessageTemplate, functionName, logFilePath, data);
                        break;
                    }
            }
        }

        /// <summary>
        /// Gets exception information from an object
        /// </summary>
        /// <param name="ex"></param>
        public static string GetExceptionData(Exception ex)
        {
            // Level 0 is the outer exception and each nested inner exception adds one. An
            // exception wrapping a single inner one yields Level(0) and Level(1) pairs.
            int level = 0;
            StringBuilder sb = new StringBuilder();

            // Leading empty line, so the text starts on its own line when appended after a
            // message.
            sb.AppendLine("");
            sb.AppendLine(string.Format("Exception  Level({0}):{1}", level, ex.Message));
            sb.AppendLine(string.Format("StackTrace Level({0}):{1}", level, ex.StackTrace));

            if (ex.InnerException != null)
            {
                for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
                {
                    level++;
                    sb.AppendLine(string.Format("Exception  Level({0}):{1}", level, inner.Message));
                    sb.AppendLine(string.Format("StackTrace Level({0}):{1}", level, inner.StackTrace));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Function name, then the file or type name, then the message, e.g. Start - Server.cs -
        /// EVENT: ServerStart, ready.
        /// </summary>
        private const string _logMessageTemplate = "{0} - {1} - {2}";

        /// <summary>
        /// Display windows log/trace log/file log
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="data"></param>
        /// <param name="traceFrameLevel"></param>
        /// <param name="ex"></param>
        public static void Log(Message msg, object data, string memberName="", string filePath="", int traceFrameLevel = 1, Exception ex = null)
        {
            // Nothing is logged before InstallLog or after UninstallLog, nor for a null payload.
            if (SourceName == null || data == null)
                return;

            try
            {
                // The event ID is the message number, and the data becomes the single insertion
                // string for the message text in the resource DLL.
                if (WindowsLogActive)
                {
                    // Writing Event to viewer
                    var eventInstance = new EventInstance(Convert.ToInt32(msg), (int)GetCategorie(msg), GetEventType(msg));
                    EventLog.WriteEvent(SourceName, eventInstance, new object[] { data });
                }

                var message = data.ToString();

                // Frame 1 is the method that called Log. A wrapper that logs on behalf of its own
                // caller passes 2, so the reported name is that caller's.
                var stackFrame = new StackTrace().GetFrame(traceFrameLevel);
                var functionName = stackFrame.GetMethod().Name;
                // The declaring type's assembly-qualified name, not a source path, is passed on in
                // the file-name slot. It may be null, as the ?. allows.
                var functionDeclaringTypeName = stackFrame.GetMethod().DeclaringType?.AssemblyQualifiedName;
                
                if (ex != null)
                {
                    message = message + " " + GetExceptionData(ex);
                }

                // Tracing is also true during remote tracing, so the trace logger is written even
                // when no local trace was started.
                if (Tracing || FileLogActive) // Writing event in file
                {
                    // Example: ServerStart with data "ready" becomes EVENT: ServerStart, ready.
                    string meshMessage = string.Format("EVENT: {0}, {1}", msg.ToString(), message);
                    if (FileLogActive)
                    {
                        // The folder is checked before each file write, so a changed log folder
                        // takes effect at the next message.
                        CheckLogPathAndUpdate();
                        NLog(msg, meshMessage, functionName, functionDeclaringTypeName, LoggerType.File);
                    }

                    if (Tracing)
                    {
                        NLog(msg, meshMessage, functionName, functionDeclaringTypeName, LoggerType.Trace);
                        // The forwarded text carries the EVENT prefix and any exception details.
                        TraceSoftwareManager(meshMessage);
                    }
                }                
            }
            catch (Exception)
            {

            }
        }
        
        /// <summary>
        /// Logs message to group policy log
        /// </summary>
        /// <param name="message"></param>
        /// <param name="type"></param>
        /// <param name="ex"></param>
        /// <param name="traceFrameLevel"></param>
        public static void LogToFile(string message, SoftwareManager.EventSeverity type, Exception ex = null, int traceFrameLevel = 1)
        {
            // Needs both the file switch and an installed source; otherwise it returns before any
            // work.
            if (!FileLogActive || SourceName == null) return;
            try
            {
                CheckLogPathAndUpdate();

                var stackFrame = new StackTrace().GetFrame(traceFrameLevel);
                var functionName = stackFrame.GetMethod().Name;
                // An empty string replaces a null declaring type, so the helper always receives a
                // value.
                var functionDeclaringTypeName = stackFrame.GetMethod().DeclaringType?.AssemblyQualifiedName ?? string.Empty;
                if (ex != null)
                {
                    message = message + " " + GetExceptionData(ex);
                }
                // Member and path are passed explicitly, so the caller-info defaults on the helper
                // are not used here.
                Log(type, message, LoggerType.File, functionName, functionDeclaringTypeName);
            }
            catch (Exception)
            {

            }
        }

        public static bool Tracing
        {
            get
            {
                // True when a local trace file is active, or when SoftwareManager exists and
                // reports remote tracing.
                return _traceFile || (SoftwareManager.Manager != null && SoftwareManager.Manager.RemoteTracing);
            }
        }

        private static bool _traceFile = false;
        public static void StartTrace(string path)
        {
            try
            {
                // Starting twice does nothing, and so does starting before InstallLog, since the
                // path needs SourceNameEx.
                if (_traceFile || SourceName == null)
                    return;

                lock (_pathUpdateLock)
                {
                    // A null path falls back to the configured log folder, e.g. folder Logs and
                    // source SwarmServer give Logs\TraceLog-SwarmServer.txt.
                    _traceLogFilePath = Path.Combine(((path == null) ? MeshUtils.LogFilePath : path), "TraceLog-" + SourceNameEx) + ".txt";
                    ExtendNLogConfig();
                }
                
                // Set only after the path is applied, so Trace does not write through the trace
                // logger before its target points at the new file.
                _traceFile = true;
                traceLogger.Trace("--- Tracing started at " + DateTime.Now.ToString());
            }            
            catch(Exception)
            {
            }
        }
        
        public static void StopTrace()
        {
            // The stop marker goes through the trace logger directly. After the flag is cleared,
            // Trace no longer writes to file, but its remote forwarding continues if enabled.
            traceLogger.Trace("--- Tracing stopped at " + DateTime.Now.ToString());
            _traceFile = false;
        }

       /// <summary>
        /// Contains the information of the caller of the trace method.
        /// Item1: The caller file name.
        /// Item2: The caller member name.
        /// </summary>
        /// <param name="memberName"></param>
        /// <param name="sourceFilePath"></param>
        /// <returns></returns>
        public static Tuple<string, string> TraceInfo([CallerMemberName]string memberName = "", [CallerFilePath]string sourceFilePath = "")
        {
            // The compiler fills both defaults at the call site; only the file-name part of the
            // path is kept.
            return new Tuple<string, string>(Path.GetFileName(sourceFilePath), memberName);
        }

        public static void Trace(string message, SoftwareManager.EventSeverity type = SoftwareManager.EventSeverity.Console, string memberName = "", string filePath = "", Exception ex = null, int traceFrameLevel = 1)
        {
            try
            {
                // Local file writing depends only on StartTrace. Exception details are appended
                // only inside this branch, so forwarded text lacks them when no local trace is
                // running.
                if (_traceFile)
                {
                    var stackFrame = new StackTrace().GetFrame(traceFrameLevel);
                    var functionName = stackFrame.GetMethod().Name;
                    var functionDeclaringTypeName = stackFrame.GetMethod().DeclaringType?.AssemblyQualifiedName ?? string.Empty;
                    if (ex != null)
                    {
                        message = message + " " + GetExceptionData(ex);
                    }
                    Log(type, message, LoggerType.Trace, functionName, functionDeclaringTypeName);
                }
                // Always attempted; TraceSoftwareManager itself checks whether remote tracing is
                // on.
                TraceSoftwareManager(message);
            }
            catch(Exception)
            {

            }
        }

        private static void TraceSoftwareManager(string message)
        {
            try
            {
                // SoftwareManager
                if (SoftwareManager.Manager != null && SoftwareManager.Manager.RemoteTracing)
                {
                    // Time, then the thread id right-aligned in three columns, then the message;
                    // thread 7 shows as two spaces followed by 7.
                    string msg = string.Format("{0} - {1,3} - {2}", DateTime.Now.ToLongTimeString(), System.Threading.Thread.CurrentThread.ManagedThreadId, message);
                    // Sent as UTF-8 bytes in a TRACE block through SendCommandAll. Any failure is
                    // swallowed so that tracing never disturbs the caller.
                    SoftwareManager.Manager.SendCommandAll(SoftwareManager.SProtocolBlocks.TRACE, Encoding.UTF8.GetBytes(msg));                   
                }
            }            
            catch(Exception)
            { }
        }
    }
}
