/*
 * Logs each standard-input line at Info level, configured by the first argument's XML file.
 */
using log4net;
using log4net.Config;

XmlConfigurator.Configure(new FileInfo(args[0]));
var log = LogManager.GetLogger(typeof(Program));
string? line;
while ((line = Console.ReadLine()) != null)
{
    log.Info(line);
}
LogManager.Shutdown();
