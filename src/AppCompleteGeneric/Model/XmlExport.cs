using Eco.ObjectRepresentation;
using Eco.Services;

namespace AppCompleteGeneric
{
    /// <summary>
    /// A named set of OCL expressions whose results are exported together as XML from an app slot
    /// (exportimport.aspx). IdentityKeyName names the attribute that identifies objects when such
    /// a file is imported again (empty means externalid).
    /// </summary>
    public class XmlExportGroup : CommonSuperclass
    {
        private ACApplication _aCApplication;

        public XmlExportGroup(IEcoServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            XmlExportExpression = new AdminModelLinkList<XmlExportExpression>(this, e => e.XmlExportGroup, (e, o) => e.XmlExportGroup = (XmlExportGroup)o);
        }

        public string Name { get; set; }

        public string IdentityKeyName { get; set; }

        public IEcoList<XmlExportExpression> XmlExportExpression { get; private set; }

        public ACApplication ACApplication
        {
            get { return _aCApplication; }
            set { AdminModelLinks.SetSingleEnd(ref _aCApplication, value, this, o => o.XmlExportGroup); }
        }
    }

    /// <summary>
    /// One OCL expression of an XmlExportGroup, for example "Customer.allInstances".
    /// </summary>
    public class XmlExportExpression : CommonSuperclass
    {
        private XmlExportGroup _xmlExportGroup;

        public XmlExportExpression(IEcoServiceProvider serviceProvider)
            : base(serviceProvider)
        {
        }

        public string Expression { get; set; }

        public XmlExportGroup XmlExportGroup
        {
            get { return _xmlExportGroup; }
            set { AdminModelLinks.SetSingleEnd(ref _xmlExportGroup, value, this, o => o.XmlExportExpression); }
        }
    }
}
