// Stand-in for the SharePoint server object model (Microsoft.SharePoint.dll): lists, their items
// and files, and content types, kept as the List, Item and ContentType elements of the farm file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    public enum SPModerationStatusType
    {
        Approved,
        Denied,
        Pending,
        Draft,
        Scheduled
    }

    public class SPListCollection
    {
        private readonly SPWeb web;

        internal SPListCollection(SPWeb web)
        {
            this.web = web;
        }

        /// <summary>
        /// The list with that title, or null.
        /// </summary>
        public SPList this[string title]
        {
            get
            {
                XElement list = web.Element.Elements("List").FirstOrDefault(l => SPFarm.SameName((string)l.Attribute("Title"), title));
                return list == null ? null : new SPList(list, web);
            }
        }
    }

    public class SPList
    {
        internal readonly XElement Element;
        internal readonly SPWeb ParentWeb;

        internal SPList(XElement element, SPWeb parentWeb)
        {
            Element = element;
            ParentWeb = parentWeb;
        }

        public string Title
        {
            get { return (string)Element.Attribute("Title"); }
        }

        public SPListItemCollection Items
        {
            get { return new SPListItemCollection(Element.Elements("Item").Select(i => new SPListItem(i, this)), null); }
        }

        public SPContentTypeCollection ContentTypes
        {
            get { return new SPContentTypeCollection(Element, new[] { Element }); }
        }

        public SPWorkflowAssociationCollection WorkflowAssociations
        {
            get { return new SPWorkflowAssociationCollection(Element.Elements("WorkflowAssociation")); }
        }

        public bool EnableModeration
        {
            get { return SPFarm.Flag(Element, "EnableModeration", false); }
            set { Element.SetAttributeValue("EnableModeration", value); }
        }

        public bool EnableVersioning
        {
            set { Element.SetAttributeValue("EnableVersioning", value); }
        }

        public bool EnableMinorVersions
        {
            set { Element.SetAttributeValue("EnableMinorVersions", value); }
        }

        public Guid DefaultContentApprovalWorkflowId
        {
            set { Element.SetAttributeValue("DefaultContentApprovalWorkflowId", value); }
        }

        /// <summary>
        /// The items sorted by the query's OrderBy field, with the query's ViewFields as the columns
        /// of GetDataTable.
        /// </summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            IEnumerable<SPListItem> items = Items.Cast<SPListItem>();
            // Only the first OrderBy FieldRef is used, sorted ascending as text. A Where clause
            // and an Ascending attribute are ignored, unlike SharePoint, which filters by Where
            // and honours the sort direction.
            string orderBy = FieldRefs(query.Query).Descendants("OrderBy").Elements("FieldRef").Select(f => (string)f.Attribute("Name")).FirstOrDefault();
            if (orderBy != null)
            {
                items = items.OrderBy(i => i.Field(orderBy), StringComparer.OrdinalIgnoreCase);
            }
            string[] viewFields = FieldRefs(query.ViewFields).Elements("FieldRef").Select(f => (string)f.Attribute("Name")).ToArray();
            return new SPListItemCollection(items, viewFields);
        }

        public void AddWorkflowAssociation(SPWorkflowAssociation association)
        {
            Element.Add(association.ToElement());
            SPFarm.Save();
        }

        public void Update()
        {
            SPFarm.Save();
        }

        private static XElement FieldRefs(string caml)
        {
            return XElement.Parse("<Caml>" + caml + "</Caml>");
        }
    }

    public class SPQuery
    {
        public string Query { get; set; }

        public string ViewFields { get; set; }
    }

    public class SPListItemCollection : IEnumerable
    {
        private readonly List<SPListItem> items;
        private readonly string[] viewFields;

        internal SPListItemCollection(IEnumerable<SPListItem> items, string[] viewFields)
        {
            this.items = items.ToList();
            this.viewFields = viewFields;
        }

        /// <summary>
        /// One column for each ViewFields field; a field that an item lacks is DBNull.
        /// </summary>
        public DataTable GetDataTable()
        {
            // An empty collection gives an empty table with its columns here. SharePoint's
            // GetDataTable returns null when there are no items.
            DataTable table = new DataTable();
            foreach (string field in viewFields)
            {
                table.Columns.Add(field);
            }
            foreach (SPListItem item in items)
            {
                table.Rows.Add(viewFields.Select(f => (object)item.Field(f) ?? DBNull.Value).ToArray());
            }
            return table;
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class SPListItem
    {
        internal readonly XElement Element;
        internal readonly SPList ParentList;

        internal SPListItem(XElement element, SPList parentList)
        {
            Element = element;
            ParentList = parentList;
        }

        internal string Name
        {
            get { return (string)Element.Attribute("Name"); }
        }

        public string DisplayName
        {
            get { return (string)Element.Attribute("Title") ?? Name; }
        }

        public SPModerationInformation ModerationInformation
        {
            get { return new SPModerationInformation(Element); }
        }

        public SPFile File
        {
            get { return new SPFile(this); }
        }

        public void Update()
        {
            SPFarm.Save();
        }

        internal string Field(string name)
        {
            return name == "FileLeafRef" ? Name : (string)Element.Attribute(name);
        }
    }

    public class SPModerationInformation
    {
        private readonly XElement item;

        internal SPModerationInformation(XElement item)
        {
            this.item = item;
        }

        public SPModerationStatusType Status
        {
            get
            {
                string status = (string)item.Attribute("ModerationStatus");
                return status == null ? SPModerationStatusType.Draft : Enum.Parse<SPModerationStatusType>(status);
            }
            set { item.SetAttributeValue("ModerationStatus", value); }
        }
    }

    public class SPFile
    {
        private readonly SPListItem item;

        internal SPFile(SPListItem item)
        {
            this.item = item;
        }

        /// <summary>
        /// Refused while the file is checked out; the file then waits for approval where its list
        /// has moderation on, and is approved where it has not.
        /// </summary>
        public void Publish(string comment)
        {
            if (SPFarm.Flag(item.Element, "CheckedOut", false))
            {
                throw new InvalidOperationException(string.Format("The file {0} is checked out.", item.Name));
            }
            item.ModerationInformation.Status = item.ParentList.EnableModeration ? SPModerationStatusType.Pending : SPModerationStatusType.Approved;
            SPFarm.Save();
        }

        public void Approve(string comment)
        {
            item.ModerationInformation.Status = SPModerationStatusType.Approved;
            SPFarm.Save();
        }
    }

    public class SPContentType
    {
        internal SPContentType(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class SPContentTypeCollection : IEnumerable
    {
        private readonly XElement owner;
        private readonly List<SPContentType> types;

        /// <summary>
        /// The ContentType elements of every element in scope, owner's own added by Add.
        /// </summary>
        internal SPContentTypeCollection(XElement owner, IEnumerable<XElement> scope)
        {
            this.owner = owner;
            types = scope.SelectMany(e => e.Elements("ContentType")).Select(c => new SPContentType((string)c.Attribute("Name"))).ToList();
        }

        public int Count
        {
            get { return types.Count; }
        }

        /// <summary>
        /// The content type of that name, or null.
        /// </summary>
        public SPContentType this[string name]
        {
            get { return types.FirstOrDefault(t => t.Name == name); }
        }

        public SPContentType Add(SPContentType contentType)
        {
            // A name that is already present is added again here, unlike SharePoint, which throws
            // an SPException for a duplicate content type name.
            owner.Add(SPFarm.New("ContentType", "Name", contentType.Name));
            SPFarm.Save();
            return contentType;
        }

        public IEnumerator GetEnumerator()
        {
            return types.GetEnumerator();
        }
    }
}
