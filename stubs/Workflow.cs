// Stand-in for the SharePoint server object model (Microsoft.SharePoint.dll): workflow templates and
// list associations, kept as the WorkflowTemplate and WorkflowAssociation elements of the farm file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Workflow
{
    public class SPWorkflowTemplate
    {
        internal SPWorkflowTemplate(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class SPWorkflowTemplateCollection
    {
        private readonly List<SPWorkflowTemplate> templates;

        internal SPWorkflowTemplateCollection(IEnumerable<XElement> webs)
        {
            templates = webs.SelectMany(w => w.Elements("WorkflowTemplate")).Select(t => new SPWorkflowTemplate((string)t.Attribute("Name"))).ToList();
        }

        /// <summary>
        /// The template of that name, or null.
        /// </summary>
        public SPWorkflowTemplate GetTemplateByName(string name, CultureInfo culture)
        {
            return templates.FirstOrDefault(t => string.Compare(t.Name, name, true, culture) == 0);
        }
    }

    public class SPWorkflowAssociation
    {
        private string template;
        private string taskList;
        private string historyList;

        private SPWorkflowAssociation()
        {
        }

        public Guid Id { get; private set; }

        public string Name { get; private set; }

        public string AssociationData { get; set; }

        /// <summary>
        /// A new association with a new Id; it is stored only by SPList.AddWorkflowAssociation.
        /// </summary>
        public static SPWorkflowAssociation CreateListAssociation(SPWorkflowTemplate baseTemplate, string name, SPList taskList, SPList historyList)
        {
            // Task and history lists are kept by title only, unlike SharePoint, which keeps them
            // by their list IDs.
            return new SPWorkflowAssociation
            {
                Id = Guid.NewGuid(),
                Name = name,
                template = baseTemplate.Name,
                taskList = taskList == null ? null : taskList.Title,
                historyList = historyList == null ? null : historyList.Title
            };
        }

        internal static SPWorkflowAssociation From(XElement element)
        {
            return new SPWorkflowAssociation
            {
                Id = Guid.Parse((string)element.Attribute("Id")),
                Name = (string)element.Attribute("Name"),
                AssociationData = (string)element.Attribute("AssociationData"),
                template = (string)element.Attribute("Template"),
                taskList = (string)element.Attribute("TaskList"),
                historyList = (string)element.Attribute("HistoryList")
            };
        }

        internal XElement ToElement()
        {
            return SPFarm.New("WorkflowAssociation", "Name", Name, "Id", Id, "Template", template,
                "TaskList", taskList, "HistoryList", historyList, "AssociationData", AssociationData);
        }
    }

    public class SPWorkflowAssociationCollection
    {
        private readonly List<SPWorkflowAssociation> associations;

        internal SPWorkflowAssociationCollection(IEnumerable<XElement> elements)
        {
            associations = elements.Select(SPWorkflowAssociation.From).ToList();
        }

        /// <summary>
        /// By position; ArgumentOutOfRangeException past the end.
        /// </summary>
        public SPWorkflowAssociation this[int index]
        {
            get { return associations[index]; }
        }

        /// <summary>
        /// The association of that name, or null.
        /// </summary>
        public SPWorkflowAssociation GetAssociationByName(string name, CultureInfo culture)
        {
            return associations.FirstOrDefault(a => string.Compare(a.Name, name, true, culture) == 0);
        }
    }
}
