/*
 * An Exchange calendar timeline whose settings, such as Office 365 token data and the calendar id,
 * are kept in the base Properties dictionary under string keys; the getters return the type's
 * default when a key is absent.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class ExchangeCalendarTimeline : Timeline
	{
		public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
		{
		}

		public int Color
		{
			get => GetPropertyValueOrDefault<int>("Color");
			set => Properties["Color"] = value;
		}

		/// <summary>
		/// A null token, the default when unset, makes the importer throw unless a user name and
		/// password are stored.
		/// </summary>
		public string AccessToken
		{
			get => GetPropertyValueOrDefault<string>("AccessToken");
			set => Properties["AccessToken"] = value;
		}

		public int[] SerializedTokenCache
		{
			get => GetPropertyValueOrDefault<int[]>("SerializedTokenCache");
			set => Properties["SerializedTokenCache"] = value;
		}

		public string ValidUntilUtc
		{
			// The stored key is spelled ValidUntilUTC, which differs in case from the property
			// name; renaming it would leave values already saved under that key unread.
			get => GetPropertyValueOrDefault<string>("ValidUntilUTC");
			set => Properties["ValidUntilUTC"] = value;
		}

		public string SerializedTokenCacheFormat
		{
			get => GetPropertyValueOrDefault<string>("SerializedTokenCacheFormat");
			set => Properties["SerializedTokenCacheFormat"] = value;
		}

		public string ExchangeCalendarId
		{
			get => GetPropertyValueOrDefault<string>("ExchangeCalendarId");
			set => Properties["ExchangeCalendarId"] = value;
		}
	}
}
