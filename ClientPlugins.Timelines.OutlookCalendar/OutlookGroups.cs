/*
 * Keeps a list of groups and resolves a semicolon-separated category string to one of them,
 * falling back to a designated default group. SetDefaultGroup must be called before GetGroup,
 * which throws otherwise. The default is stored as a member of the list itself, so lookups by
 * display name can also match it. A static helper converts small integer color codes to packed
 * colors.
 */
namespace ClientPlugins.Timelines.OutlookCalendar;

using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Shared.Helpers;

public class OutlookGroups : List<Group>
{
    private Group _defaultGroup;

    public Group DefaultGroup => _defaultGroup;

    public void SetDefaultGroup(Group defaultGroup)
    {
        // The old default is removed before the new one is added, so repeated calls leave only the
        // latest default in the list.
        if (Contains(_defaultGroup))
        {
            Remove(_defaultGroup);
        }

        _defaultGroup = defaultGroup;
        Add(_defaultGroup);
    }

    public static int MapOutlookColorToColor(int outlookColor)
    {
        // Each code from 0 through 25 maps to a fixed RGB triple packed by ColorHelper, and any
        // other value throws ArgumentOutOfRangeException.
        return outlookColor switch
        {
            0 => ColorHelper.RgbValuesToColor(255, 201, 201),
            1 => ColorHelper.RgbValuesToColor(255, 185, 200),
            2 => ColorHelper.RgbValuesToColor(120, 120, 120),
            3 => ColorHelper.RgbValuesToColor(248, 237, 193),
            4 => ColorHelper.RgbValuesToColor(255, 238, 216),
            5 => ColorHelper.RgbValuesToColor(255, 234, 145),
            6 => ColorHelper.RgbValuesToColor(140, 72, 0),
            7 => ColorHelper.RgbValuesToColor(185, 126, 26),
            8 => ColorHelper.RgbValuesToColor(101, 80, 0),
            9 => ColorHelper.RgbValuesToColor(255, 185, 200),
            10 => ColorHelper.RgbValuesToColor(198, 255, 146),
            11 => ColorHelper.RgbValuesToColor(198, 255, 234),
            12 => ColorHelper.RgbValuesToColor(140, 255, 98),
            13 => ColorHelper.RgbValuesToColor(40, 40, 40),
            14 => ColorHelper.RgbValuesToColor(41, 41, 41),
            15 => ColorHelper.RgbValuesToColor(42, 42, 42),
            16 => ColorHelper.RgbValuesToColor(200, 255, 241),
            17 => ColorHelper.RgbValuesToColor(234, 255, 245),
            18 => ColorHelper.RgbValuesToColor(185, 255, 234),
            19 => ColorHelper.RgbValuesToColor(227, 255, 208),
            20 => ColorHelper.RgbValuesToColor(255, 238, 216),
            21 => ColorHelper.RgbValuesToColor(141, 255, 234),
            22 => ColorHelper.RgbValuesToColor(233, 220, 255),
            23 => ColorHelper.RgbValuesToColor(240, 234, 255),
            24 => ColorHelper.RgbValuesToColor(234, 198, 255),
            25 => ColorHelper.RgbValuesToColor(255, 255, 255),
            _ => throw new ArgumentOutOfRangeException(nameof(outlookColor)),
        };
    }

    public Group GetGroup(string categories)
    {
#pragma warning disable S1066
        if (DefaultGroup == null)
        {
            throw new Exception("DefaultGroup is null");
        }
#pragma warning restore S1066

        // A null or empty string goes straight to the default without splitting.
        if (string.IsNullOrEmpty(categories))
        {
            return DefaultGroup;
        }

        // Only the first category counts, so "Work; Personal" becomes "Work" after trimming. The
        // match against DisplayName is exact and case-sensitive.
        var category = categories.Split(';').First().Trim();
        var result = this.FirstOrDefault(g => g.DisplayName == category);
#pragma warning disable S1066
        // When no name matches, the default is returned instead of null, so callers always receive
        // a group.
        if (result == null)
        {
            result = DefaultGroup;
        }
#pragma warning restore S1066

        return result;
    }
}
