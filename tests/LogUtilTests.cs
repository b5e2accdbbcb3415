/*
 * Finds LogUtil's current log through its private static strFileName field. It pads the file with
 * one megabyte and checks that the next LogMsg moves the old content to name_1.txt and starts a
 * new file.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace ACLMInstaller.Tests
{
    public class LogUtilTests
    {
        [Fact]
        public void LogMsg_RollsOverPastOneMegabyte()
        {
            string log = (string)typeof(LogUtil).GetField("strFileName", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            string rolled = Path.Combine(Path.GetDirectoryName(log), Path.GetFileNameWithoutExtension(log) + "_1.txt");
            LogUtil.LogMsg("before the rollover");
            // 1024 * 1024 = 1,048,576 characters, enough to push the file past one megabyte.
            File.AppendAllText(log, new string('x', 1024 * 1024));
            try
            {
                LogUtil.LogMsg("after the rollover");

                Assert.Contains("before the rollover", File.ReadAllText(rolled));
                string current = File.ReadAllText(log);
                // Each entry ends with " - " plus the message and a newline.
                Assert.EndsWith(" - after the rollover" + Environment.NewLine, current);
                Assert.DoesNotContain("before the rollover", current);
            }
            finally
            {
                File.Delete(rolled);
            }
        }
    }
}
