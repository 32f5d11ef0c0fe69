/*
 * Holds the groups an Outlook import can assign and picks one from an appointment's category text.
 * Category groups are added through the List API, and SetDefaultGroup swaps in the calendar's
 * fallback group, replacing the previous one. GetGroup matches the first listed category by
 * display name and falls back to that default. MapOutlookColorToColor turns a category color code
 * into a packed color value.
 */
namespace ClientPlugins.Timelines.OutlookCalendar;

using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

public class OutlookGroups : List<Group>
{
    /// <summary>
    /// Stays unset until SetDefaultGroup is called; GetGroup throws if it is still unset.
    /// </summary>
    private Group _defaultGroup = null!;

    public Group DefaultGroup => _defaultGroup;

    public void SetDefaultGroup(Group defaultGroup)
    {
        // On the first call the field is still unset, so nothing is removed; later calls drop the
        // previous default before appending the new one at the end.
        if (Contains(_defaultGroup))
        {
            Remove(_defaultGroup);
        }

        _defaultGroup = defaultGroup;
        Add(_defaultGroup);
    }

    /// <summary>
    /// Accepts codes 0 to 25, each mapped to a fixed RGB triple; any other value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static int MapOutlookColorToColor(int outlookColor)
    {
        switch (outlookColor)
        {
            case 0:
                return ColorHelper.RgbValuesToColor(0xd0, 0xc0, 0xc0);
            case 1:
                return ColorHelper.RgbValuesToColor(0xFF, 0xB0, 0xCC);
            case 2:
                return ColorHelper.RgbValuesToColor(0xE5, 0x79, 0x92);
            case 3:
                return ColorHelper.RgbValuesToColor(0xD9, 0x72, 0x4C);
            case 4:
                return ColorHelper.RgbValuesToColor(0xFD, 0xC9, 0xB5);
            case 5:
                return ColorHelper.RgbValuesToColor(0xF7, 0xCA, 0x3A);
            case 6:
                return ColorHelper.RgbValuesToColor(0xF6, 0xFC, 0xC3);
            case 7:
                return ColorHelper.RgbValuesToColor(0xC8, 0xC8, 0x61);
            case 8:
                return ColorHelper.RgbValuesToColor(0x93, 0x93, 0x36);
            case 9:
                return ColorHelper.RgbValuesToColor(0xB8, 0x91, 0x29);
            case 10:
                return ColorHelper.RgbValuesToColor(0xFD, 0xB9, 0x63);
            case 11:
                return ColorHelper.RgbValuesToColor(0xD2, 0x97, 0x1C);
            case 12:
                return ColorHelper.RgbValuesToColor(0xCC, 0x80, 0x14);
            case 13:
                return ColorHelper.RgbValuesToColor(0x57, 0x57, 0x57);
            case 14:
                return ColorHelper.RgbValuesToColor(0x69, 0x69, 0x69);
            case 15:
                return ColorHelper.RgbValuesToColor(0x2A, 0x2A, 0x2A);
            case 16:
                return ColorHelper.RgbValuesToColor(0xAE, 0xEE, 0xDE);
            case 17:
                return ColorHelper.RgbValuesToColor(0x48, 0x9B, 0x7F);
            case 18:
                return ColorHelper.RgbValuesToColor(0x0D, 0xBF, 0x9D);
            case 19:
                return ColorHelper.RgbValuesToColor(0x0A, 0xC5, 0x84);
            case 20:
                return ColorHelper.RgbValuesToColor(0x0B, 0x7E, 0x59);
            case 21:
                return ColorHelper.RgbValuesToColor(0xF5, 0x8C, 0x87);
            case 22:
                return ColorHelper.RgbValuesToColor(0x0F, 0xA5, 0xE5);
            case 23:
                return ColorHelper.RgbValuesToColor(0xE3, 0xE2, 0xFD);
            case 24:
                return ColorHelper.RgbValuesToColor(0x43, 0x36, 0xf4);
            case 25:
                return ColorHelper.RgbValuesToColor(0x2a, 0x27, 0xb8);
            default:
                throw new ArgumentOutOfRangeException(nameof(outlookColor));
        }
    }

    public Group GetGroup(string categories)
    {
        if (DefaultGroup == null)
        {
            throw new Exception("Default group is not set");
        }

        if (string.IsNullOrEmpty(categories))
        {
            // A null or empty category string yields the default group.
            return DefaultGroup;
        }

        // Only the first entry before ';' is used, trimmed; e.g. "Red; Blue" becomes "Red".
        var category = categories.Split(';', StringSplitOptions.None)
                                 .First()
                                 .Trim();

        // Exact, case-sensitive comparison, and the first match in list order wins. The default
        // group is in the list too, so a category equal to the calendar's name resolves to it.
        var group = this.FirstOrDefault(x => x.DisplayName == category);
        if (group == null)
        {
            group = DefaultGroup;
        }

        return group;
    }
}
