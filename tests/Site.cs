using System;
using System.IO;
using System.Web.Hosting;
using System.Xml.Linq;

namespace Calendar.Tests
{
    /// <summary>
    /// A temporary ASP.NET site whose bin/ holds the part, the SharePoint stand-in and the tests,
    /// with the web that the stand-in reads in App_Data/SPWeb.xml.
    /// </summary>
    public class Site : IDisposable
    {
        private readonly string mDir = Path.Combine(Path.GetTempPath(), "calendar-" + Guid.NewGuid().ToString("N"));

        public Site()
        {
            Directory.CreateDirectory(Path.Combine(this.mDir, "bin"));
            Directory.CreateDirectory(Path.Combine(this.mDir, "App_Data"));
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                File.Copy(file, Path.Combine(this.mDir, "bin", Path.GetFileName(file)));
            this.Host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", this.mDir);
        }

        public Host Host { get; private set; }

        /// <summary>
        /// Writes a web with one list "Calendar" (Title, EventDate, EndDate) holding the items.
        /// </summary>
        public void Write(params XElement[] items)
        {
            new XElement("Web",
                new XElement("List", new XAttribute("Title", "Calendar"), new XAttribute("DefaultViewUrl", "/sites/team/Lists/Calendar/AllItems.aspx"),
                    new XElement("Field", new XAttribute("Name", "Title")),
                    new XElement("Field", new XAttribute("Name", "EventDate"), new XAttribute("Type", "DateTime")),
                    new XElement("Field", new XAttribute("Name", "EndDate"), new XAttribute("Type", "DateTime")),
                    items)).Save(Path.Combine(this.mDir, "App_Data", "SPWeb.xml"));
        }

        public static XElement Item(int id, string title, DateTime start)
        {
            return new XElement("Item", new XAttribute("ID", id), new XAttribute("Title", title),
                                new XAttribute("EventDate", start), new XAttribute("EndDate", start.AddHours(1)));
        }

        public void Dispose()
        {
            Directory.Delete(this.mDir, true);
        }
    }
}
