/*
 * Holds the one type name shared by the timeline and source registrations.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class ExchangeCalendarLoaderPluginConstants
	{
		public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
    	public const string SourceTypeName = "ManicTime/ExchangeCalendar";
	}
}
