using System.IO;

namespace RestaurantPOS.Client.Realtime
{
	/// <summary>
	/// Appends KDS server diagnostics to %AppData%\RALDATIXRestaurant\kds_debug.log, as the other
	/// start-up logs are kept. A failed write is dropped so a request never fails over its log line.
	/// </summary>
	public static class KdsDebugLogger
	{
		private static readonly object Gate = new();

		public static void Log(string message)
		{
			try
			{
				var logPath = Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
					"RALDATIXRestaurant",
					"kds_debug.log");
				Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
				lock (Gate)
				{
					File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
				}
			}
			catch
			{
			}
		}
	}
}
