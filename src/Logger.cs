/*
 * Wraps the SMAPI monitor so messages reach the log only when debug output is on, except Error and
 * Alert, which are always written. The level is passed to the monitor as it is, and any level not
 * listed in the switch falls back to Trace.
 */
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;

namespace ObsaRel
{
	public class Logger
    {
		public static IMonitor monitor;
		public bool debug = false;
		public Logger(bool debug)
        {
			this.debug = debug;
			// The monitor field is static, so every Logger writes through whichever monitor the
			// most recent construction took from ModEntry.
			monitor = ModEntry.monitor;
        }

		public void Log(string message, LogLevel level = LogLevel.Trace)
        {
			StardewModdingAPI.LogLevel logType = StardewModdingAPI.LogLevel.Trace;
			switch (level)
            {
				case LogLevel.Alert:
					logType = StardewModdingAPI.LogLevel.Alert;
					break;
				case LogLevel.Error:
					logType = StardewModdingAPI.LogLevel.Error;
					break;
				case LogLevel.Warn:
					logType = StardewModdingAPI.LogLevel.Warn;
					break;
				case LogLevel.Info:
					logType = StardewModdingAPI.LogLevel.Info;
					break;
				case LogLevel.Debug:
					logType = StardewModdingAPI.LogLevel.Debug;
					break;
            }
			if((debug == true || level == LogLevel.Error) || level == LogLevel.Alert)
				monitor.Log(message, logType);
        }
    }
}
