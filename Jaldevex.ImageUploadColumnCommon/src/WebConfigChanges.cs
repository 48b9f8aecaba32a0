/*
 * Collects web.config changes for a SharePoint web application and applies them in one call. Add
 * and Remove go through the application's managed WebConfigModifications collection, which is
 * saved and pushed farm-wide only when it actually changed. InsertAsXmlNode and RemoveAsXmlNode
 * instead edit the web.config file of each IIS settings entry directly with XmlDocument: forced
 * removals first, then inserts placed before a chosen sibling node. Errors from those file edits
 * are gathered across all files and thrown together as one SPException after every file has been
 * attempted.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Jaldevex.ImageUploadColumnCommon
{
    /// <summary>
    /// Changes are only queued by Add, Remove, InsertAsXmlNode and RemoveAsXmlNode, and take effect
    /// only when Apply is called.
    /// </summary>
    public class WebConfigChanges
    {
        /// <summary>
        /// WebConfigModification to add.
        /// </summary>
        private List<WebConfigModification> _addModifications = new List<WebConfigModification>();
        /// <summary>
        /// WebConfigModification to force to remove include element.
        /// </summary>
        private List<WebConfigModification> _forceRemoveModifications = new List<WebConfigModification>();
        /// <summary>
        /// List which containes the KeyValuePair, Key is MOdification to insert before the Node is SelectNodeXPath in the element path defined in Modification.
        /// </summary>
        private List<KeyValuePair<WebConfigModification, string>> _insertBeforeModifications = new List<KeyValuePair<WebConfigModification, string>>();
        /// <summary>
        /// WebConfigModification to remove.
        /// </summary>
        private List<WebConfigModification> _removeModifications = new List<WebConfigModification>();
        public void Add(WebConfigModification modification)
        {
            this._addModifications.Add(modification);
        }
        private bool AddModifications(SPWebApplication app)
        {
            bool result = false;
            for (int i = 0; i < this._addModifications.Count; i++)
            {
                WebConfigModification modification = this._addModifications[i];
                SPWebConfigModification configModification = modification.InnerModification;
                // A modification already in the collection is skipped, so repeated applies add no
                // duplicates; the result is true only when something was added.
                if (!app.WebConfigModifications.Contains(configModification))
                {
                    app.WebConfigModifications.Add(configModification);
                    result = true;
                }
            }
            return result;
        }
        /// <summary>
        /// Apply modifications to the web application.
        /// </summary>
        /// <param name="app"></param>
        public void Apply(SPWebApplication app)
        {
            // Removal runs before addition, so a modification queued for both is removed and then
            // added again.
            bool removed = this.RemoveModifications(app);
            bool added = this.AddModifications(app);
            // Update and ApplyWebConfigModifications run only when the collection changed, which
            // avoids needless rewrites across the farm. Update saves the changed collection first,
            // since the farm-wide apply writes what is saved.
            if (removed || added)
            {
                app.Update();
                ((SPWebService)app.Parent).ApplyWebConfigModifications();
            }
            bool inserted = false;
            // The direct file edits are skipped entirely when no insert or forced-removal entry is
            // queued.
            if (0 < this._insertBeforeModifications.Count || 0 < this._forceRemoveModifications.Count)
            {
                string strErrorMessage = string.Empty;
                // Each IIS settings entry has its own web.config, and each one is edited in turn.
                foreach (SPIisSettings iss in app.IisSettings.Values)
                {
                    string filePath = iss.Path.ToString();
                    // A missing trailing backslash is added before the file name, so a path of
                    // C:\sites\80 becomes C:\sites\80\web.config.
                    if (!filePath.EndsWith("\\"))
                    {
                        filePath += "\\";
                    }
                    filePath += "web.config";

                    // An entry whose web.config does not exist is skipped without an error.
                    if (System.IO.File.Exists(filePath))
                    {
                        XmlDocument docWebConfig = new XmlDocument();
                        // With no resolver, external resources referenced by the file are not
                        // fetched while it loads.
                        docWebConfig.XmlResolver = null;
                        docWebConfig.Load(filePath);
                        // Forced removals and inserts work on the same loaded document, which is
                        // saved at most once per file.
                        bool modified = this.ForceRemoveModifications(docWebConfig);
                        string insertErrorMessage;
                        // Insert failures come back as messages, not as this flag.
                        inserted = InsertModificationsBefore(docWebConfig, filePath, out insertErrorMessage);
                        // Messages accumulate across all files, so every file is attempted before
                        // any error is reported.
                        strErrorMessage += insertErrorMessage;
                        if (modified || inserted)
                        {
                            try
                            {
                                docWebConfig.Save(filePath);
                            }
                            catch (Exception e)
                            {
                                // A failed save records the file path and the exception message,
                                // and the loop moves on to the next file.
                                strErrorMessage += SPResource.GetString("FailedToSaveWebConfig", new object[]
								{
									filePath
								}) + "\r\n";
                                strErrorMessage += e.Message + "\r\n";
                            }
                        }
                    }
                }
                if (strErrorMessage.Length > 0)
                {
                    // By the time this is thrown, the managed changes above and any successful
                    // file saves are already in place.
                    throw new SPException(strErrorMessage);
                }
            }
        }
        private bool ForceRemoveModifications(XmlDocument docWebConfig)
        {
            bool result = false;
            for (int i = 0; i < this._forceRemoveModifications.Count; i++)
            {
                WebConfigModification modification = this._forceRemoveModifications[i];
                // Path selects the parent element and Name is an XPath evaluated relative to it;
                // only the first matching child is removed, and a missing parent or child is
                // skipped without error.
                XmlNode xmlNode = docWebConfig.SelectSingleNode(modification.Path);
                if (xmlNode != null)
                {
                    XmlNode childNode = xmlNode.SelectSingleNode(modification.Name);
                    if (childNode != null)
                    {
                        xmlNode.RemoveChild(childNode);
                        result = true;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Insert as Xml
        /// </summary>
        /// <param name="modification"></param>
        /// <param name="insertBeforeNodePath"></param>
        public void InsertAsXmlNode(WebConfigModification modification, string insertBeforeNodePath)
        {
            // The second value is an XPath, relative to the modification's Path, naming the
            // sibling to insert before.
            this._insertBeforeModifications.Add(new KeyValuePair<WebConfigModification, string>(modification, insertBeforeNodePath));
        }
        /// <summary>
        /// Insert WebConfignModification to the file.
        /// </summary>
        /// <param name="modification"></param>
        /// <param name="beforeNodeXPath"></param>
        /// <param name="xdWebConfig"></param>
        /// <param name="filepath"></param>
        private bool InsertModificationBeforeNode(WebConfigModification modification, string beforeNodeXPath, XmlDocument xdWebConfig, string filepath)
        {
            bool result = false;
            // A missing parent element or an empty Value throws SPException, which
            // InsertModificationsBefore turns into an error message for this file.
            XmlNode xmlNode = xdWebConfig.SelectSingleNode(modification.Path);
            if (xmlNode == null)
            {
                throw new SPException(SPResource.GetString("WebConfigModNodeNotFound", new object[] { filepath, modification.Path }));
            }
            if (modification.Value.Length == 0)
            {
                throw new SPException(SPResource.GetString("WebConfigEmptyChildNodeValue", new object[] { modification.Name }));
            }

            XmlNode refNode = null;
            if (!string.IsNullOrEmpty(beforeNodeXPath))
            {
                refNode = xmlNode.SelectSingleNode(beforeNodeXPath);
            }
            // Nothing is inserted if the reference path is empty, matches nothing, or matches a
            // node that is not a direct child of the parent; this returns false with no error.
            if ((null == refNode) || (refNode.ParentNode != xmlNode))
            {
                // Nodeがない場合はしない。
                return result;
            }
            else
            {
                // A child matching Name is removed first, so applying again replaces the earlier
                // insert instead of adding a second copy.
                XmlNode existingNode = xmlNode.SelectSingleNode(modification.Name);
                if (existingNode != null)
                {
                    // すでにあったら消す。
                    xmlNode.RemoveChild(existingNode);
                }
                // The children are rebuilt as markup: everything before the reference node, then
                // Value, then the reference node and the rest. With children <a/><b/><c/>,
                // reference <b/> and Value <x/>, the result is <a/><x/><b/><c/>.
                string xmlBefore = "";
                string xmlAfter = "";
                XmlNodeList childNodes = xmlNode.ChildNodes;
                bool beforeRefNode = true;
                for (int i = 0; i < childNodes.Count; i++)
                {
                    XmlNode child = childNodes[i];
                    // Check place to wright.
                    if (refNode == child)
                    {
                        // If the removed node was the reference node itself, no child matches
                        // here, so every child goes into the before part and Value lands at the
                        // end.
                        beforeRefNode = false;
                    }

                    if (beforeRefNode == true)
                    {
                        xmlBefore += child.OuterXml;
                    }
                    else
                    {
                        xmlAfter += child.OuterXml;
                    }
                }
                // Assigning InnerXml reparses the combined markup, so Value must be well-formed
                // XML in the parent's context.
                xmlNode.InnerXml = xmlBefore + modification.Value + xmlAfter;
                return true;
            }
        }
        /// <summary>
        /// Insert WebConfiModification to the specified Document.
        /// </summary>
        /// <param name="docWebConfig"></param>
        /// <param name="filePath"></param>
        /// <param name="strErrorMessage"></param>
        /// <returns></returns>
        private bool InsertModificationsBefore(XmlDocument docWebConfig, string filePath, out string strErrorMessage)
        {
            bool result = false;
            strErrorMessage = "";
            // Each entry is tried separately; an SPException from one adds a message without
            // stopping the others, while other exception types propagate.
            for (int i = 0; i < this._insertBeforeModifications.Count; i++)
            {
                KeyValuePair<WebConfigModification, string> kv = this._insertBeforeModifications[i];
                WebConfigModification modification = kv.Key;
                string beforeNodeXPath = kv.Value;
                try
                {
                    if (InsertModificationBeforeNode(modification, beforeNodeXPath, docWebConfig, filePath))
                    {
                        result = true;
                    }
                }
                catch (SPException ex)
                {
                    strErrorMessage += SPResource.GetString("WebConfigModificationError", new object[] { filePath }) + "\r\n";
                    strErrorMessage += ex.Message + "\r\n";
                }
            }
            return result;
        }
        /// <summary>
        /// Remove WebConfigModification object.
        /// </summary>
        /// <param name="modification"></param>
        public void Remove(WebConfigModification modification)
        {
            // Queued for RemoveModifications; the application's collection is not touched until
            // Apply.
            this._removeModifications.Add(modification);
        }
        /// <summary>
        /// Remove WebConfigModification as XML node from web.config.
        /// </summary>
        /// <param name="modification"></param>
        public void RemoveAsXmlNode(WebConfigModification modification)
        {
            // Queued for removal straight from each web.config file, independent of the
            // application's managed collection.
            this._forceRemoveModifications.Add(modification);
        }
        private bool RemoveModifications(SPWebApplication app)
        {
            bool result = false;
            for (int i = 0; i < _removeModifications.Count; i++)
            {
                WebConfigModification modification = _removeModifications[i];
                SPWebConfigModification configModification = modification.InnerModification;
                // Only modifications already present in the collection are removed.
                if (app.WebConfigModifications.Contains(configModification))
                {
                    result = app.WebConfigModifications.Remove(configModification);
                }
            }
            return result;
        }
    }
}
