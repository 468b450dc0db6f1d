// Stand-in for SharePoint's server API, which can't be had here: the web of the current request,
// its lists, fields and items, and the CAML queries that the calendar part runs on them. The web
// is read from the running site's App_Data/SPWeb.xml.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        private SPContext()
        {
            this.Web = new SPWeb(XElement.Load(HostingEnvironment.MapPath("~/App_Data/SPWeb.xml")));
        }

        /// <summary>
        /// The context of the current request, made once per request.
        /// </summary>
        public static SPContext Current
        {
            get
            {
                SPContext context = (SPContext)HttpContext.Current.Items[typeof(SPContext)];
                if (context == null)
                {
                    context = new SPContext();
                    HttpContext.Current.Items[typeof(SPContext)] = context;
                }
                return context;
            }
        }

        public SPWeb Web { get; private set; }
    }

    public class SPWeb
    {
        internal SPWeb(XElement web)
        {
            this.Lists = new SPListCollection(web.Elements("List").Select(list => new SPList(list)).ToList());
        }

        public SPListCollection Lists { get; private set; }
    }

    public class SPListCollection
    {
        private readonly List<SPList> mLists;

        internal SPListCollection(List<SPList> lists)
        {
            this.mLists = lists;
        }

        /// <summary>
        /// The list with the given title; an unknown title throws.
        /// </summary>
        public SPList this[string title]
        {
            get
            {
                SPList list = this.mLists.Find(l => l.Title == title);
                if (list == null)
                    throw new ArgumentException("List " + title + " does not exist.");
                return list;
            }
        }
    }

    public class SPList
    {
        private readonly List<SPListItem> mItems;

        internal SPList(XElement list)
        {
            this.Title = (string)list.Attribute("Title");
            this.DefaultViewUrl = (string)list.Attribute("DefaultViewUrl");
            this.Fields = new SPFieldCollection(list.Elements("Field"));
            this.mItems = list.Elements("Item").Select(item => new SPListItem(item, this)).ToList();
        }

        public string Title { get; private set; }

        public string DefaultViewUrl { get; private set; }

        /// <summary>
        /// The display form, in the list's folder beside its default view.
        /// </summary>
        public string DefaultDisplayFormUrl
        {
            get { return this.DefaultViewUrl.Substring(0, this.DefaultViewUrl.LastIndexOf('/')) + "/DispForm.aspx"; }
        }

        public SPFieldCollection Fields { get; private set; }

        /// <summary>
        /// The items that match the query's Where, sorted ascending by the fields of its OrderBy.
        /// </summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            XElement caml = XElement.Parse("<Query>" + query.Query + "</Query>");
            IEnumerable<SPListItem> items = this.mItems;

            // As in SharePoint, a query that names a field the list lacks fails.
            foreach (string name in caml.Descendants("FieldRef").Select(fieldRef => (string)fieldRef.Attribute("Name")))
                if (!this.Fields.ContainsField(name))
                    throw new ArgumentException("Field " + name + " does not exist in list " + this.Title + ".");

            XElement where = caml.Element("Where");
            if (where != null)
                items = items.Where(item => Matches(where.Elements().Single(), item));

            XElement orderBy = caml.Element("OrderBy");
            if (orderBy != null)
            {
                IOrderedEnumerable<SPListItem> sorted = null;
                foreach (XElement fieldRef in orderBy.Elements("FieldRef"))
                {
                    string name = (string)fieldRef.Attribute("Name");
                    sorted = sorted == null ? items.OrderBy(item => item[name], Comparer<object>.Default)
                                            : sorted.ThenBy(item => item[name], Comparer<object>.Default);
                }
                items = sorted ?? items;
            }

            return new SPListItemCollection(items.ToList());
        }

        private static bool Matches(XElement condition, SPListItem item)
        {
            if (condition.Name == "And")
                return condition.Elements().All(c => Matches(c, item));

            object value = item[(string)condition.Element("FieldRef").Attribute("Name")];
            XElement camlValue = condition.Element("Value");
            object bound = camlValue.Value;
            if ((string)camlValue.Attribute("Type") == "DateTime")
                bound = DateTime.ParseExact(camlValue.Value, Utilities.SPUtility.ISO8601Format, CultureInfo.InvariantCulture);

            // An item without a value matches no comparison.
            if (value == null)
                return false;
            int order = Comparer.Default.Compare(value, bound);
            switch (condition.Name.LocalName)
            {
                case "Geq":
                    return order >= 0;
                case "Leq":
                    return order <= 0;
                default:
                    throw new NotSupportedException("CAML element " + condition.Name + " is not supported.");
            }
        }
    }

    public class SPFieldCollection
    {
        private readonly Dictionary<string, string> mTypes;

        internal SPFieldCollection(IEnumerable<XElement> fields)
        {
            this.mTypes = fields.ToDictionary(f => (string)f.Attribute("Name"), f => (string)f.Attribute("Type"));
        }

        public bool ContainsField(string name)
        {
            return this.mTypes.ContainsKey(name);
        }

        /// <summary>
        /// A DateTime field's value is a DateTime, other fields' values are strings.
        /// </summary>
        internal object Parse(string name, string value)
        {
            string type;
            if (this.mTypes.TryGetValue(name, out type) && type == "DateTime")
                return XmlConvert.ToDateTime(value, XmlDateTimeSerializationMode.Unspecified);
            return value;
        }
    }

    public class SPListItemCollection : IEnumerable
    {
        private readonly List<SPListItem> mItems;

        internal SPListItemCollection(List<SPListItem> items)
        {
            this.mItems = items;
        }

        public int Count
        {
            get { return this.mItems.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return this.mItems.GetEnumerator();
        }
    }

    public class SPListItem
    {
        private readonly Dictionary<string, object> mValues;

        internal SPListItem(XElement item, SPList list)
        {
            this.ID = (int)item.Attribute("ID");
            this.ParentList = list;
            this.mValues = item.Attributes().ToDictionary(a => a.Name.LocalName, a => list.Fields.Parse(a.Name.LocalName, a.Value));
        }

        public int ID { get; private set; }

        public SPList ParentList { get; private set; }

        /// <summary>
        /// The item's value of the field; null when the item has none.
        /// </summary>
        public object this[string fieldName]
        {
            get
            {
                object value;
                this.mValues.TryGetValue(fieldName, out value);
                return value;
            }
        }
    }

    public class SPQuery
    {
        public string Query { get; set; }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        internal const string ISO8601Format = "yyyy-MM-dd'T'HH:mm:ss'Z'";

        /// <summary>
        /// Writes the date's wall-clock time in the form that CAML date values take.
        /// </summary>
        public static string CreateISO8601DateTimeFromSystemDateTime(DateTime dtValueToConvert)
        {
            return dtValueToConvert.ToString(ISO8601Format, CultureInfo.InvariantCulture);
        }
    }
}
