/*
 * Keeps a bounded in-memory list of formatted log lines, forwards events at WARN and above to an
 * injected buffer, and reads or rewrites the minimum level in a log4net XML config file. Add,
 * GetLog and Clear share the list under a lock on the instance, and Add drops the oldest lines
 * first. GetMinLogLevel and SetMinLogLevel both go through GetAllLogLevels, which allows only
 * DEBUG and INFO, and reach the file through readMinLogLevel and saveMinLogLevel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using log4net;
using log4net.Core;
using synchronizer.Tfs4jira2.Services;
using Unity;

namespace synchronizer.Services
{
    public class LogService : ILogService
    {
        private static readonly log4net.ILog Log = LogManager.GetLogger(typeof(LogService));

        private readonly IConfigService _configService;
        private readonly List<string> _entries;

        /// <summary>
        /// Set by Unity property injection; until it is set, AddLogingEventToLogsBuffer does
        /// nothing.
        /// </summary>
        [Dependency]
        public LoggingEventsBuffer LoggingEventsBuffer { get; set; }

        public LogService(IConfigService configService)
        {
            _configService = configService;
            _entries = new List<string>();
        }

        public IEnumerable<string> GetLog()
        {
            lock (this)
            {
                // Returns a snapshot copy, so callers can enumerate it while Add keeps changing
                // the list.
                var list = new List<String>(_entries.Count);
                list.AddRange(_entries);
                return list;
            }
        }

        public void Add(string txt)
        {
            // The limit is read on every call, so a changed logSize applies to the next line.
            // Example: with 100 lines held and logSize lowered to 50, the loop drops 51 and the
            // add leaves 50; with logSize 0 or below, every line goes and only the new one stays.
            int logSize = _configService.get("logSize", 100);
            lock(this) {
                while (_entries.Count > 0 && _entries.Count >= logSize)
                {
                    _entries.RemoveAt(0);
                }
                _entries.Add(txt);
            }
        }

        public void Clear()
        {
            lock (this)
            {
                _entries.Clear();
            }
        }

        public Level GetMinLogLevel()
        {
            var minLogLevel = readMinLogLevel();
            // Null when the file has no levelMin value or that value is neither DEBUG nor INFO.
            var minLogLevelObj = GetAllLogLevels().FirstOrDefault(level => string.Equals(level.Name, minLogLevel));
            return minLogLevelObj;
        }

        public void SetMinLogLevel(String level)
        {
            // Both checks throw ArgumentException before any save, so the config file is untouched
            // for an unknown or unsupported name.
            var minLogLevel = GetAllLogLevels().FirstOrDefault(l => string.Equals(l.Name, level));
            if (minLogLevel == null)
            {
                throw new ArgumentException("Level " + level + " not available");
            }
            else if (!minLogLevel.Name.Equals(Level.Debug.Name) && !minLogLevel.Name.Equals(Level.Info.Name))
            {
                throw new ArgumentException("Only DEBUG and INFO log levels are supported");
            }

            saveMinLogLevel(minLogLevel);
        }

        public IEnumerable<Level> GetAllLogLevels()
        {
            // Keeps only positive-valued levels named DEBUG or INFO from the repository's level
            // map, sorted by ascending value so DEBUG comes first.
            var validLevels = LogManager.GetRepository().LevelMap.AllLevels.Cast<Level>()
                .Where(level => level.Value > 0 
                    && (level.Name.Equals(Level.Debug.Name) || level.Name.Equals(Level.Info.Name)))
                .ToList();
            validLevels.Sort((l, r) => l.Value - r.Value);
            return validLevels;
        }

        public void AddLogingEventToLogsBuffer(LoggingEvent loggingEvent, string message)
        {
            if (LoggingEventsBuffer == null)
            {
                return;
            }

            // Events below WARN stay only in the line list and the file.
            if (loggingEvent.Level < log4net.Core.Level.Warn)
            {
                return;
            }

            var loggingEventsBunch = new Tfs4jira2.Models.LoggingEventsBunch(loggingEvent, message);

            LoggingEventsBuffer.AddLoggingEvent(loggingEventsBunch);

        }

        private string getLogConfigFile()
        {
            string logConfigFile = "config.Release.log4net";
            return AppDomain.CurrentDomain.GetData("DataDirectory") + "\\" + logConfigFile;
        }

        private string readMinLogLevel()
        {
            var doc = new XmlDocument();
            doc.Load(getLogConfigFile());
            // Takes the value attribute of the first levelMin filter that has one; null when none
            // match.
            return doc.SelectNodes("/log4net/appender/filter/levelMin").Cast<XmlNode>()
                .Where(node => node != null && node.Attributes != null)
                .Select(node => node.Attributes["value"])
                .Where(attr => attr != null)
                .Select(attr => attr.Value)
                .FirstOrDefault();
        }

        private void saveMinLogLevel(Level level)
        {
            var doc = new XmlDocument();
            var logConfigFile = getLogConfigFile();
            doc.Load(logConfigFile);
            // Only the first levelMin with attributes is updated, because of the break below; a
            // missing value attribute is created.
            foreach (XmlNode xmlNode in doc.SelectNodes("/log4net/appender/filter/levelMin"))
            {
                if (xmlNode.Attributes != null)
                {
                    var valueAttr = xmlNode.Attributes["value"];
                    if (valueAttr != null)
                    {
                        valueAttr.Value = level.Name;
                    }
                    else
                    {
                        valueAttr = doc.CreateAttribute("value");
                        valueAttr.Value = level.Name;
                        xmlNode.Attributes.Append(valueAttr);
                    }
                    break;
                }
                else
                {
                    var msg = "Somehow your levelMin XML element does not have attributes. Please check your log config file: " + logConfigFile;
                    Log.Warn(msg);
                  throw new Exception(msg);
                }
            }

            // The previous file becomes the .bak copy, replacing any older one, before the new
            // document is written to the original path.
            if (File.Exists(logConfigFile + ".bak"))
                File.Delete(logConfigFile + ".bak");
            File.Move(logConfigFile, logConfigFile + ".bak");
            doc.Save(logConfigFile);
        }

    }

}
