/*
 * Shows a SharePoint list as a month calendar in a web part: each day that has items gets an icon,
 * and a hidden popup lists that day's items. At Init, BuildDivs asks GetMonthlyEvents for the
 * items around the shown month, counts them per day in eventsCountList, and writes the popup
 * markup into sbDivs. The calendar's DayRender later reads those counts to choose each cell's
 * markup. A month change resets both and rebuilds them, and Render writes sbDivs ahead of the
 * calendar. CreateChildControls runs CheckLicense and then CheckSettings before it adds the
 * calendar, and either of them can put messages in its place.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System.Text;


namespace Lorlevo.SPS2007.WebParts     

{
    /// <summary>
    /// Chooses how a popup header shows its date: through ToShortDateString or ToLongDateString,
    /// both in the current culture.
    /// </summary>
    public enum wsDateFormat
    {
        Short,
        Long
    }

    /// <summary>
    /// Web part that draws the month grid through an ASP.NET Calendar and marks days by how many
    /// items of the configured list fall on them.
    /// </summary>
    [ToolboxData("<{0}:Calendar runat=server></{0}:Calendar>")]
    public class LorlevoCalendar : Microsoft.SharePoint.WebPartPages.WebPart
    {

        /// <summary>
        /// Folder that the day icons and the script are loaded from; the CSS link in
        /// Calendar_PreRender spells out the same folder.
        /// </summary>
        private const string _resPath = "/_wpresources/Calendar/1.0.0.0__b53260305f33423e/";

        /// <summary>
        /// Format of a popup div's id and of the curDivDate that points a day cell at it: the whole
        /// date, so days of neighbouring months with the same number keep popups of their own.
        /// </summary>
        private const string _divIdFormat = "yyyyMMdd";


        /// <summary>
        /// Defaults for the editable properties below. Each m field starts from one of them, and
        /// the attributes of the properties reuse them as DefaultValue.
        /// </summary>
        private const string _listName = "Calendar";
        private const string _dateField = "EventDate";
        private const string _titleField = "Title";
        /// <summary>
        /// Start times are shown by default and end times are not, so a popup row reads like "9:00
        /// AM" until ShowEndHour is turned on.
        /// </summary>
        private const bool _showStartHour = true;
        private const string _startHourField = "EventDate";
        private const bool _showEndHour = false;
        private const bool _showListTitle = false;
        private const string _endHourField = "EndDate";
        private const int _Width = 201;
        private const int _Height = 175;



        /// <summary>
        /// Backing fields of the properties. With Storage.Shared, one value is kept for every user
        /// of the page.
        /// </summary>
        private string mListName = _listName;
        private string mDateField = _dateField;
        private string mTitleField = _titleField;
        private bool mShowStartHour = _showStartHour;
        private string mStartHourField = _startHourField;
        private bool mShowListTitle = _showListTitle;
        private bool mShowEndHour = _showEndHour;
        private string mEndHourField = _endHourField;
        private wsDateFormat mDateFormat = wsDateFormat.Short;
        private int mWidth = _Width;
        private int mHeight = _Height;


        /// <summary>
        /// Opens a popup div. {0} is the date in _divIdFormat and becomes the div id that a day
        /// cell's curDivDate refers to, {1} is the header text. The indiv attributes and the mouse
        /// handlers are used by the client script.
        /// </summary>
        private const string _templatePrefix = "\r\n" +
                                "<div id={0} indiv=\"1\" class=\"wspopuptable\" cellPadding=\"2\" style=\"display:none\" onmouseout=\"wsc_hidemenu(this)\">\r\n" +
                                "    <table indiv=\"1\" >\r\n" +
                                "        <tr indiv=\"1\">\r\n" +
                                "         <td indiv=\"1\" colspan=\"2\" class=\"wspopuptableheader\">{1}</td>\r\n" +
                                "        </tr>";
        /// <summary>
        /// Closes the table and the div that _templatePrefix opened; BuildDivs appends it before
        /// each new date and once after its loop.
        /// </summary>
        private const string _templateSuffix = "       \r\n" +
                                "    </table>\r\n" +
                                "</div>";
        /// <summary>
        /// One popup row. {0} is the item's display form URL, used by both links, {1} is the
        /// encoded title and {2} is the time text, which goes in the first cell.
        /// </summary>
        private const string _templateRow = "\r\n" +
                                 "<tr indiv=\"1\" >\r\n" +
                                 "     <td indiv=\"1\"><a indiv=\"1\" alt='' class=\"wspopuptablelink\" href='{0}'>{2}</a></td><td indiv=\"1\" class=\"wspopuptablecell\"><a indiv=\"1\" alt='' class=\"wspopuptablelink\" href='{0}'>{1}</a></td>\r\n" +
                                 "</tr>";
        /// <summary>
        /// Day cell markup. {0} receives the day number and {2} the date in _divIdFormat, so
        /// curDivDate points at the popup div of that date.
        /// </summary>
        private const string _templateCalendar = "\r\n" +
                            "<span curDivDate=\"{2}\" title='' class=\"wsdaywithevents\" onmouseover=\"wsc_showmenu(this)\">{0}</span><input type=\"image\" title='' class=\"wsdayimage\" src=\"{1}\" curDivDate=\"{2}\" onmouseover=\"wsc_showmenu(this)\">\r\n";

        
        
        
        #region WP Properties


        /// <summary>
        /// Looked up by name in the current web by GetMonthlyEvents, CheckSettings and the title
        /// link; a name that is not found gives CheckSettings' error message.
        /// </summary>
        [WebBrowsableAttribute(true),
        Category("Lorlevo Calendar"),
        Description("List to display in calendar"),       
        DefaultValue(_listName),
        WebDisplayName("List Name"),
        Personalizable(true),
        WebPartStorage(Storage.Shared)]
        public string ListName
        {
            get
            {
                return mListName;
            }
            set
            {
                mListName = value;
            }
        }

        /// <summary>
        /// Read as a DateTime on every item: it bounds the query window, sorts the items and groups
        /// them into days.
        /// </summary>
        [WebBrowsableAttribute(true),
        Category("Lorlevo Calendar"),
        Description("Date Field"),
        DefaultValue(_dateField),
        WebDisplayName("Date Field"),
        Personalizable(true),
        WebPartStorage(Storage.Shared)]
        public string DateField
        {
            get
            {
                return mDateField;
            }
            set
            {
                mDateField = value;
            }
        }

        /// <summary>
        /// Its value is HTML-encoded into the link text of each popup row.
        /// </summary>
        [WebBrowsableAttribute(true),
        Category("Lorlevo Calendar"),
        Description("Title Field"),
        DefaultValue(_titleField),
        WebDisplayName("Title Field"),
        Personalizable(true),
        WebPartStorage(Storage.Shared)]
        public string TitleField
        {
            get
            {
                return mTitleField;
            }
            set
            {
                mTitleField = value;
            }
        }

        /// <summary>
        /// When true, each row gets the start time from StartHourField, and that field becomes the
        /// second sort key of the query.
        /// </summary>
        [WebBrowsableAttribute(true),
        Category("Lorlevo Calendar"),
        Description("Show Start Time"),
        DefaultValue(_showStartHour),
        WebDisplayName("Show Start Time"),
        Personalizable(true),
        WebPartStorage(Storage.Shared)]
        
        public bool ShowStartHour
        {
            get
            {
                return mShowStartHour;
            }
            set
            {
                mShowStartHour = value;
            }
        }

        /// <summary>
        /// Checked by CheckSettings only while ShowStartHour is true.
        /// </summary>
        [WebBrowsableAttribute(true),
        Category("Lorlevo Calendar"),
        Description("Start Time Field"),
        DefaultValue(_startHourField),
        WebDisplayName("Start Time Field"),
        Personalizable(true),
        WebPartStorage(Storage.Shared)]
        public string StartHourField
        {
            get
            {
                return mStartHourField;
            }
            set
            {
                mStartHourField = value;
            }
        }

        /// <summary>
        /// Takes effect only together with ShowStartHour, both in BuildDivs and in CheckSettings.
        /// </summary>
        [WebBrowsableAttribute(true),
        Category("Lorlevo Calendar"),
        Description("Show End Time"),
        DefaultValue(_showEndHour),
        WebDisplayName("Show End Time"),
        Personalizable(true),
        WebPartStorage(Storage.Shared)]
        
        public bool ShowEndHour
        {
            get
            {
                return mShowEndHour;
            }
            set
            {
                mShowEndHour = value;
            }
        }

        [WebBrowsableAttribute(true),
        Category("Lorlevo Calendar"),
        Description("End Time Field"),
        DefaultValue(_endHourField),
        WebDisplayName("End Time Field"),
        Personalizable(true),
        WebPartStorage(Storage.Shared)]
        public string EndHourField
        {
            get
            {
                return mEndHourField;
            }
            set
            {
                mEndHourField = value;
            }
        }

                /// <summary>
                /// When true, CreateChildControls puts a link to the list's default view above the
                /// calendar.
                /// </summary>
                [WebBrowsableAttribute(true),
        Category("Lorlevo Calendar"),
        Description("Show List Title"),
        DefaultValue(_showListTitle),
        WebDisplayName("Show List Title"),
        Personalizable(true),
        WebPartStorage(Storage.Shared)]
        public bool ShowListTitle
        {
            get
            {
                return mShowListTitle;
            }
            set
            {
                mShowListTitle = value;
            }
        }

        /// <summary>
        /// Only the popup headers change with this value; the div ids always use _divIdFormat.
        /// </summary>
        [WebBrowsableAttribute(true),
        Category("Lorlevo Calendar"),
        Description("Show Date as Short or Long"),        
        WebDisplayName("Header Date Style"),
        Personalizable(true),
        WebPartStorage(Storage.Shared)]
        public wsDateFormat DateFormat
        {
            get
            {
                return mDateFormat;
            }
            set
            {
                mDateFormat = value;
            }
        }

        /// <summary>
        /// Pixel width of the calendar; the list title link takes the same width.
        /// </summary>
        [WebBrowsableAttribute(true),
        Category("Lorlevo Calendar"),
        Description("Calendar Width"),       
        DefaultValue(_Width),
        WebDisplayName("Calendar Width"),
        Personalizable(true),
        WebPartStorage(Storage.Shared)]

        public int CalendarWidth
        {
            get
            {
                return mWidth;
            }
            set
            {
                mWidth = value;
            }
        }

        [WebBrowsableAttribute(true),
        Category("Lorlevo Calendar"),
        Description("Calendar Height"),       
        DefaultValue(_Height),
        WebDisplayName("Calendar Height"),
        Personalizable(true),
        WebPartStorage(Storage.Shared)]
        public int CalendarHeight
        {
            get
            {
                return mHeight;
            }
            set
            {
                mHeight = value;
            }
        }

        #endregion


        /// <summary>
        /// Created in the constructor so that its handlers are attached before Init builds any
        /// data.
        /// </summary>
        private System.Web.UI.WebControls.Calendar mCalendar;
        /// <summary>
        /// Popup markup for every day that has items in the current window; Render writes it as it
        /// stands.
        /// </summary>
        private StringBuilder sbDivs;
        /// <summary>
        /// Maps a date at midnight to the boxed int count of items on it; DayRender looks cells up
        /// by e.Day.Date, so keys must carry no time of day.
        /// </summary>
        System.Collections.Hashtable eventsCountList;
        /// <summary>
        /// First day of the month that the data was built for; CreateChildControls compares the
        /// calendar's VisibleDate against it.
        /// </summary>
        DateTime currentDate;

        /// <summary>
        /// Set by CheckLicense and kept in ViewState, so a postback reuses the first request's
        /// result.
        /// </summary>
        private bool bTrial = false;
        private bool bTrialExpired = false;



        #region Construction
                
        public LorlevoCalendar()
        {
            // Both events are wired here because the constructor runs before Init, when BuildDivs
            // first needs the handlers.
            this.PreRender += new EventHandler(Calendar_PreRender);
            this.Init += new EventHandler(Calendar_Init);

            // Lets an exported definition of the part carry every property value.
            this.ExportMode = WebPartExportMode.All;
            

            // The month and year come from the server clock's current date.
            String sMonth = System.DateTime.Today.Month.ToString();
            if (sMonth.Length < 2) sMonth = "0" + sMonth;
            String sYear = System.DateTime.Today.Year.ToString();

            // First day of the current month. The month is padded to two digits because the exact
            // format "MM" rejects "3" for March; the invariant culture reads "/" and the year as
            // written, whatever the server's date separator and calendar.
            this.currentDate = DateTime.ParseExact("01/" + sMonth + "/" + sYear, "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);


            // The calendar raises DayRender for each cell it draws and VisibleMonthChanged on a
            // month postback; both rely on data that BuildDivs fills.
            this.mCalendar = new System.Web.UI.WebControls.Calendar();
            this.mCalendar.DayRender += new DayRenderEventHandler(mCalendar_DayRender);
            this.mCalendar.VisibleMonthChanged += new MonthChangedEventHandler(mCalendar_VisibleMonthChanged);

            this.sbDivs = new StringBuilder();
            this.eventsCountList = new Hashtable();

        }

        #endregion
  


        #region Calendar control

        /// <summary>
        /// Fresh collections are needed because BuildDivs only appends and adds; without them the
        /// old month's popups and counts would stay mixed in.
        /// </summary>
        private void mCalendar_VisibleMonthChanged(object sender, MonthChangedEventArgs e)
        {
            this.currentDate = e.NewDate.Date;
            this.eventsCountList = new Hashtable();
            this.sbDivs = new StringBuilder();
            BuildDivs();
        }

        /// <summary>
        /// Picks a cell's markup from the count of items on that date. For example, a count of 3
        /// gives the multievent icon, and a missing key counts as 0.
        /// </summary>
        void mCalendar_DayRender(object sender, DayRenderEventArgs e)
        {
            int count = 0;
            if (this.eventsCountList.ContainsKey(e.Day.Date))
            {
                count = (int)(this.eventsCountList[e.Day.Date]);
            }

            if (count == 0)
            {
                // Plain day number, so the day has no hover popup.
                e.Cell.Text = e.Day.DayNumberText;
            }
            else  if (count == 1)
            {
                e.Cell.VerticalAlign = VerticalAlign.Middle;
                // Only the single-item case is centred vertically. Both icon cases send the same
                // date id, so hovering reaches the same popup div.
                e.Cell.Text = String.Format(_templateCalendar, e.Day.DayNumberText, _resPath + "oneevent.gif", e.Day.Date.ToString(_divIdFormat));
            }
            else
            {
                e.Cell.Text = String.Format(_templateCalendar, e.Day.DayNumberText, _resPath + "multievent.gif", e.Day.Date.ToString(_divIdFormat));
            }

        }

        #endregion



        #region Events

        /// <summary>
        /// Builds the data for the month in currentDate, which is the current month unless a
        /// postback later shows another.
        /// </summary>
        void Calendar_Init(object sender, EventArgs e)
        {
            BuildDivs();
        }

        /// <summary>
        /// Adds the stylesheet and the script to the page once, however many parts share it,
        /// because each is guarded by its key.
        /// </summary>
        void Calendar_PreRender(object sender, EventArgs e)
        {

            // register css file
            string cssTag;
            if (!this.Page.IsClientScriptBlockRegistered("CalendarCssKey")) 
            {
                cssTag = @"<link rel='stylesheet' type='text/css'
                    href=""/_wpresources/Calendar/1.0.0.0__b53260305f33423e/Calendar.css""/>";
                // The CSS link goes through the client script block API because it is plain markup
                // placed in the page's form.
                this.Page.RegisterClientScriptBlock("CalendarCssKey", cssTag);
            }

            if (!this.Page.IsClientScriptBlockRegistered("CalendarJS"))
            {
                this.Page.ClientScript.RegisterClientScriptInclude("CalendarJS", _resPath + "calendar.js");
            }

        }

        #endregion



        #region Building Table of Events

        /// <summary>
        /// Fills eventsCountList and sbDivs from the items in a window that runs from 8 days before
        /// the month's first day to 45 days after it, 54 days in all, so days of neighbouring
        /// months in the grid get popups too.
        /// </summary>
        private void BuildDivs()
        {

            SPListItemCollection events = GetMonthlyEvents(this.currentDate.AddDays(-8), this.currentDate.AddDays(45));

            // A missing list or field yields no markup at all, and every day renders as a plain number.
            if (events == null) return;
            // No items: one empty popup is written and no day is counted, so every cell shows just
            // its number.
            if (events.Count == 0)
            {
                    this.sbDivs.AppendFormat(_templatePrefix, "25", "25");
                    this.sbDivs.Append(_templateSuffix);
                return;
            }


            // MinValue matches no item date, so the first item always opens a popup.
            DateTime dtCur = DateTime.MinValue;
            try
            {
                // Items arrive sorted by the full date value, so all items of one day are next to
                // each other and each day gets exactly one div.
                foreach (SPListItem item in events)
                {
                    DateTime dtNew = ((DateTime)item[this.mDateField]).Date;

                    // Counts the items per day; DayRender turns 1 into the single icon and more
                    // into the multi icon.
                    if (this.eventsCountList.ContainsKey(dtNew))
                    {
                        int cnt = (int)this.eventsCountList[dtNew];
                        this.eventsCountList[dtNew] = cnt + 1;
                    }
                    else
                        this.eventsCountList[dtNew] = 1;


                    if (dtCur != dtNew)
                    {
                        dtCur = dtNew;
                        // Closes the previous day's div. The length check skips this for the first
                        // div of a fresh builder.
                        if (sbDivs.Length > 0)
                        {
                            sbDivs.Append(_templateSuffix);
                        }
                        String sDate;
                        if (this.mDateFormat == wsDateFormat.Short)
                        {
                            sDate = dtCur.ToShortDateString();
                        }
                        else
                            sDate = dtCur.ToLongDateString();
                        this.sbDivs.AppendFormat(_templatePrefix, dtCur.ToString(_divIdFormat), sDate);
                    }


                    String sTime = "";
                    if (this.mShowStartHour)
                    {
                        // The cast fails if the item has no value in the field; the catch below
                        // then ends the loop.
                        sTime = ((DateTime)item[this.mStartHourField]).ToShortTimeString();
                        if (this.mShowEndHour)
                            sTime += " - " + ((DateTime)item[this.mEndHourField]).ToShortTimeString();
                    }

                    // The ID query string makes the link open this item in the list's display
                    // form.
                    this.sbDivs.AppendFormat(_templateRow,
                                            item.ParentList.DefaultDisplayFormUrl + "?ID=" + item.ID,
                                            HttpUtility.HtmlEncode(Convert.ToString(item[this.mTitleField])),
                                            sTime);

                }
            }
            catch (Exception e)
            {
                // The exception message is written into the page markup, and whatever was built
                // before it is kept.
                this.sbDivs.Append(e.Message);
            }

            // Closes the last open div, also after a failure partway through.
            sbDivs.Append(_templateSuffix);

        }

        #endregion



        #region DataAccess


        /// <summary>
        /// Returns the items whose date field lies within the inclusive range, sorted by date and
        /// then by the time field. Returns null when the list cannot be found by name, or lacks
        /// either field.
        /// </summary>
        SPListItemCollection GetMonthlyEvents(DateTime startDate, DateTime endDate)
        {
            // Uses the web of the current request, so the list is looked up in the site that shows
            // the page.
            SPWeb site = SPContext.Current.Web;
            SPList list = null;

            try
            {
                // Indexing the list collection by a missing title throws, which is caught here and
                // returned as null.
                list = site.Lists[this.ListName];
            }
            catch
            {
                return null;
            }

            SPQuery query = new SPQuery();

            // The range values are turned into ISO 8601 text, as the CAML DateTime comparison
            // takes them.
            string sStart = SPUtility.CreateISO8601DateTimeFromSystemDateTime(startDate);
            string sEnd = SPUtility.CreateISO8601DateTimeFromSystemDateTime(endDate);


            // Second sort key: the start time field when it is shown, otherwise the date field
            // again.
            string sHourField = this.mDateField;
            if (mShowStartHour)
                sHourField = this.mStartHourField;

            // A query on a field that the list lacks fails; CheckSettings reports the field.
            if (!list.Fields.ContainsField(this.mDateField) || !list.Fields.ContainsField(sHourField))
                return null;

            // Escaping keeps quotes, ampersands or angle brackets in a field name from breaking
            // the query XML.
            string sDateField = System.Security.SecurityElement.Escape(this.mDateField);
            sHourField = System.Security.SecurityElement.Escape(sHourField);

            // Both ends of the range are inclusive, through Geq and Leq.
            query.Query = "<Where><And>" +
                            "<Geq><FieldRef Name=\"" + sDateField + "\" /><Value Type=\"DateTime\">" + sStart + "</Value></Geq>" +
                              "<Leq><FieldRef Name=\"" + sDateField + "\" /><Value Type=\"DateTime\">" + sEnd + "</Value></Leq>" +
                         "</And></Where>" +
                         "<OrderBy><FieldRef Name=\"" + sDateField + "\" /><FieldRef Name=\"" + sHourField + "\" /></OrderBy>";

            return list.GetItems(query);
        }
  
        #endregion



        #region Rendering

        /// <summary>
        /// Renders the control to the specified HTML writer.
        /// </summary>
        /// <param name="writer">The HTML writer to write to.</param>
        protected override void Render(HtmlTextWriter writer)
        {
            // Writes the hidden popups ahead of the part's own children, including on the error
            // paths of CreateChildControls.
            writer.Write(sbDivs.ToString());
            base.Render(writer);
        }



        /// <summary>
        /// Adds a label with the given text. Added after other controls, it appears below them.
        /// </summary>
        private void ShowError(string s)
        {
            System.Web.UI.WebControls.Label lbl = new System.Web.UI.WebControls.Label();
            lbl.CssClass = "error_label";
            lbl.Text = s;
            this.Controls.Add(lbl);
        }


        #endregion



        #region Web Parts Part Methods

        protected override void CreateChildControls()
        {

            // Must run first, because its result decides whether anything else is built.
            CheckLicense();


            // Both flags must be set; a file read error in CheckLicense sets only bTrial, so the
            // calendar is still shown.
            if (this.bTrial && this.bTrialExpired)
            {
                ShowError("Trial version expired. ");
                System.Web.UI.WebControls.Label lblSite = new System.Web.UI.WebControls.Label();
                lblSite.CssClass = "error_label";
                lblSite.Text = "To purchase Lorlevo Calendar please visit our site: ";
                this.Controls.Add(lblSite);

                System.Web.UI.WebControls.HyperLink hlSite = new System.Web.UI.WebControls.HyperLink();
                hlSite.Text = "http://www.lorlevo.com";
                hlSite.NavigateUrl = "http://www.lorlevo.com";
                hlSite.CssClass = "error_label";
                this.Controls.Add(hlSite);


                return; 
            }

            // Runs after the check, so an expired state shows nothing but the messages.
            base.CreateChildControls();


            // An empty string means every setting checked out; otherwise the message names the
            // first missing list or field.
            string sErr = CheckSettings();
            if (sErr != "")
            {
                this.ShowError(sErr);
                return;
            }




            // some default config
            mCalendar.ID = "mcCalendar1";
            // With the defaults this gives a 201 by 175 pixel calendar.
            mCalendar.Height = Unit.Pixel(mHeight);
            mCalendar.Width = Unit.Pixel(mWidth);
            mCalendar.BackColor = Color.White;

            // using css to style form elements
            mCalendar.CssClass = "wscalendar";
            mCalendar.DayHeaderStyle.CssClass = "wsdayheader";
            mCalendar.DayStyle.CssClass = "wsdaynoevents";
            mCalendar.NextPrevStyle.CssClass = "wsnextprev";
            mCalendar.OtherMonthDayStyle.CssClass = "wsothermonth";
            mCalendar.TodayDayStyle.CssClass = "wstoday";
            mCalendar.WeekendDayStyle.CssClass = "wsweekend";

            // The hover handler on the whole calendar runs a client function that takes its name
            // from the script include.
            mCalendar.Attributes.Add("onmouseover", "wsc_hidediv()");


            // list name
            if (this.mShowListTitle)
            {
                // Any failure here is swallowed, so the calendar still renders without the title
                // link.
                try
                {
                    SPWeb site = SPContext.Current.Web;
                    SPList list = site.Lists[this.ListName];

                    System.Web.UI.WebControls.HyperLink hlLinkList = new System.Web.UI.WebControls.HyperLink();
                    hlLinkList.Text = list.Title;
                    hlLinkList.NavigateUrl = list.DefaultViewUrl;
                    hlLinkList.Width = this.mCalendar.Width;
                    hlLinkList.CssClass = "wstitle";
                    
                    this.Controls.Add(hlLinkList);
                }
                catch
                {}                
            }


            

            // Added after the optional title link, so the link renders above the calendar.
            this.Controls.Add(this.mCalendar);

            // Added to the part, the calendar gets back the month that a postback's ViewState holds.
            // Init built the data for the current month, so another month is built again here.
            if (this.mCalendar.VisibleDate != DateTime.MinValue && this.mCalendar.VisibleDate != this.currentDate)
                mCalendar_VisibleMonthChanged(this.mCalendar, new MonthChangedEventArgs(this.mCalendar.VisibleDate, this.currentDate));

        }

        /// <summary>
        /// Checks that the list exists and that the configured title, date, start time and end time
        /// fields are present. The time fields are checked only when their values are displayed.
        /// </summary>
        private string CheckSettings()
        {
            SPWeb site = SPContext.Current.Web;
            SPList list;
            try
            {
                list = site.Lists[this.mListName];
            }
            catch
            {
                // The list lookup throws when no list has this title, which turns into this
                // message.
                return "List " + this.mListName + " not found!";
            }

            if (!list.Fields.ContainsField(this.mTitleField))
                return "Title Field " + this.mTitleField + " not found!";

            if (!list.Fields.ContainsField(this.mDateField))
                return "Date Field " + this.mDateField + " not found!";

            if (this.mShowStartHour)
            {
                if (!list.Fields.ContainsField(this.mStartHourField))
                    return "Start Time Field " + this.mStartHourField + " not found!";

                if (this.mShowEndHour)
                {
                    if (!list.Fields.ContainsField(this.mEndHourField))
                        return "End Time Field " + this.mEndHourField + " not found!";
                }
            }
          
            return "";
        }



        #endregion


        /// <summary>
        /// Reads the license state from ViewState when a previous request stored it; otherwise it
        /// derives the state from a file in the system directory and stores it.
        /// </summary>
        private void CheckLicense()
        {
            if (this.ViewState["TRIAL"] != null)
            {
                this.bTrial = (bool)this.ViewState["TRIAL"];
                // Both keys are written together at the end of this method, so a set TRIAL implies
                // a set TRIALEXPIRED.
                this.bTrialExpired = (bool)this.ViewState["TRIALEXPIRED"];
                return;
            }


            try
            {
                string fileName = System.Environment.SystemDirectory + @"\syscln.tsp";


                // No file: both flags are set, which CreateChildControls treats as expired.
                if (!System.IO.File.Exists(fileName))
                {
                    this.bTrialExpired = true;
                    this.bTrial = true;
                }
                else
                {
                    System.IO.FileInfo file = new System.IO.FileInfo(fileName);

                    // A file of exactly 3 bytes clears both flags; any other length sets bTrial.
                    if (file.Length == 3)
                    {
                        this.bTrial = false;
                        this.bTrialExpired = false;
                    }
                    else
                    {
                        this.bTrial = true;
                        // Expired once 30 days have passed since the file's creation time. For
                        // example, a file created 31 days ago gives true, and one created today
                        // gives false.
                        this.bTrialExpired = file.CreationTime.AddDays(30) < DateTime.Today;

                    }

                }

            }
            catch
            {
                // Any error while reading the file sets bTrial but not expired, so the calendar
                // still renders.
                this.bTrial = true;
                this.bTrialExpired = false;
            }


            // Stored so that postbacks take the early return above instead of reading the file
            // again.
            this.ViewState["TRIALEXPIRED"] = this.bTrialExpired;
            this.ViewState["TRIAL"] = this.bTrial;
        }

    }
}
