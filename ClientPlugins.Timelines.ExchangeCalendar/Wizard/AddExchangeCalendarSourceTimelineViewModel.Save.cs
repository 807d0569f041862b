/*
 * Turns the wizard page's values and the signed-in credentials into an Exchange calendar timeline.
 * It returns false and changes nothing when there is no access token. New and edited timelines go
 * through the same steps; only creation and the final add-or-update call differ, and both choices
 * depend on whether State.EditedTimeline is null.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Common.Localization;
using Oblatix.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineViewModel
    {
        /// <summary>
        /// Creates the timeline, or takes the edited one, with the page's title, update interval
        /// (seconds) and colour and the signed-in credentials, and adds or updates it; false when
        /// not signed in.
        /// </summary>
        private bool CreateOrUpdateTimeline()
        {
            if (_credentials.AccessToken == null)
                return false;

            ExchangeCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                timeline = (ExchangeCalendarTimeline)_timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, "");
                timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
            }
            else
            {
                timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
            }

            timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current[Resources.ExchangeCalendarTimeline] : Title;
            // UpdateInterval is a count of seconds, so "300" becomes five minutes. int.Parse
            // throws if the text is not an integer.
            timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(UpdateInterval));
            timeline.Color = GetColor();
            timeline.AccessToken = _credentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntilUtc);
            // Each byte is widened to its own int, so 0xFF is stored as 255. A null cache stays
            // null.
            timeline.SerializedTokenCache = _credentials.SerializedTokenCache?.Select(x => (int)x).ToArray();
            timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;

            if (State.EditedTimeline == null)
            {
                State.AddTimeline(timeline);
            }
            else
            {
                State.UpdateTimeline(timeline);
            }

            return true;
        }
    }
}
