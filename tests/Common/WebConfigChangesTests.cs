/*
 * Checks WebConfigChanges against the web.config files of a web application. Each test gets a new
 * instance: the constructor points the default zone's IIS path at a fresh temp folder holding a
 * three-key appSettings, and Dispose clears the application's modifications, drops any intranet
 * zone, restores the old path and deletes every folder made. The tests queue changes, call Apply
 * with the application and read the keys back with Keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Jaldevex.ImageUploadColumnCommon;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace Jaldevex.ImageUploadColumn.Tests.Common
{
    /// <summary>WebConfigChanges on the stand-in's web application, its IIS folder moved to a temp folder with a web.config.</summary>
    public sealed class WebConfigChangesTests : IDisposable
    {
        const string Settings = "configuration/appSettings";
        /// <summary>
        /// The first web application of the content service. The tests change its state, so Dispose
        /// must put it back.
        /// </summary>
        readonly SPWebApplication _app = SPWebService.ContentService.WebApplications[0];
        readonly DirectoryInfo _root;
        readonly string _dir;
        /// <summary>
        /// Every folder NewFolder creates, including the second one in the multi-file test, so
        /// Dispose can delete them all.
        /// </summary>
        readonly List<string> _folders = new List<string>();

        public WebConfigChangesTests()
        {
            _root = _app.IisSettings[SPUrlZone.Default].Path;
            _dir = NewFolder();
            _app.IisSettings[SPUrlZone.Default].Path = new DirectoryInfo(_dir);
        }

        public void Dispose()
        {
            // Modifications are cleared and the application updated so the next test starts with
            // none.
            _app.WebConfigModifications.Clear();
            _app.Update();
            _app.IisSettings.Remove(SPUrlZone.Intranet);
            _app.IisSettings[SPUrlZone.Default].Path = _root;
            _folders.ForEach(dir => Directory.Delete(dir, true));
        }

        string NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "webconfig-" + Guid.NewGuid().ToString("N"));
            _folders.Add(dir);
            Directory.CreateDirectory(dir);
            // Keys a=1, b=2 and c=old, so Keys() starts out as "a b c=old".
            File.WriteAllText(Path.Combine(dir, "web.config"), "<configuration><appSettings><add key=\"a\" value=\"1\" /><add key=\"b\" value=\"2\" /><add key=\"c\" value=\"old\" /></appSettings></configuration>");
            return dir;
        }

        /// <summary>The appSettings keys in file order, with c's value.</summary>
        string Keys()
        {
            var doc = new XmlDocument();
            doc.Load(Path.Combine(_dir, "web.config"));
            var keys = "";
            foreach (XmlElement add in doc.SelectNodes(Settings + "/add"))
                keys += add.GetAttribute("key") + (add.GetAttribute("key") == "c" ? "=" + add.GetAttribute("value") : "") + " ";
            return keys.Trim();
        }

        [Fact]
        public void AddAndRemoveGoThroughTheWebApplicationsModifications()
        {
            var mod = new WebConfigModification(Settings, "add[@key='d']", "<add key=\"d\" value=\"4\" />");
            var add = new WebConfigChanges();
            add.Add(mod);
            add.Apply(_app);
            // Add registers the inner modification with the application, and Apply writes d after
            // the existing keys. Remove then takes it out of both the list and the file.
            Assert.Contains(mod.InnerModification, _app.WebConfigModifications);
            Assert.Equal("a b c=old d", Keys());

            var remove = new WebConfigChanges();
            remove.Remove(mod);
            remove.Apply(_app);
            Assert.Empty(_app.WebConfigModifications);
            Assert.Equal("a b c=old", Keys());
        }

        [Fact]
        public void InsertAsXmlNodePutsTheNodeBeforeTheNamedChildInPlaceOfAnEarlierCopy()
        {
            var changes = new WebConfigChanges();
            // The new c goes before b and the earlier c is dropped, giving "a c=new b" rather than
            // four keys.
            changes.InsertAsXmlNode(new WebConfigModification(Settings, "add[@key='c']", "<add key=\"c\" value=\"new\" />"), "add[@key='b']");
            changes.Apply(_app);
            Assert.Equal("a c=new b", Keys());
        }

        [Fact]
        public void RemoveAsXmlNodeRemovesTheNamedChild()
        {
            var changes = new WebConfigChanges();
            // The value is empty here and the removal still works. An empty value is refused for
            // an insert, as the last test shows.
            changes.RemoveAsXmlNode(new WebConfigModification(Settings, "add[@key='a']", ""));
            changes.Apply(_app);
            Assert.Equal("b c=old", Keys());
        }

        [Fact]
        public void MissingParentAndEmptyValueComeBackAsOneSPExceptionForEveryFile()
        {
            var second = NewFolder();
            // A second zone with its own web.config makes Apply write two files.
            _app.IisSettings[SPUrlZone.Intranet] = new SPIisSettings { Path = new DirectoryInfo(second) };
            var changes = new WebConfigChanges();
            changes.InsertAsXmlNode(new WebConfigModification("configuration/missing", "x", "<x />"), "y");
            changes.InsertAsXmlNode(new WebConfigModification(Settings, "add[@key='e']", ""), "add[@key='b']");
            // All faults come back as one SPException: a missing-node line and an error line for
            // each file, plus the empty-value line.
            var message = Assert.Throws<SPException>(() => changes.Apply(_app)).Message;
            foreach (var dir in new[] { _dir, second })
            {
                Assert.Contains(SPResource.GetString("WebConfigModNodeNotFound", dir + "\\web.config", "configuration/missing"), message);
                Assert.Contains(SPResource.GetString("WebConfigModificationError", dir + "\\web.config"), message);
            }
            // The empty-value line names only the node and no file.
            Assert.Contains(SPResource.GetString("WebConfigEmptyChildNodeValue", "add[@key='e']"), message);
            // After the failed Apply the default file is unchanged, and the insert of e is not
            // written either.
            Assert.Equal("a b c=old", Keys());
        }
    }
}
