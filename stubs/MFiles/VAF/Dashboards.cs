// Stand-in for M-Files' Vault Application Framework dashboards (not the real product): dashboard contents rendered
// to an XML/HTML string; domain commands become <button class="domain-command" data-command-id="...">.
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;

namespace MFiles.VAF.Configuration.Domain.Dashboards
{
    public enum PanelBackground { Default, Light }

    public abstract class DashboardContentBase
    {
        public abstract XmlNode Generate(XmlDocument xml);
    }

    public class DashboardCustomContent : DashboardContentBase
    {
        private readonly string html;
        private readonly Func<XmlDocument, XmlNode> generator;

        public DashboardCustomContent(string html) { this.html = html; }
        public DashboardCustomContent(Func<XmlDocument, XmlNode> generator) { this.generator = generator; }

        public override XmlNode Generate(XmlDocument xml)
        {
            if (generator != null)
                return generator(xml);
            XmlDocumentFragment fragment = xml.CreateDocumentFragment();
            fragment.InnerXml = html ?? "";
            return fragment;
        }
    }

    public class DashboardDomainCommand
    {
        public string DomainCommandID { get; set; }
        public string Title { get; set; }
        public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();

        public XmlElement Generate(XmlDocument xml)
        {
            XmlElement button = xml.CreateElement("button");
            button.SetAttribute("class", "domain-command");
            button.SetAttribute("data-command-id", DomainCommandID);
            foreach (KeyValuePair<string, string> a in Attributes)
                button.SetAttribute(a.Key, a.Value);
            button.InnerText = Title ?? DomainCommandID;
            return button;
        }
    }

    public class DashboardPanel : DashboardContentBase
    {
        public string Title { get; set; }
        public PanelBackground Background { get; set; }
        public DashboardContentBase InnerContent { get; set; }
        public List<DashboardDomainCommand> Commands { get; } = new List<DashboardDomainCommand>();

        public void SetInnerContent(string html) => InnerContent = new DashboardCustomContent(html);

        public override XmlNode Generate(XmlDocument xml)
        {
            XmlElement panel = xml.CreateElement("div");
            panel.SetAttribute("class", "panel panel-" + Background.ToString().ToLowerInvariant());
            if (Title != null)
                panel.AppendChild(xml.CreateElement("h3")).InnerText = Title;
            if (InnerContent != null)
                panel.AppendChild(InnerContent.Generate(xml));
            foreach (DashboardDomainCommand command in Commands)
                panel.AppendChild(command.Generate(xml));
            return panel;
        }
    }

    public class StatusDashboard
    {
        public int RefreshInterval { get; set; }
        public bool ShowUserErrors { get; set; }
        public List<DashboardContentBase> Contents { get; } = new List<DashboardContentBase>();
        public void AddContent(DashboardContentBase content) => Contents.Add(content);
    }

    public static class DashboardHelper
    {
        public static DashboardDomainCommand CreateDomainCommand(string title, string commandId) =>
            new DashboardDomainCommand { Title = title, DomainCommandID = commandId };

        /// <summary>Renders the contents inside a &lt;div class="dashboard"&gt; element.</summary>
        public static string ToXmlString(IEnumerable<DashboardContentBase> contents, bool indent)
        {
            var xml = new XmlDocument();
            XmlElement root = xml.CreateElement("div");
            root.SetAttribute("class", "dashboard");
            xml.AppendChild(root);
            foreach (DashboardContentBase content in contents)
                root.AppendChild(content.Generate(xml));
            return indent ? XElement.Parse(xml.OuterXml).ToString() : xml.OuterXml;
        }
    }
}
