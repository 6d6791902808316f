using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository.Hierarchy;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System;
using System.Runtime.CompilerServices;

namespace Logger
{
    /// <summary>
    /// Generic logger class
    /// </summary>
    public class RalvaVo
    {
        #region Private Members

        /// <summary>
        /// Global property name that the log4net configuration can read to build the log file name.
        /// </summary>
        private const string PrefixKeyName = "filePrefix";
        private const string LogFormat = "{0}.{1}, {2}";
        private static List<string> _fileList;
        private const string LogConfigPath = "App.config";
        private const string DateFormat = "yyyyMMdd";
        private const string FileAppenderName = "DailyFileAppender";
        /// <summary>
        /// Index 2 skips GetClassName itself and the public log method, landing on the method that
        /// called the logger.
        /// </summary>
        private const int StackFrameTargetIndex = 2;
        private const char Delimiter = '_';
        private const int NumberOfDays = 14;
        private const string FileType = "*.log";

        /// <summary>
        /// Returns the class name in which log method is called
        /// </summary>
        /// <returns>Class name</returns>
        private static string GetClassName()
        {
            // Inlining of the caller in optimised builds can shift this frame.
            return new StackFrame(StackFrameTargetIndex).GetMethod().ReflectedType.Name;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// This method should be call in the start of the application.
        /// Initializes logger with a log file. Name of the logger.
        /// </summary>
        public static void Initialize(string logName)
        {
            // The property must be set before Configure so the appender sees it when it opens the
            // file.
            GlobalContext.Properties[PrefixKeyName] = logName;
            //Configures log4net with the log4net configurations specified in app config file.
            XmlConfigurator.Configure();
        }
        /// <summary>
        ///Delete old log files
        /// </summary>
        public static void DeleteOldLogs()
        {
            // Assumes an appender named DailyFileAppender of type FileAppender is on the root
            // logger; otherwise appender is null and the next line throws.
            FileAppender appender = ((Hierarchy)LogManager.GetRepository()).Root.GetAppender(FileAppenderName) as FileAppender;
            var logFolderPath = Path.GetDirectoryName(appender.File);
            // The file list lands in a static field, so concurrent calls share it.
            if (FolderHandler.GetFilesFromDirectory(logFolderPath, FileType, out _fileList))
            {
                var presentTime = DateTime.Now;
                foreach (string file in _fileList)
                {
                    string fileName = Path.GetFileNameWithoutExtension(file);
                    // Names are expected to start with a yyyyMMdd date before the first
                    // underscore, for example 20240101_app.log is read as 1 January 2024.
                    string date = fileName.Split(Delimiter)[0];
                    try
                    {
                        var createDate = DateTime.ParseExact(date, DateFormat, null);
                        // A file dated day D is removed once now is past D plus 14 days at
                        // midnight.
                        if (createDate.AddDays(NumberOfDays) < presentTime)
                        {
                            FileHandler.DeleteFile(file);
                        }
                    }
                    catch
                    {
                        // Any .log file whose name does not parse as a date is deleted as well,
                        // whatever its age.
                        FileHandler.DeleteFile(file);
                    }
                }
            }
        }
        #endregion

        #region -- Logging Methods --
        /// <summary>
        /// Gets an instance of ILog for logging.
        /// </summary>
        private static ILog Instance
        {
            get
            {
                // Always the logger for the RalvaVo type; the caller's class appears only in the
                // message text.
                return LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            }
        }
        /// <summary>
        /// Log debug data
        /// </summary>
        /// <param name="logData">Data needs to be logged.</param>
        public static void Debug(object logData, [CallerMemberName] string methodName = null)
        {
            // A null logData throws here. Example message: "FileHandler.DeleteFile, text".
            string message = string.Format(LogFormat, GetClassName(), methodName, logData.ToString());
            Instance.Debug(message);
        }

        /// <summary>
        /// Logs data at information level.
        /// </summary>
        /// <param name="logData">Data needs to be logged.</param>
        public static void Info(object logData, [CallerMemberName] string methodName = null)
        {
            string message = string.Format(LogFormat, GetClassName(), methodName, logData.ToString());
            Instance.Info(message);
        }

        /// <summary>
        /// Logs data at warning level.
        /// </summary>
        /// <param name="logData">Data needs to be logged.</param>
        public static void Warn(object logData, [CallerMemberName] string methodName = null)
        {
            string message = string.Format(LogFormat, GetClassName(), methodName, logData.ToString());
            Instance.Warn(message);
        }

        /// <summary>
        /// Logs data at error level.
        /// </summary>
        /// <param name="logData">Data needs to be logged.</param>
        public static void Error(object logData, [CallerMemberName] string methodName = null)
        {
            string message = string.Format(LogFormat, GetClassName(), methodName, logData.ToString());
             Instance.Error(message);
        }

        #endregion
    }
}
