/*
 * Immutable record with a single string property named lowercase value.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar;

public record Office365TimeZoneSettingDto(string value);
