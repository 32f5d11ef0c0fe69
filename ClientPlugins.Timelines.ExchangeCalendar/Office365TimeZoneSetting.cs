/*
 * Immutable record holding one time zone setting as a string.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar;

public record Office365TimeZoneSetting(string TimeZone);
