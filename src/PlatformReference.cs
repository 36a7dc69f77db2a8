/*
 * Holds a platform's Name, Version and Revision strings and converts them to and from an XML
 * element whose three attributes carry those values. FromXml and ToXml use the same attribute
 * names, so a node written by ToXml reads back through FromXml to equal values.
 */
using System;
using System.Xml;

namespace SimTargetManagement.Core
{
    /// <summary>
    /// Definition of a platform reference (used by profiles and plugins).
    /// </summary>
    public class PlatformReference
    {
        private string _name;
        private string _version;
        private string _revision;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }

        public string Revision
        {
            get { return _revision; }
            set { _revision = value; }
        }

        /// <summary>
        /// Create a PlatformReference object from an XmlNode definition
        /// </summary>
        /// <param name="node">XmlNode containing a platform reference</param>
        /// <returns>A PlatformReference object</returns>
        public static PlatformReference FromXml(XmlNode node)
        {
            // Null is rejected with ArgumentException rather than ArgumentNullException, so a
            // caller must catch the base type to see it.
            if (node == null)
            {
                throw new ArgumentException("Node must not be null", "node");
            }

            // Attribute lookup by name is case-sensitive, so name="x" does not satisfy this check;
            // only presence is tested, so an empty Name="" passes.
            XmlAttribute nameAttrib = node.Attributes["Name"];
            if (nameAttrib == null)
            {
                throw new ApplicationException("Platform reference must include a name.");
            }

            XmlAttribute versionAttrib = node.Attributes["Version"];
            if (versionAttrib == null)
            {
                throw new ApplicationException("Platform reference must include a version.");
            }

            XmlAttribute revisionAttrib = node.Attributes["Revision"];
            if (revisionAttrib == null)
            {
                throw new ApplicationException("Platform reference must include a revision.");
            }

            // Values are stored exactly as read, with no parsing, e.g. Version="1.2" stays the
            // string "1.2".
            return new PlatformReference()
            {
                Name = nameAttrib.Value,
                Version = versionAttrib.Value,
                Revision = revisionAttrib.Value,
            };
        }

        /// <summary>
        /// Convert the platform reference into an XML definition
        /// </summary>
        /// <param name="doc">Parent document</param>
        /// <param name="nodeName">Name of the node</param>
        /// <returns></returns>
        public XmlNode ToXml(XmlDocument doc, string nodeName)
        {
            if (doc == null)
            {
                throw new ArgumentNullException("doc");
            }

            // The element is created by doc but not attached; the caller must append it where it
            // belongs. A null namespace URI gives an element with no namespace.
            XmlNode platformRefNode = doc.CreateNode(XmlNodeType.Element, nodeName, null);
            XmlAttribute attribName = doc.CreateAttribute("Name");
            attribName.Value = this.Name;
            // Attributes are appended in Name, Version, Revision order, which is the order they
            // appear when the document is saved.
            platformRefNode.Attributes.Append(attribName);

            XmlAttribute attribVersion = doc.CreateAttribute("Version");
            attribVersion.Value = this.Version;
            platformRefNode.Attributes.Append(attribVersion);

            XmlAttribute attribRevision = doc.CreateAttribute("Revision");
            attribRevision.Value = this.Revision;
            platformRefNode.Attributes.Append(attribRevision);

            return platformRefNode;
        }
    }
}
