using System;
using System.IO;
using Logging;
using Xunit;

namespace EldaNix.Tests
{
    public class LoggerTests
    {
        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void LevelThresholdDropsLowerLevels()
        {
            string file = Path.Combine(NewFolder(), "level.log");
            Logger logger = new Logger(file, 1);
            // Below the ERROR threshold, Info and Warn still return true but write nothing.
            logger.LogLvl = LogType.ERROR;

            Assert.True(logger.Info("dropped"));
            Assert.True(logger.Warn("dropped"));
            Assert.True(logger.Error("kept"));
            Assert.True(logger.Fatal("kept too"));

            string[] lines = File.ReadAllLines(file);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("ERROR::\tkept", lines[0]);
            Assert.EndsWith("FATAL::\tkept too", lines[1]);
        }

        [Fact]
        public void FilePastItsSizeIsKeptUnderADatedName()
        {
            string folder = NewFolder();
            string file = Path.Combine(folder, "roll.log");
            // One byte over 1 MiB, so the logger must move this file aside before writing.
            File.WriteAllBytes(file, new byte[1024 * 1024 + 1]);

            new Logger(file, 1).Info("fresh");

            // One file is the moved old file and the other is the new file holding "fresh".
            Assert.Equal(2, Directory.GetFiles(folder).Length);
            // The moved name has the current year followed by a space.
            Assert.Single(Directory.GetFiles(folder, "roll_*_" + DateTime.Now.Year + " *.log"));
            Assert.EndsWith("INFO::\tfresh", File.ReadAllText(file).Trim());
        }

        [Fact]
        public void EventLogGetsTheEntry()
        {
            // A new source name for each run keeps older entries from matching.
            string source = "EldaNixTests" + Guid.NewGuid().ToString("N");
            Logger logger = new Logger(Path.Combine(NewFolder(), "event.log"), 1, true, source);

            logger.Warn("to the event log");

            // The entry is read from Application.EventLog.log in the working directory as
            // tab-separated type, source and message.
            Assert.Contains("Warning\t" + source + "\tto the event log", File.ReadAllText("Application.EventLog.log"));
        }
    }
}
