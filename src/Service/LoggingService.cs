using NLog;
using NLog.Layouts;
using NLog.Targets;

namespace DrariTro.Service;

/// <summary>
/// The app log: one JSON line {TimeStamp, Message, Exception} a message in logs/logfile.txt under
/// app data, read by View Log and uploaded by sync. Every NLog logger of the app writes there.
/// </summary>
public static class LoggingService
{
	static readonly Logger logger = LogManager.GetLogger("DrariTro");

	public static string LogFilePath => Path.Combine(FileSystem.AppDataDirectory, "logs", "logfile.txt");

	public static void Configure()
	{
		var file = new FileTarget("logfile")
		{
			FileName = LogFilePath,
			KeepFileOpen = false,
			Layout = new JsonLayout
			{
				Attributes =
				{
					new JsonAttribute("TimeStamp", "${date:format=o}"),
					new JsonAttribute("Message", "${message}"),
					new JsonAttribute("Exception", "${exception:format=tostring}"),
				},
			},
		};
		var config = new NLog.Config.LoggingConfiguration();
		config.AddRuleForAllLevels(file);
		LogManager.Configuration = config;
	}

	public static void LogInfo(string message) => logger.Info(message);

	public static void LogError(string message, Exception exception) => logger.Error(exception, message);
}
