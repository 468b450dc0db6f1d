// Stand-in for SharePoint's server API, which can't be had here: the base class of SharePoint's
// web parts and the attribute that says where a web part property is stored.
using System;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        // Mono's WebPart.Direction getter throws NotImplementedException, and Panel reads it when
        // the part renders.
        public override ContentDirection Direction
        {
            get { return ContentDirection.NotSet; }
        }
    }

    public enum Storage
    {
        Shared
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class WebPartStorageAttribute : Attribute
    {
        public WebPartStorageAttribute(Storage storage)
        {
        }
    }
}
