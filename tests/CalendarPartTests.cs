/*
 * Each test writes the list data to the site's App_Data file with Site.Write and then renders a
 * page through Site.Host.Get, which takes a query string, a licence flag and one settings string
 * per part. The resulting HTML is checked with the Field and Count helpers. One Site is shared by
 * the whole class through the fixture, so each test writes its own items before rendering. The
 * data file and the Host, including its Culture, carry over between tests. Postback tests copy
 * __VIEWSTATE and __EVENTVALIDATION out of one response into the query of the next request.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;
using static Calendar.Tests.Site;

namespace Calendar.Tests
{
    /// <summary>
    /// The part in a real page lifecycle under Mono's System.Web, reading list data that each test
    /// writes. All but the trial test seed the part's ViewState as a licensed page's postback does.
    /// </summary>
    public class CalendarPartTests : IClassFixture<Site>
    {
        private const string _resPath = "/_wpresources/Calendar/1.0.0.0__b53260305f33423e/";
        /// <summary>
        /// Midnight on the first day of the current month. All item dates are built from it so they
        /// fall in the month the part shows by default.
        /// </summary>
        private static readonly DateTime First = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        private readonly Site mSite;

        public CalendarPartTests(Site site)
        {
            this.mSite = site;
        }

        private static string Field(string html, string name)
        {
            // Reads the value of the element with the given id, such as a hidden form field. When
            // nothing matches, the group is unmatched and the result is the empty string.
            return Regex.Match(html, "id=\"" + name + "\" value=\"([^\"]*)\"").Groups[1].Value;
        }

        private static int Count(string html, string text)
        {
            // The text is escaped so it is matched literally. The result is the number of
            // non-overlapping occurrences.
            return Regex.Matches(html, Regex.Escape(text)).Count;
        }

        [Fact]
        public void MonthViewMarksDaysWithItemsInTheQueriedRange()
        {
            // Items 4 and 5 sit on either side of the query's lower bound: First-8d at midnight is
            // kept, and First-9d+23h, one hour earlier, is dropped. Items 6 and 7 do the same at
            // the upper bound, First+45d at midnight against nine hours later.
            this.mSite.Write(Item(1, "Single", First.AddDays(2).AddHours(9)),
                             Item(2, "Pair one", First.AddDays(9).AddHours(9)),
                             Item(3, "Pair two", First.AddDays(9).AddHours(11)),
                             Item(4, "Range start", First.AddDays(-8)),
                             Item(5, "Before range", First.AddDays(-9).AddHours(23)),
                             Item(6, "Range end", First.AddDays(45)),
                             Item(7, "After range", First.AddDays(45).AddHours(9)));

            string html = this.mSite.Host.Get("", true, "");

            Assert.Contains("src=\"" + _resPath + "oneevent.gif\" curDivDate=\"" + First.AddDays(2).ToString("yyyyMMdd") + "\"", html);
            Assert.Contains("src=\"" + _resPath + "multievent.gif\" curDivDate=\"" + First.AddDays(9).ToString("yyyyMMdd") + "\"", html);
            // Only day 2, with one item, and day 9, with two, carry the marked class. The range's
            // edge items still appear in the page text (342-343).
            Assert.Equal(2, Count(html, "class=\"wsdaywithevents\""));
            Assert.Contains("Range start", html);
            Assert.Contains("Range end", html);
            Assert.DoesNotContain("Before range", html);
            Assert.DoesNotContain("After range", html);

            // A server culture with another calendar (Thai Buddhist years) marks the same days.
            this.mSite.Host.Culture = "th-TH";
            // The finally block resets Culture because the Host is shared, so a leftover th-TH
            // would change every later test.
            try
            {
                html = this.mSite.Host.Get("", true, "");
            }
            finally
            {
                this.mSite.Host.Culture = null;
            }
            Assert.Equal(2, Count(html, "class=\"wsdaywithevents\""));
        }

        [Fact]
        public void PopupListsTheDaysItemsInTimeOrderWithLinks()
        {
            DateTime day = First.AddDays(4);
            // The items are written out of time order (14:00 before 8:30), so the order check
            // below depends on the part sorting them. The ampersand checks HTML encoding.
            this.mSite.Write(Item(7, "Late & co", day.AddHours(14)), Item(8, "Early", day.AddHours(8).AddMinutes(30)));

            string html = this.mSite.Host.Get("", true, "ShowEndHour=True;DateFormat=Long");

            Assert.Contains("<div id=" + day.ToString("yyyyMMdd") + " ", html);
            Assert.Contains("class=\"wspopuptableheader\">" + day.ToLongDateString() + "</td>", html);
            // The end time is one hour after the start because Site.Item writes EndDate as start
            // plus one hour.
            string early = day.AddHours(8).AddMinutes(30).ToShortTimeString() + " - " + day.AddHours(9).AddMinutes(30).ToShortTimeString();
            Assert.Contains("href='/sites/team/Lists/Calendar/DispForm.aspx?ID=8'>" + early + "</a>", html);
            Assert.Contains("href='/sites/team/Lists/Calendar/DispForm.aspx?ID=7'>Late &amp; co</a>", html);
            Assert.True(html.IndexOf(">Early<") < html.IndexOf(">Late &amp; co<"));

            // Short dates by default; without the start time the time column stays empty.
            html = this.mSite.Host.Get("", true, "ShowStartHour=False");
            Assert.Contains("class=\"wspopuptableheader\">" + day.ToShortDateString() + "</td>", html);
            // With ShowStartHour=False the time link is still written but has no text.
            Assert.Contains("href='/sites/team/Lists/Calendar/DispForm.aspx?ID=8'></a>", html);

            // The same day of the month in this month and the next: each day points at its own popup.
            day = First.AddDays(2);
            // The date is two months ahead of day and has the same day of the month, so the popup
            // ids must differ by month, not only by day.
            DateTime other = day.AddMonths(1);
            this.mSite.Write(Item(1, "This month", day.AddHours(9)), Item(2, "Next month", other.AddHours(9)));
            html = this.mSite.Host.Get("", true, "");
            foreach (DateTime date in new[] { day, other })
            {
                string id = date.ToString("yyyyMMdd");
                Assert.Contains("curDivDate=\"" + id + "\"", html);
                // The lazy match stops at the first closing div, so it reads only that day's
                // popup.
                Assert.Contains(date == day ? "This month" : "Next month", Regex.Match(html, "<div id=" + id + " .*?</div>", RegexOptions.Singleline).Value);
            }
        }

        [Fact]
        public void NextMonthLinkPostsBackAndShowsThatMonthsItems()
        {
            DateTime next = First.AddMonths(1);
            this.mSite.Write(Item(1, "Next month", next.AddDays(19).AddHours(9)));
            string html = this.mSite.Host.Get("", true, "");
            Assert.DoesNotContain("Next month", html);

            // The argument "V" plus the number of days since 2000-01-01 is ASP.NET Calendar's
            // month-change postback. The target is that control's unique id inside part cal0.
            string query = "__EVENTTARGET=" + HttpUtility.UrlEncode("cal0$mcCalendar1") +
                           "&__EVENTARGUMENT=V" + (next - new DateTime(2000, 1, 1)).Days +
                           "&__VIEWSTATE=" + HttpUtility.UrlEncode(Field(html, "__VIEWSTATE")) +
                           "&__EVENTVALIDATION=" + HttpUtility.UrlEncode(Field(html, "__EVENTVALIDATION"));
            html = this.mSite.Host.Get(query, true, "");

            // The "y" format is the culture's year-month pattern, as in the calendar's title row.
            Assert.Contains(">" + next.ToString("y") + "</td>", html);
            Assert.Contains("Next month", html);
            Assert.Contains("oneevent.gif\" curDivDate=\"" + next.AddDays(19).ToString("yyyyMMdd") + "\"", html);

            // A later postback that doesn't change the month keeps that month's items marked.
            html = this.mSite.Host.Get("__VIEWSTATE=" + HttpUtility.UrlEncode(Field(html, "__VIEWSTATE")) +
                                       "&__EVENTVALIDATION=" + HttpUtility.UrlEncode(Field(html, "__EVENTVALIDATION")), true, "");
            Assert.Contains(">" + next.ToString("y") + "</td>", html);
            Assert.Contains("oneevent.gif\" curDivDate=\"" + next.AddDays(19).ToString("yyyyMMdd") + "\"", html);
        }

        [Fact]
        public void ListTitleLinksToTheDefaultViewAtTheCalendarsSize()
        {
            // Calling Write with no items leaves the list empty, so only the layout is checked.
            this.mSite.Write();

            string html = this.mSite.Host.Get("", true, "ShowListTitle=True;CalendarWidth=300;CalendarHeight=240");

            Assert.Matches("<a class=\"wstitle\" href=\"/sites/team/Lists/Calendar/AllItems.aspx\" style=\"[^\"]*width:300px;[^\"]*\">Calendar</a>", html);
            Assert.Contains("height:240px;width:300px;", html);
        }

        /// <summary>
        /// The written list has only the fields Title, EventDate and EndDate, so each named list or
        /// field other than these fails the check. The two null rows show that a start field is not
        /// checked while ShowStartHour is False, and an end field is not checked while ShowEndHour
        /// is off.
        /// </summary>
        [Theory]
        [InlineData("ListName=Tasks", "List Tasks not found!")]
        [InlineData("TitleField=Subject", "Title Field Subject not found!")]
        [InlineData("DateField=Start", "Date Field Start not found!")]
        [InlineData("StartHourField=Start", "Start Time Field Start not found!")]
        [InlineData("ShowEndHour=True;EndHourField=End", "End Time Field End not found!")]
        [InlineData("ShowStartHour=False;StartHourField=Start;ShowEndHour=True;EndHourField=End", null)]
        [InlineData("EndHourField=End", null)]
        public void SettingsCheckShowsAnErrorInsteadOfTheCalendar(string settings, string error)
        {
            this.mSite.Write();

            string html = this.mSite.Host.Get("", true, settings);

            if (error == null)
            {
                Assert.DoesNotContain("error_label", html);
                Assert.Contains("class=\"wscalendar\"", html);
            }
            else
            {
                Assert.Contains("<span class=\"error_label\">" + error + "</span>", html);
                Assert.DoesNotContain("class=\"wscalendar\"", html);
            }
        }

        [Fact]
        public void WithoutTheLicenceFileTheTrialHasExpired()
        {
            this.mSite.Write();

            // With licensed false the part's ViewState is not seeded, so the part runs its own
            // trial check.
            string html = this.mSite.Host.Get("", false, "");

            Assert.Contains("<span class=\"error_label\">Trial version expired. </span>", html);
            Assert.Contains("<a class=\"error_label\" href=\"http://www.lorlevo.com\">", html);
            Assert.DoesNotContain("class=\"wscalendar\"", html);
            // This decodes the serialized view state and checks that the TRIALEXPIRED key is
            // persisted in the page.
            Assert.Contains("TRIALEXPIRED", Encoding.UTF8.GetString(Convert.FromBase64String(Field(html, "__VIEWSTATE"))));
        }

        [Fact]
        public void StylesheetAndScriptAreRegisteredOncePerPage()
        {
            this.mSite.Write();

            // Two empty settings strings give two parts, cal0 and cal1, on one page with default
            // settings.
            string html = this.mSite.Host.Get("", true, "", "");

            Assert.Equal(2, Count(html, "class=\"wscalendar\""));
            Assert.Equal(1, Count(html, _resPath + "Calendar.css"));
            Assert.Equal(1, Count(html, _resPath + "calendar.js"));
        }

        [Fact]
        public void PopupMarkupBranches()
        {
            // An empty result writes one empty div "25".
            this.mSite.Write();
            string html = this.mSite.Host.Get("", true, "");
            Assert.Equal(1, Count(html, "class=\"wspopuptable\""));
            // The \s* parts allow any whitespace between the tags of that empty div's one-cell
            // table.
            Assert.Matches("<div id=25 [^>]*>\\s*<table indiv=\"1\" >\\s*<tr indiv=\"1\">\\s*<td [^>]*>25</td>\\s*</tr>\\s*</table>", html);

            // A missing list writes no divs.
            html = this.mSite.Host.Get("", true, "ListName=Tasks");
            Assert.DoesNotContain("wspopuptable", html);

            // A value that can't be read as a date writes the exception's text and stops the loop;
            // the day already counted stays marked.
            this.mSite.Write(Item(1, "First", First.AddDays(2)), Item(2, "Second", First.AddDays(5)));
            // The Title field holds strings, so reading it as a start time throws on the first
            // item in the range.
            html = this.mSite.Host.Get("", true, "StartHourField=Title");
            // The expected text is the message of a default InvalidCastException in the current
            // culture.
            Assert.Contains(new InvalidCastException().Message, html);
            Assert.Contains("curDivDate=\"" + First.AddDays(2).ToString("yyyyMMdd") + "\"", html);
            Assert.DoesNotContain("curDivDate=\"" + First.AddDays(5).ToString("yyyyMMdd") + "\"", html);
            // The failing item's title is never written, even though its day was marked (498).
            Assert.DoesNotContain("First", html);
        }
    }
}
