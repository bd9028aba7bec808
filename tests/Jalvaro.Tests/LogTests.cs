using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Jalvaro.Storage;
using Xunit;

namespace Jalvaro.Tests
{
    public class LogTests
    {
        // C7: a level edited in the configuration file while its store is watched reaches the log
        // and its file listener, and the daily log file then shows the entries of that level.
        [Fact]
        public void LevelsFollowTheConfigurationFileIntoTheLogFile()
        {
            using (var folder = new TestFolder())
            {
                // The file listener's section and items are named by the hidden-string stand-in.
                Func<LogLevel, string> levels = level => "<configuration><container name=\"LogTests\"><container name=\"SDq3404\">" +
                    "<item name=\"Level\">" + level + "</item><item name=\"SDq3838\">" + level + "</item></container></container></configuration>";
                string file = folder.File("LogConfig.xml", levels(LogLevel.Info));
                ItemContainer config = new ItemContainer().AddContainer("LogTests");
                config.SetPath("SDq3404/SHSf4582", folder.Path);
                var log = new Log();
                log.Initialize(config.GetContainer("SDq3404"));
                var listener = new LogListenerFile(log, config, "Tests.log");
                ItemStore store = ConfigMonitor.Add(config, file);

                log.Debug("before the edit");
                // The edit replaces the file whole, as editors save, so that no half-written file
                // is read (see the README).
                string edit = Path.GetTempFileName();
                File.WriteAllText(edit, levels(LogLevel.Debug));
                File.Replace(edit, file, null);
                for (int i = 0; i < 200 && (log.Level != LogLevel.Debug || listener.Level != LogLevel.Debug); i++)
                {
                    Thread.Sleep(50);
                }
                log.Debug("after the edit");
                ConfigMonitor.Remove(store);
                listener.Dispose();
                log.Dispose();

                string text = File.ReadAllText(Directory.GetFiles(folder.Path, "Tests*.log").Single());
                Assert.DoesNotContain("before the edit", text);
                Assert.Contains("|Debug", text);
                Assert.Contains("after the edit", text);
            }
        }

        // The file listener makes the folder of its daily file when it does not exist yet; while
        // the file cannot be opened, each entry tries again.
        [Fact]
        public void CreatesTheFolderOfTheDailyLogFile()
        {
            using (var folder = new TestFolder())
            {
                ItemContainer config = new ItemContainer().AddContainer("LogTests");
                config.SetPath("SDq3404/SHSf4582", folder.Path + "logs");
                var log = new Log();
                var listener = new LogListenerFile(log, config, "Tests.log");
                folder.File("logs", "a file where the folder goes");
                log.Warning("while the folder cannot be made");
                File.Delete(folder.Path + "logs");
                log.Warning("into a new folder");
                listener.Dispose();
                log.Dispose();

                Assert.Contains("into a new folder", File.ReadAllText(Directory.GetFiles(folder.Path + "logs", "Tests*.log").Single()));
            }
        }

        // The log's worker is a background thread, so it never keeps a process from ending.
        [Fact]
        public void DeliversOnABackgroundThread()
        {
            var log = new Log { ThreadEnabled = true };
            bool background = false;
            log.LogUpdate += (l, entry) => background = Thread.CurrentThread.IsBackground;
            log.Warning("queued");
            log.Dispose();
            Assert.True(background);
        }

        // The console, trace and event-log listeners write the entries at their level; the event
        // log's level follows its configuration item.
        [Fact]
        public void ConsoleTraceAndEventLogListenersWriteByLevel()
        {
            using (var folder = new TestFolder())
            {
                var log = new Log { FileInfoEnabled = true };
                var console = new StringWriter();
                var trace = new StringWriter();
                var traceListener = new TextWriterTraceListener(trace);
                TextWriter output = Console.Out;
                string eventLogType = System.Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
                LogListenerEventLog eventLog = LogListenerEventLog.Instance;
                Item eventLevel = Configuration.Instance.GetItemFromPath("SDq3052/SDq3414/SlVH3786/SDq3838");
                LogLevel level = eventLevel.Value;
                try
                {
                    Console.SetOut(console);
                    Trace.Listeners.Add(traceListener);
                    // Mono writes event-log entries as files under the folder this names.
                    System.Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder.Path);
                    eventLevel.Value = LogLevel.Warning;
                    log.LogUpdate += LogListenerConsole.Instance.Output;
                    log.LogUpdate += LogListenerTrace.Instance.Output;
                    log.LogUpdate += eventLog.Output;
                    log.Info("informed");
                    log.Warning("warned");
                    Assert.Equal(LogLevel.Warning, eventLog.Level);
                }
                finally
                {
                    log.Dispose();
                    eventLevel.Value = level;
                    System.Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", eventLogType);
                    Trace.Listeners.Remove(traceListener);
                    Console.SetOut(output);
                }
                Assert.Contains("informed", console.ToString());
                Assert.Contains("warned", console.ToString());
                Assert.Contains("informed", trace.ToString());
                Assert.Contains("warned", trace.ToString());
                string events = string.Concat(Directory.GetFiles(folder.Path, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
                Assert.DoesNotContain("informed", events);
                Assert.Contains("warned", events);
            }
        }
    }
}
