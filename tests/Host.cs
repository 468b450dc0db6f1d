using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Lorlevo.SPS2007.WebParts;

namespace Calendar.Tests
{
    /// <summary>
    /// Runs in the ASP.NET application domain of the test site: builds a page whose form holds the
    /// calendar parts, as SharePoint puts them on a page, and returns what the page writes.
    /// </summary>
    public class Host : MarshalByRefObject
    {
        /// <summary>
        /// The culture that the page runs in, as a site's regional settings set it; null keeps the
        /// machine's.
        /// </summary>
        public string Culture { get; set; }

        /// <summary>
        /// One part per entry of settings, each "Property=Value;...". A licensed page seeds each
        /// part's ViewState with the trial check's result, as a postback from a licensed page
        /// carries it.
        /// </summary>
        public string Get(string query, bool licensed, params string[] settings)
        {
            Page page = new Page();
            page.Init += delegate
            {
                if (this.Culture != null)
                    page.Culture = this.Culture;
                HtmlForm form = new HtmlForm();
                page.Controls.Add(form);
                for (int i = 0; i < settings.Length; i++)
                {
                    LorlevoCalendar part = new LorlevoCalendar();
                    part.ID = "cal" + i;
                    foreach (string setting in settings[i].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] pair = setting.Split('=');
                        PropertyDescriptor property = TypeDescriptor.GetProperties(part)[pair[0]];
                        property.SetValue(part, property.Converter.ConvertFromInvariantString(pair[1]));
                    }
                    if (licensed)
                    {
                        StateBag viewState = (StateBag)typeof(Control).GetProperty("ViewState", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(part);
                        viewState["TRIAL"] = false;
                        viewState["TRIALEXPIRED"] = false;
                    }
                    form.Controls.Add(part);
                }
            };

            StringWriter writer = new StringWriter();
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("Default.aspx", query, writer));
            ((IHttpHandler)page).ProcessRequest(HttpContext.Current);
            HttpContext.Current.Response.Flush();
            return writer.ToString();
        }
    }
}
