using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Linq;

namespace Gartetix.GartetixX.Tools
{
    /// <summary>
    /// Helpers that build an XML file from a tree of XmlNodeTemplate objects.
    /// </summary>
    public static class XmlTools
    {
        #region XML File Generation - for creating xml files with one liners

        /// <summary>
        /// Creates a new single (UTF-8) xml file containing the data represented in passed template tree
        /// </summary>
        /// <param name="aRootName">Root node name</param>
        /// <param name="aXmlTemplate">List of XmlTemplates for the entries of the xml doc</param>
        /// <param name="aDestinationPath">Destination path for new doc</param>
        public static void CreateXmlFile(string aRootName, List<XmlNodeTemplate> aXmlTemplate, string aDestinationPath)
        {
            var lXmlDoc = new XmlDocument();

            // The declaration is added first so it comes before the root element when the file is
            // saved.
            XmlDeclaration lXmlDeclaration = lXmlDoc.CreateXmlDeclaration("1.0", null, null);
            lXmlDeclaration.Encoding = "UTF-8";
            lXmlDeclaration.Standalone = "yes";
            // The document is still empty here, so DocumentElement is null and InsertBefore simply
            // appends the declaration.
            XmlElement lXmlDocDefinition = lXmlDoc.DocumentElement;
            lXmlDoc.InsertBefore(lXmlDeclaration, lXmlDocDefinition);

            // Create a new node.
            XmlNode lRootLevelXmlNode = lXmlDoc.CreateElement(aRootName.RemoveAllSpaces());
            // Whitespace is stripped because element names cannot contain spaces, for example "My
            // Root" becomes "MyRoot".
            lXmlDoc.AppendChild(lRootLevelXmlNode);

            // recursively run through the whole xml structure from root
            foreach (var lTemplateNode in aXmlTemplate)
            {
                AppendXmlNode(lXmlDoc, lRootLevelXmlNode, lTemplateNode);
            }

            lXmlDoc.Save(aDestinationPath);
        }

        /// <summary>
        /// Builds the element and all its children before attaching it to the parent; a null parent
        /// makes it a top-level node of the document.
        /// </summary>
        private static XmlNode AppendXmlNode(XmlDocument aDocument, XmlNode lParentXmlNode, XmlNodeTemplate aNode)
        {
            // remove spaces from node names to prevent exception
            if (aNode.Name.Any(Char.IsWhiteSpace))
            {
                // This rewrites the caller's template object in place.
                aNode.Name = aNode.Name.RemoveAllSpaces();
            }

            XmlNode lNewXmlNode = aDocument.CreateElement(aNode.Name);
            // The text value is added before the comment and the children, which fixes their order
            // in the output; a null value is added as an empty text node.
            lNewXmlNode.AppendChild(aDocument.CreateTextNode(aNode.Value));

            if (!String.IsNullOrWhiteSpace(aNode.Comment))
            {
                lNewXmlNode.AppendChild(aDocument.CreateComment(aNode.Comment));
            }

            // add Attribute
            if (aNode.Attributes != null && aNode.Attributes.Any())
            {
                foreach (var nodeAttribute in aNode.Attributes)
                {
                    // Attribute names are used without removing spaces, unlike element names, so a
                    // name containing a space makes CreateAttribute throw.
                    var lNewXmlAttribute = aDocument.CreateAttribute(nodeAttribute.Item1);
                    lNewXmlAttribute.Value = nodeAttribute.Item2;
                    lNewXmlNode.Attributes.Append(lNewXmlAttribute);
                }
            }

            // add childs if all match
            if (aNode.SubNodes != null && aNode.SubNodes.Any())
            {
                foreach (var lChildNodeTemplate in aNode.SubNodes)
                {
                    AppendXmlNode(aDocument, lNewXmlNode, lChildNodeTemplate);
                }
            }

            if (lParentXmlNode != null)
            {
                lParentXmlNode.AppendChild(lNewXmlNode);
            }
            else
            {
                aDocument.AppendChild(lNewXmlNode);
            }

            return lNewXmlNode;
        }
        #endregion
    }

    /// <summary>
    /// Class represents xml node for one liner xml file creation
    /// </summary>
    public class XmlNodeTemplate
    {
        public XmlNodeTemplate() { }

        /// <summary>
        /// SubNodes is not set by this constructor and must be assigned separately.
        /// </summary>
        public XmlNodeTemplate(string aName, string aValue, string aComment = null, List<Tuple<string, string>> aAttributes = null)
        {
            Name = aName;
            Value = aValue;
            Comment = aComment;
            Attributes = aAttributes;
        }

        public string Name { get; set; }
        public string Value { get; set; }
        public string Comment { get; set; }
        public List<Tuple<string, string>> Attributes { get; set; }
        public List<XmlNodeTemplate> SubNodes { get; set; }
    }
}
