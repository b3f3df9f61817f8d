/*
 * Sets up log4net in code. A size-based rolling file appender, writing "%date [%thread] level -
 * message" lines to Logs/<application>.log under the given path, is attached to the root logger,
 * and the repository is marked configured.
 */
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace BelbeRix {
    public class Logging {
        public static void initialize(string path, string application) {
            var logger = (Hierarchy) LogManager.GetLoggerRepository();

            var patternLayout = new PatternLayout();
            patternLayout.ConversionPattern = "%date [%thread] %-5level - %message%newline";
            patternLayout.ActivateOptions();

            var roller = new RollingFileAppender();
            // The log file is overwritten at each start rather than appended to; past 10MB it
            // rolls, keeping up to five backups.
            roller.AppendToFile = false;
            roller.File = Path.Combine(path, "Logs", application + ".log");
            roller.Layout = patternLayout;
            roller.MaxSizeRollBackups = 5;
            roller.MaximumFileSize = "10MB";
            roller.RollingStyle = RollingFileAppender.RollingMode.Size;
            roller.StaticLogFileName = true;
            roller.ActivateOptions();

            logger.Root.AddAppender(roller);
            logger.Configured = true;
        }
    }
}
