using System;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using System.Data;
using System.Security.Cryptography;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Health;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.HtmlControls;
using System.Drawing;
using System.Collections;
using System.Security.Principal;
namespace Jaldevex.ImageUploadColumnPL.Layouts.Jaldevex.ImageUploadColumnPL
{
    public class ProductLicense : LayoutsPageBase
    {
        /// <summary>
        /// Page controls; the three labels are set again from feature properties on every request,
        /// so they never depend on view state.
        /// </summary>
        protected System.Web.UI.WebControls.Label lblProductName;
        protected System.Web.UI.WebControls.Label lblVersion;
        protected System.Web.UI.WebControls.Label lblDescription;
        /// <summary>
        /// The three grids are refilled by getServerLicenses, getSiteCollectionLicenses and
        /// getFarmLicenses on every load and again after a successful activation.
        /// </summary>
        protected System.Web.UI.WebControls.GridView gvServers;
        protected System.Web.UI.WebControls.GridView gvSiteCollections;
        protected System.Web.UI.WebControls.GridView gvFarm;
        protected System.Web.UI.WebControls.Label lblStatus;
        /// <summary>
        /// An UpdatePanel only works when a ScriptManager is on the page; AddScriptManager adds one
        /// if none is found.
        /// </summary>
        protected System.Web.UI.UpdatePanel UpdatePanel1;
        /// <summary>
        /// The item texts "Farm", "Server" and "Site Collection" are compared literally in several
        /// handlers, so renaming them in markup changes which branch runs.
        /// </summary>
        protected System.Web.UI.WebControls.DropDownList ddlLicenseType;
        protected System.Web.UI.WebControls.HyperLink link;
        /// <summary>
        /// Holds the web application and site collection pickers; it is shown only when the license
        /// type is Site Collection.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlTable tblSitecollections;
        /// <summary>
        /// Items are default-zone web application URLs; code below drops or measures their last
        /// character, expecting it to be the trailing slash that Uri.ToString gives a root URL.
        /// </summary>
        protected System.Web.UI.WebControls.DropDownList ddlWebApplication;
        protected System.Web.UI.WebControls.DropDownList ddlSiteCollection;
        protected System.Web.UI.WebControls.HyperLink link1;
        /// <summary>
        /// Holds one base64 license, or for the Server type several separated by commas.
        /// </summary>
        protected System.Web.UI.WebControls.TextBox txtLicenseKey;
        protected System.Web.UI.WebControls.Button btnActivate;
        /// <summary>
        /// Used to show the red prompt when the key box is empty.
        /// </summary>
        protected System.Web.UI.WebControls.Label Label1;

        /// <summary>
        /// Set from the fid query string in Page_Load and parsed as the GUID of the feature
        /// definition whose properties fill the labels.
        /// </summary>
        String _featureID = "";
        /// <summary>
        /// The public key is loaded into this object at the start of Page_Load, before any grid
        /// builder or the activate handler decrypts with it; nothing else loads a key.
        /// </summary>
        RSAEncryption myRsa = new RSAEncryption();
        /// <summary>
        /// Local farm object; its Properties bag is where this page reads and writes every license
        /// entry, and frm.Update persists the changes.
        /// </summary>
        SPFarm frm = SPFarm.Local;
        SPServer server = SPServer.Local;
        DateTime fsd = DateTime.MinValue;
        /// <summary>
        /// Runs before any control event on a postback, so the labels, pickers, links and grids are
        /// in place before btnActivate_Click or a drop-down handler runs.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // The ScriptManager has to be added during load so that it exists before the
            // UpdatePanel renders.
            AddScriptManager();
            // RSA public key in the RSAKeyValue XML layout; every license string, whether entered
            // or stored, passes through it before its fields are read.
            String xml = "<RSAKeyValue><Modulus>xK+COvabn1IKQRU4ZE+mP4kMIvUWBg1uzArc/x2PNokCHRRvUdTxoWuLO5G3EcIRyj/rO63TiEjvAxieUl8TcXnQIag2/hnPns2LDrpvAPH5PHse2uQdWFsTBJYPLRMfgGSMSgcC4L2U9G8J0/HnV3XqfCskiOQl5ObEJMfoirs=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
            // The fid value must be a GUID string; the Guid constructor below throws on a missing
            // or malformed value.
            _featureID = Request.QueryString["fid"];
            myRsa.LoadPublicFromXml(xml);
            Guid Feature_ID = new Guid(_featureID);
            SPFeatureDefinition featureDef = null;
            // Scans all farm feature definitions, keeping the last one whose Id matches; if none
            // matches, featureDef stays null and reading its Properties below throws.
            SPFeatureDefinitionCollection featureDefCol = SPFarm.Local.FeatureDefinitions;
            foreach (SPFeatureDefinition def in featureDefCol)
            {
                if (def.Id == Feature_ID)
                    featureDef = def;
            }
            // Only the ProductName, Description and Version properties are read; any other feature
            // property is ignored.
            foreach (SPFeatureProperty prop in featureDef.Properties)
            {
                if (prop.Name == "ProductName")
                    lblProductName.Text = prop.Value;
                if (prop.Name == "Description")
                    lblDescription.Text = prop.Value;
                if (prop.Name == "Version")
                    lblVersion.Text = prop.Value;
            }
            // On first request the pickers are hidden and disabled until Site Collection is
            // chosen, but both lists are filled so that SelectedItem is set for the dialog links.
            if (!IsPostBack)
            {
                Label1.Visible = true;
                loadWebAppList();
                tblSitecollections.Visible = false;
                ddlWebApplication.Enabled = false;
                ddlSiteCollection.Enabled = false;
                // DropDownList selects its first item by default, so this lists the sites of the
                // first web application; it needs loadWebAppList to have added at least one item.
                loadSiteCollectionList();
            }
            // Builds the same dialog call for both links. A missing selection is sent as the
            // literal text "null" in the WebApp or SiteColl query value, so the details page
            // receives that word rather than an empty value.
            if (ddlWebApplication.SelectedItem != null && ddlSiteCollection.SelectedItem != null)
            {
                link.NavigateUrl = "javascript: ShowDialog('" + SPContext.Current.Site.RootWeb.Url + "/_admin/Jaldevex.ImageUploadColumnPL/LicenseDetails.aspx?WebApp=" + ddlWebApplication.SelectedItem.Text + "&SiteColl=" + ddlSiteCollection.SelectedItem.Text + "')";
                link1.NavigateUrl = "javascript: ShowDialog('" + SPContext.Current.Site.RootWeb.Url + "/_admin/Jaldevex.ImageUploadColumnPL/LicenseDetails.aspx?WebApp=" + ddlWebApplication.SelectedItem.Text + "&SiteColl=" + ddlSiteCollection.SelectedItem.Text + "')";
            }
            else if (ddlWebApplication.SelectedItem != null && ddlSiteCollection.SelectedItem == null)
            {
                link.NavigateUrl = "javascript: ShowDialog('" + SPContext.Current.Site.RootWeb.Url + "/_admin/Jaldevex.ImageUploadColumnPL/LicenseDetails.aspx?WebApp=" + ddlWebApplication.SelectedItem.Text + "&SiteColl=" + "null" + "')";
                link1.NavigateUrl = "javascript: ShowDialog('" + SPContext.Current.Site.RootWeb.Url + "/_admin/Jaldevex.ImageUploadColumnPL/LicenseDetails.aspx?WebApp=" + ddlWebApplication.SelectedItem.Text + "&SiteColl=" + "null" + "')";
            }
            else
            {
                link.NavigateUrl = "javascript: ShowDialog('" + SPContext.Current.Site.RootWeb.Url + "/_admin/Jaldevex.ImageUploadColumnPL/LicenseDetails.aspx?WebApp=" + "null" + "&SiteColl=" + "null" + "')";
                link1.NavigateUrl = "javascript: ShowDialog('" + SPContext.Current.Site.RootWeb.Url + "/_admin/Jaldevex.ImageUploadColumnPL/LicenseDetails.aspx?WebApp=" + "null" + "&SiteColl=" + "null" + "')";
            }
            // The grids are rebuilt on every request, including postbacks, before any button
            // handler runs; that is why activation refreshes them again after writing.
            getFarmLicenses();
            getServerLicenses();
            getSiteCollectionLicenses();
        }
        /// <summary>
        /// Finds the page's ScriptManager and creates one only if GetCurrent returns null.
        /// </summary>
        protected void AddScriptManager()
        {
            try
            {
                ScriptManager manager = ScriptManager.GetCurrent(this.Page);
                if (manager == null)
                {
                    manager = new ScriptManager();
                    // Inserting at index 0 makes the ScriptManager the first control in the form,
                    // ahead of the UpdatePanel that needs it; any exception is swallowed so the
                    // page still renders.
                    this.Page.Form.Controls.AddAt(0, manager);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Works in two stages: first it ends with AlreadyActivated if the exact entered text is
        /// already stored for the chosen scope, then it decrypts, validates and stores the key.
        /// Exceptions outside the inner try are swallowed with no message.
        /// </summary>
        protected void btnActivate_Click(object sender, EventArgs e)
        {
            try
            {
                // An empty key only shows the red prompt; no lookup or decryption happens.
                if (String.IsNullOrEmpty(txtLicenseKey.Text))
                {
                    Label1.Visible = true;
                    Label1.Text = "Please enter license key";
                    Label1.ForeColor = Color.Red;
                }
                else
                {

                    Label1.Visible = true;
                    Label1.Text = "";
                    // Set to 1 when the duplicate check finds the key already stored, which makes
                    // the handler return before the second stage.
                    int i = 0;
                    // Stage one: duplicate check per license type. Farm has a single fixed key;
                    // Server and Site Collection scan all property keys with their prefix.
                    if (ddlLicenseType.SelectedItem.Text == "Farm" || ddlLicenseType.SelectedItem.Text == "Server")
                    {
                        if (ddlLicenseType.SelectedItem.Text == "Farm")
                        {
                            // Compares the stored farm license with the entered text as plain
                            // strings; an identical value shows AlreadyActivated, clears the box
                            // and stops.
                            if (frm.Properties.ContainsKey("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License"))
                            {
                                String license = Convert.ToString(frm.Properties["Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License"]);
                                if (license == txtLicenseKey.Text)
                                {
                                    // The script waits for sp.ui.dialog.js through SP.SOD before
                                    // calling message; a fresh Guid as the registration key keeps
                                    // each script from being dropped as a duplicate of one with
                                    // the same type and key.
                                    String script = string.Format("function display() {{ message('{0}'); }};  SP.SOD.executeOrDelayUntilScriptLoaded(display, 'sp.ui.dialog.js'); ", "AlreadyActivated");
                                    this.Page.ClientScript.RegisterStartupScript(typeof(LayoutsPageBase), Guid.NewGuid().ToString(), script, true);
                                    txtLicenseKey.Text = "";
                                    return;
                                }
                            }
                        }
                        else if (ddlLicenseType.SelectedItem.Text == "Server")
                        {
                            // The array is sized to the whole property bag, so slots past the
                            // matches stay null and the loop below skips them.
                            String[] str = new String[frm.Properties.Count];
                            int j = 0;
                            foreach (DictionaryEntry itm in frm.Properties)
                            {
                                // The "_Licenses" text only occurs in server keys; the farm key
                                // ends in "License" and site keys have "License_", so neither is
                                // picked up here.
                                if (Convert.ToString(itm.Key).Contains("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_Licenses"))
                                {
                                    str[j] = Convert.ToString(itm.Key);
                                    j++;
                                }
                            }
                            // The whole entered text is compared with each stored server value; a
                            // comma list is not matched here because each key in it is stored on
                            // its own, so repeats in a list are caught later with k = 2.
                            foreach (string key in str)
                            {
                                string keyValue = key;
                                if (keyValue != null)
                                {
                                    String license = Convert.ToString(frm.Properties[keyValue]);
                                    if (license == txtLicenseKey.Text)
                                    {
                                        String script = string.Format("function display() {{ message('{0}'); }};  SP.SOD.executeOrDelayUntilScriptLoaded(display, 'sp.ui.dialog.js'); ", "AlreadyActivated");
                                        this.Page.ClientScript.RegisterStartupScript(typeof(LayoutsPageBase), Guid.NewGuid().ToString(), script, true);
                                        txtLicenseKey.Text = "";
                                        i = 1;
                                        break;
                                    }
                                }
                            }
                        }
                        // Ends the handler when a duplicate was found; otherwise control falls
                        // through to stage two.
                        if (i == 1)
                        {
                            return;
                        }

                    }
                    else if (ddlLicenseType.SelectedItem.Text == "Site Collection")
                    {
                        // Failures here, such as a site URL that cannot be opened, are swallowed,
                        // and stage two then runs as if no duplicate was found.
                        try
                        {
                            String[] str = new String[frm.Properties.Count];
                            int j = 0;
                            foreach (DictionaryEntry itm in frm.Properties)
                            {
                                // The trailing underscore selects only site collection keys, which
                                // end in a site ID.
                                if (Convert.ToString(itm.Key).Contains("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License_"))
                                {
                                    str[j] = Convert.ToString(itm.Key);
                                    j++;
                                }
                            }
                            foreach (string key in str)
                            {
                                string keyValue = key;
                                if (keyValue != null)
                                {
                                    // The key prefix splits into three parts on underscores and a
                                    // hyphenated site GUID has none, so a four-part result carries
                                    // the site ID as its last part.
                                    string[] str1 = keyValue.Split('_');
                                    if (str1.Length == 4)
                                    {
                                        // Drops the web application URL's trailing slash and
                                        // appends the site path, which starts with a slash; a path
                                        // of "/" gives the web application root.
                                        String wAppName = ddlWebApplication.SelectedItem.Text.Substring(0, ddlWebApplication.SelectedItem.Text.Length - 1);
                                        String siteUrl = wAppName + ddlSiteCollection.SelectedItem.Text;
                                        // The selected site is opened again for each matching key
                                        // only to read its ID, then closed at once.
                                        SPSite site = new SPSite(siteUrl);
                                        String siteId = Convert.ToString(site.ID);
                                        site.Close();

                                        // The key suffix is the hyphenated form of the site GUID,
                                        // the same form written in stage two and read in
                                        // getSiteCollectionLicenses.
                                        if (str1[3].ToString() == siteId)
                                        {
                                            // Rebuilds the same key that keyValue already holds,
                                            // then compares the stored value with the entered
                                            // text.
                                            String license = Convert.ToString(frm.Properties["Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License_" + str1[3]]);
                                            if (txtLicenseKey.Text == license)
                                            {

                                                String script = string.Format("function display() {{ message('{0}'); }};  SP.SOD.executeOrDelayUntilScriptLoaded(display, 'sp.ui.dialog.js'); ", "AlreadyActivated");
                                                this.Page.ClientScript.RegisterStartupScript(typeof(LayoutsPageBase), Guid.NewGuid().ToString(), script, true);
                                                txtLicenseKey.Text = "";
                                                i = 1;
                                                break;
                                            }
                                        }
                                    }

                                }
                            }
                            if (i == 1)
                            {
                                return;
                            }
                        }
                        catch (Exception ex)
                        {

                        }
                    }


                    // Stage two: decrypt and validate the entered key; any exception inside this
                    // try is reported as NotRegistered.
                    string keyPath5 = txtLicenseKey.Text;
                    String modifMessage = string.Empty;
                    try
                    {

                        if (ddlLicenseType.SelectedItem.Text == "Server")
                        {

                            // Comma-separated server keys are handled one by one. k ends as 0 when
                            // all were stored, 1 at the first rejected key and 2 at the first key
                            // already stored unchanged. The loop stops at the first non-zero k,
                            // and keys stored before it stay stored.
                            if (keyPath5.Contains(","))
                            {
                                String[] lenrlist = keyPath5.Split(',');
                                int k = 0;
                                foreach (string keyPath in lenrlist)
                                {
                                    String licenceKey = keyPath;
                                    // Invalid base64 throws here, and the catch below turns that
                                    // into NotRegistered.
                                    var cipherArray2 = System.Convert.FromBase64String(licenceKey);
                                    Byte[] c1 = null;
                                    c1 = myRsa.PublicDecryption(cipherArray2);
                                    modifMessage = Encoding.UTF8.GetString(c1);
                                    // Decrypted fields used on this page: 0 is the type, 1 the
                                    // target ID without hyphens, 2 the end-user count, 4 the
                                    // earliest and 5 the latest valid time; fewer fields make an
                                    // index throw.
                                    string[] str = modifMessage.Split(';');
                                    // On this path a key must declare the Server type in field 0,
                                    // or k becomes 1.
                                    if (ddlLicenseType.SelectedItem.Text == "Server" && str[0].ToString() == "Server")
                                    {

                                        SPSecurity.CodeToRunElevated elevatedServerAdd = null;
                                        SPSecurity.CodeToRunElevated elevatedServerUpdate = null;
                                        string sev = "";
                                        int k1 = 0;
                                        // Field 1 holds the server GUID with hyphens removed, 32
                                        // hex digits; sev keeps the hyphenated form, 36
                                        // characters, because the property key is built with it.
                                        foreach (SPServer spServer in frm.Servers)
                                        {
                                            if (str[1].ToString() == Convert.ToString(spServer.Id).Replace("-", ""))
                                            {
                                                sev = Convert.ToString(spServer.Id);
                                                k1 = 1;
                                            }
                                        }

                                        if (k1 == 1)
                                        {
                                            // No entry for this server yet, so the key is added if
                                            // today falls inside the window.
                                            if (!frm.Properties.ContainsKey("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_Licenses_" + sev))
                                            {
                                                // Both ends of the window are inclusive, and both
                                                // fields are parsed with Convert.ToDateTime, so they
                                                // must be in a form it accepts.
                                                if (DateTime.Now >= Convert.ToDateTime(str[4]) && DateTime.Now <= Convert.ToDateTime(str[5]))
                                                {
                                                    if (elevatedServerAdd == null)
                                                        elevatedServerAdd = new SPSecurity.CodeToRunElevated(() =>
                                                        {
                                                            // Stores the single key from the list, not the whole
                                                            // comma text, so each server entry later decrypts on
                                                            // its own.
                                                            frm.Properties.Add("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_Licenses_" + sev, licenceKey);
                                                            frm.Update();
                                                        });
                                                    // RunWithElevatedPrivileges runs the delegate under
                                                    // SharePoint's elevated identity, so the farm
                                                    // property write is not limited by the current
                                                    // user's rights.
                                                    SPSecurity.RunWithElevatedPrivileges(elevatedServerAdd);
                                                }
                                                else
                                                {
                                                    k = 1;
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                // A stored value that differs is replaced when the
                                                // window holds; an identical value sets k to 2 and
                                                // shows AlreadyActivated.
                                                if (licenceKey != Convert.ToString(frm.Properties["Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_Licenses_" + sev]))
                                                {
                                                    if (DateTime.Now >= Convert.ToDateTime(str[4]) && DateTime.Now <= Convert.ToDateTime(str[5]))
                                                    {
                                                        if (elevatedServerUpdate == null)
                                                            elevatedServerUpdate = new SPSecurity.CodeToRunElevated(() =>
                                                            {
                                                                frm.Properties["Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_Licenses_" + sev] = licenceKey;
                                                                frm.Update();
                                                            });
                                                        SPSecurity.RunWithElevatedPrivileges(elevatedServerUpdate);
                                                    }
                                                    else
                                                    {
                                                        k = 1;
                                                        break;
                                                    }
                                                }
                                                else
                                                {
                                                    k = 2;
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Field 1 matched no server in the farm, so the key
                                            // counts as not registered.
                                            k = 1;
                                            break;
                                        }


                                    }
                                    else
                                    {
                                        // Field 0 is not "Server".
                                        k = 1;
                                        break;
                                    }
                                }
                                // All keys were stored, so the grids built during Page_Load are
                                // refreshed to show them before the success script is registered.
                                if (k == 0)
                                {
                                    getFarmLicenses();
                                    getServerLicenses();
                                    getSiteCollectionLicenses();
                                    txtLicenseKey.Text = "";
                                    String script = string.Format("function display() {{ message('{0}'); }};  SP.SOD.executeOrDelayUntilScriptLoaded(display, 'sp.ui.dialog.js'); ", "Activated");
                                    this.Page.ClientScript.RegisterStartupScript(typeof(LayoutsPageBase), Guid.NewGuid().ToString(), script, true);
                                }
                                else if (k == 1)
                                {
                                    String script = string.Format("function display() {{ message('{0}'); }};  SP.SOD.executeOrDelayUntilScriptLoaded(display, 'sp.ui.dialog.js'); ", "NotRegistered");
                                    this.Page.ClientScript.RegisterStartupScript(typeof(LayoutsPageBase), Guid.NewGuid().ToString(), script, true);
                                }
                                else if (k == 2)
                                {
                                    String script = string.Format("function display() {{ message('{0}'); }};  SP.SOD.executeOrDelayUntilScriptLoaded(display, 'sp.ui.dialog.js'); ", "AlreadyActivated");
                                    this.Page.ClientScript.RegisterStartupScript(typeof(LayoutsPageBase), Guid.NewGuid().ToString(), script, true);
                                }
                            }
                            else
                            {
                                // A single server key: field 1 selects the server and the whole
                                // entered text is stored under that server's key.
                                SPSecurity.CodeToRunElevated elevatedServerAdd = null;
                                SPSecurity.CodeToRunElevated elevatedServerUpdate = null;
                                var cipherArray2 = System.Convert.FromBase64String(keyPath5);
                                Byte[] c1 = null;
                                c1 = myRsa.PublicDecryption(cipherArray2);
                                modifMessage = Encoding.UTF8.GetString(c1);
                                string[] str1 = modifMessage.Split(';');
                                string sev = "";
                                int k1 = 0;


                                // Scans all farm servers; if several IDs matched, the last one
                                // would set sev.
                                foreach (SPServer spServer in frm.Servers)
                                {
                                    if (str1[1].ToString() == Convert.ToString(spServer.Id).Replace("-", ""))
                                    {
                                        sev = Convert.ToString(spServer.Id);
                                        k1 = 1;
                                    }
                                }

                                // k1 stays 0 when no server ID matches, which leads to
                                // NotRegistered below.
                                if (k1 == 1)
                                {
                                    if (!frm.Properties.ContainsKey("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_Licenses_" + sev))
                                    {
                                        if (DateTime.Now >= Convert.ToDateTime(str1[4]) && DateTime.Now <= Convert.ToDateTime(str1[5]))
                                        {
                                            if (elevatedServerAdd == null)
                                                elevatedServerAdd = new SPSecurity.CodeToRunElevated(() =>
                                                {
                                                    // The grid refresh, clearing of the box and success
                                                    // script run inside the elevated delegate, right
                                                    // after frm.Update.
                                                    frm.Properties.Add("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_Licenses_" + sev, txtLicenseKey.Text);
                                                    frm.Update();
                                                    getFarmLicenses();
                                                    getServerLicenses();
                                                    getSiteCollectionLicenses();
                                                    txtLicenseKey.Text = "";
                                                    String script = string.Format("function display() {{ message('{0}'); }};  SP.SOD.executeOrDelayUntilScriptLoaded(display, 'sp.ui.dialog.js'); ", "Activated");
                                                    this.Page.ClientScript.RegisterStartupScript(typeof(LayoutsPageBase), Guid.NewGuid().ToString(), script, true);

                                                });
                                            SPSecurity.RunWithElevatedPrivileges(elevatedServerAdd);
                                        }
                                        else
                                        {
                                            String script = string.Format("function display() {{ message('{0}'); }};  SP.SOD.executeOrDelayUntilScriptLoaded(display, 'sp.ui.dialog.js'); ", "NotRegistered");
                                            this.Page.ClientScript.RegisterStartupScript(typeof(LayoutsPageBase), Guid.NewGuid().ToString(), script, true);
                                        }

                                    }
                                    else
                                    {
                                        // An existing entry is replaced whenever the window holds;
                                        // an identical value never gets here, because stage one
                                        // already returned for it.
                                        if (DateTime.Now >= Convert.ToDateTime(str1[4]) && DateTime.Now <= Convert.ToDateTime(str1[5]))
                                        {
                                            if (elevatedServerUpdate == null)
                                                elevatedServerUpdate = new SPSecurity.CodeToRunElevated(() =>
                                                {
                                                    frm.Properties["Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_Licenses_" + sev] = txtLicenseKey.Text;
                                                    frm.Update();
                                                    getFarmLicenses();
                                                    getServerLicenses();
                                                    getSiteCollectionLicenses();
                                                    txtLicenseKey.Text = "";
                                                    String script = string.Format("function display() {{ message('{0}'); }};  SP.SOD.executeOrDelayUntilScriptLoaded(display, 'sp.ui.dialog.js'); ", "Activated");
                                                    this.Page.ClientScript.RegisterStartupScript(typeof(LayoutsPageBase), Guid.NewGuid().ToString(), script, true);
                                                });
                                            SPSecurity.RunWithElevatedPrivileges(elevatedServerUpdate);
                                        }
                                        else
                                        {
                                            String script = string.Format("function display() {{ message('{0}'); }};  SP.SOD.executeOrDelayUntilScriptLoaded(display, 'sp.ui.dialog.js'); ", "NotRegistered");
                                            this.Page.ClientScript.RegisterStartupScript(typeof(LayoutsPageBase), Guid.NewGuid().ToString(), script, true);
                                        }
                                    }
                                }
                                else
                                {
                                    String script = string.Format("function display() {{ message('{0}'); }};  SP.SOD.executeOrDelayUntilScriptLoaded(display, 'sp.ui.dialog.js'); ", "NotRegistered");
                                    this.Page.ClientScript.RegisterStartupScript(typeof(LayoutsPageBase), Guid.NewGuid().ToString(), script, true);
                                }
                            }
                        }
                        else if (ddlLicenseType.SelectedItem.Text == "Farm")
                        {
                            // Farm branch: field 1 must equal the local farm ID without hyphens;
                            // field 0 is not read on this path.
                            var cipherArray2 = System.Convert.FromBase64String(keyPath5);
                            Byte[] c1 = null;
                            c1 = myRsa.PublicDecryption(cipherArray2);
                            modifMessage = Encoding.UTF8.GetString(c1);
                            string[] str = modifMessage.Split(';');
                            if (str[1].ToString() == Convert.ToString(frm.Id).Replace("-", ""))
                            {
                                SPSecurity.CodeToRunElevated elevatedFarmAdd = null;
                                SPSecurity.CodeToRunElevated elevatedFarmUpdate = null;
                                // The farm license uses one fixed key with no ID suffix, so there
                                // is at most one farm entry.
                                if (!frm.Properties.ContainsKey("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License"))
                                {
                                    if (DateTime.Now >= Convert.ToDateTime(str[4]) && DateTime.Now <= Convert.ToDateTime(str[5]))
                                    {
                                        if (elevatedFarmAdd == null)
                                            elevatedFarmAdd = new SPSecurity.CodeToRunElevated(() =>
                                            {
                                                frm.Properties.Add("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License", txtLicenseKey.Text);
                                                frm.Update();
                                                getFarmLicenses();
                                                getServerLicenses();
                                                getSiteCollectionLicenses();
                                                txtLicenseKey.Text = "";
                                                String script = string.Format("function display() {{ message('{0}'); }};  SP.SOD.executeOrDelayUntilScriptLoaded(display, 'sp.ui.dialog.js'); ", "Activated");
                                                this.Page.ClientScript.RegisterStartupScript(typeof(LayoutsPageBase), Guid.NewGuid().ToString(), script, true);

                                            });
                                        SPSecurity.RunWithElevatedPrivileges(elevatedFarmAdd);
                                    }
                                    else
                                    {
                                        String script = string.Format("function display() {{ message('{0}'); }};  SP.SOD.executeOrDelayUntilScriptLoaded(display, 'sp.ui.dialog.js'); ", "NotRegistered");
                                        this.Page.ClientScript.RegisterStartupScript(typeof(LayoutsPageBase), Guid.NewGuid().ToString(), script, true);
                                    }

                                }
                                else
                                {
                                    // Replaces the farm license; an identical value already
                                    // returned in stage one.
                                    if (DateTime.Now >= Convert.ToDateTime(str[4]) && DateTime.Now <= Convert.ToDateTime(str[5]))
                                    {
                                        if (elevatedFarmUpdate == null)
                                            elevatedFarmUpdate = new SPSecurity.CodeToRunElevated(() =>
                                            {
                                                frm.Properties["Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License"] = txtLicenseKey.Text;
                                                frm.Update();
                                                txtLicenseKey.Text = "";
                                                getFarmLicenses();
                                                getServerLicenses();
                                                getSiteCollectionLicenses();
                                                String script = string.Format("function display() {{ message('{0}'); }};  SP.SOD.executeOrDelayUntilScriptLoaded(display, 'sp.ui.dialog.js'); ", "Activated");
                                                this.Page.ClientScript.RegisterStartupScript(typeof(LayoutsPageBase), Guid.NewGuid().ToString(), script, true);
                                            });
                                        SPSecurity.RunWithElevatedPrivileges(elevatedFarmUpdate);
                                    }
                                    else
                                    {
                                        String script = string.Format("function display() {{ message('{0}'); }};  SP.SOD.executeOrDelayUntilScriptLoaded(display, 'sp.ui.dialog.js'); ", "NotRegistered");
                                        this.Page.ClientScript.RegisterStartupScript(typeof(LayoutsPageBase), Guid.NewGuid().ToString(), script, true);
                                    }
                                }
                            }
                            else
                            {
                                String script = string.Format("function display() {{ message('{0}'); }};  SP.SOD.executeOrDelayUntilScriptLoaded(display, 'sp.ui.dialog.js'); ", "NotRegistered");
                                this.Page.ClientScript.RegisterStartupScript(typeof(LayoutsPageBase), Guid.NewGuid().ToString(), script, true);
                            }

                        }
                        else if (ddlLicenseType.SelectedItem.Text == "Site Collection")
                        {

                            // Site Collection branch: resolves the selected site's ID and matches
                            // it against field 1.
                            SPSecurity.CodeToRunElevated elevatedSiteCollectionAdd = null;
                            SPSecurity.CodeToRunElevated elevatedSiteCollectionUpdate = null;

                            var cipherArray2 = System.Convert.FromBase64String(keyPath5);
                            Byte[] c1 = null;
                            c1 = myRsa.PublicDecryption(cipherArray2);
                            modifMessage = Encoding.UTF8.GetString(c1);
                            string[] str = modifMessage.Split(';');
                            // Same URL joining as in stage one; a URL that does not resolve to a
                            // site makes the SPSite constructor throw, which the catch reports as
                            // NotRegistered.
                            String wAppName = ddlWebApplication.SelectedItem.Text.Substring(0, ddlWebApplication.SelectedItem.Text.Length - 1);
                            String siteUrl = wAppName + ddlSiteCollection.SelectedItem.Text;
                            SPSite site = new SPSite(siteUrl);
                            String siteCollectionID = Convert.ToString(site.ID);
                            site.Close();

                            // Field 1 holds the site GUID without hyphens, while the stored key
                            // uses the hyphenated form in siteCollectionID.
                            if (str[1].ToString() == siteCollectionID.Replace("-", ""))
                            {
                                // First license for this site: added under elevation when today is
                                // inside the window.
                                if (!frm.Properties.ContainsKey("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License_" + siteCollectionID))
                                {
                                    if (DateTime.Now >= Convert.ToDateTime(str[4]) && DateTime.Now <= Convert.ToDateTime(str[5]))
                                    {
                                        if (elevatedSiteCollectionAdd == null)
                                            elevatedSiteCollectionAdd = new SPSecurity.CodeToRunElevated(() =>
                                            {
                                                frm.Properties.Add("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License_" + siteCollectionID, txtLicenseKey.Text);
                                                frm.Update();
                                                getFarmLicenses();
                                                getServerLicenses();
                                                getSiteCollectionLicenses();
                                                txtLicenseKey.Text = "";
                                                String script = string.Format("function display() {{ message('{0}'); }};  SP.SOD.executeOrDelayUntilScriptLoaded(display, 'sp.ui.dialog.js'); ", "Activated");
                                                this.Page.ClientScript.RegisterStartupScript(typeof(LayoutsPageBase), Guid.NewGuid().ToString(), script, true);

                                            });
                                        SPSecurity.RunWithElevatedPrivileges(elevatedSiteCollectionAdd);
                                    }
                                    else
                                    {
                                        String script = string.Format("function display() {{ message('{0}'); }};  SP.SOD.executeOrDelayUntilScriptLoaded(display, 'sp.ui.dialog.js'); ", "NotRegistered");
                                        this.Page.ClientScript.RegisterStartupScript(typeof(LayoutsPageBase), Guid.NewGuid().ToString(), script, true);
                                    }
                                }
                                else
                                {
                                    // Existing site entry: replaced under elevation when the
                                    // window holds, otherwise NotRegistered.
                                    if (DateTime.Now >= Convert.ToDateTime(str[4]) && DateTime.Now <= Convert.ToDateTime(str[5]))
                                    {
                                        if (elevatedSiteCollectionUpdate == null)
                                            elevatedSiteCollectionUpdate = new SPSecurity.CodeToRunElevated(() =>
                                            {
                                                frm.Properties["Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License_" + siteCollectionID] = txtLicenseKey.Text;
                                                frm.Update();
                                                getFarmLicenses();
                                                getServerLicenses();
                                                getSiteCollectionLicenses();
                                                txtLicenseKey.Text = "";
                                                String script = string.Format("function display() {{ message('{0}'); }};  SP.SOD.executeOrDelayUntilScriptLoaded(display, 'sp.ui.dialog.js'); ", "Activated");
                                                this.Page.ClientScript.RegisterStartupScript(typeof(LayoutsPageBase), Guid.NewGuid().ToString(), script, true);
                                            });
                                        SPSecurity.RunWithElevatedPrivileges(elevatedSiteCollectionUpdate);
                                    }
                                    else
                                    {
                                        String script = string.Format("function display() {{ message('{0}'); }};  SP.SOD.executeOrDelayUntilScriptLoaded(display, 'sp.ui.dialog.js'); ", "NotRegistered");
                                        this.Page.ClientScript.RegisterStartupScript(typeof(LayoutsPageBase), Guid.NewGuid().ToString(), script, true);
                                    }
                                }


                            }
                            else
                            {
                                String script = string.Format("function display() {{ message('{0}'); }};  SP.SOD.executeOrDelayUntilScriptLoaded(display, 'sp.ui.dialog.js'); ", "NotRegistered");
                                this.Page.ClientScript.RegisterStartupScript(typeof(LayoutsPageBase), Guid.NewGuid().ToString(), script, true);
                            }


                        }
                    }
                    catch (Exception ex)
                    {
                        string s = ex.Message;
                        String script = string.Format("function display() {{ message('{0}'); }};  SP.SOD.executeOrDelayUntilScriptLoaded(display, 'sp.ui.dialog.js'); ", "NotRegistered");
                        this.Page.ClientScript.RegisterStartupScript(typeof(LayoutsPageBase), Guid.NewGuid().ToString(), script, true);
                    }
                }
            }
            catch (Exception ex)
            {

            }
            finally
            {

            }
        }

        /// <summary>
        /// Appends, without clearing, one URL per web application from every farm service that is
        /// an SPWebService; callers that reload must clear the list first.
        /// </summary>
        protected void loadWebAppList()
        {
            SPFarm farmObj = SPFarm.Local;
            foreach (SPService service in farmObj.Services)
            {

                SPWebService contentService = service as SPWebService;
                if (contentService != null)
                {
                    foreach (SPWebApplication webApplication in contentService.WebApplications)
                    {
                        foreach (SPAlternateUrl altUrl in webApplication.AlternateUrls)
                        {
                            // Takes the Default-zone alternate URL and stops, so each web
                            // application appears once.
                            if (altUrl.UrlZone == SPUrlZone.Default)
                            {
                                ddlWebApplication.Items.Add(altUrl.Uri.ToString());
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears the site list, looks up the selected web application by its URL and adds each
        /// site collection as a path relative to it; a null selection makes this throw.
        /// </summary>
        protected void loadSiteCollectionList()
        {
            ddlSiteCollection.Items.Clear();
            SPWebApplication webApplication = SPWebApplication.Lookup(new Uri(ddlWebApplication.SelectedItem.Text));
            SPSiteCollection spSiteCollCollection = webApplication.Sites;
            if (spSiteCollCollection != null)
            {
                foreach (SPSite site in spSiteCollCollection)
                {
                    // For a web application URL of 12 characters ending in a slash, Substring(11)
                    // leaves the root site's 11-character URL empty, shown as "/", and leaves a
                    // child site's path starting with "/".
                    int i = ddlWebApplication.SelectedItem.Text.Length;
                    String siteUrl = site.Url.Substring(i - 1);
                    if (siteUrl == "")
                    {
                        ddlSiteCollection.Items.Add("/");
                    }
                    else
                    {
                        ddlSiteCollection.Items.Add(siteUrl);
                    }
                    // Each SPSite from the collection is closed after its URL is read.
                    site.Close();
                }
            }

        }

        /// <summary>
        /// Changing the web application reloads its sites, which selects the first site by default,
        /// and rebuilds both dialog links from the new selection.
        /// </summary>
        protected void ddlWebApplication_SelectedIndexChanged(object sender, EventArgs e)
        {
            loadSiteCollectionList();
            if (ddlWebApplication.SelectedItem != null && ddlSiteCollection.SelectedItem != null)
            {
                link.NavigateUrl = "javascript: ShowDialog('" + SPContext.Current.Site.RootWeb.Url + "/_admin/Jaldevex.ImageUploadColumnPL/LicenseDetails.aspx?WebApp=" + ddlWebApplication.SelectedItem.Text + "&SiteColl=" + ddlSiteCollection.SelectedItem.Text + "')";
                link1.NavigateUrl = "javascript: ShowDialog('" + SPContext.Current.Site.RootWeb.Url + "/_admin/Jaldevex.ImageUploadColumnPL/LicenseDetails.aspx?WebApp=" + ddlWebApplication.SelectedItem.Text + "&SiteColl=" + ddlSiteCollection.SelectedItem.Text + "')";
            }
            else if (ddlWebApplication.SelectedItem != null && ddlSiteCollection.SelectedItem == null)
            {
                link.NavigateUrl = "javascript: ShowDialog('" + SPContext.Current.Site.RootWeb.Url + "/_admin/Jaldevex.ImageUploadColumnPL/LicenseDetails.aspx?WebApp=" + ddlWebApplication.SelectedItem.Text + "&SiteColl=" + "null" + "')";
                link1.NavigateUrl = "javascript: ShowDialog('" + SPContext.Current.Site.RootWeb.Url + "/_admin/Jaldevex.ImageUploadColumnPL/LicenseDetails.aspx?WebApp=" + ddlWebApplication.SelectedItem.Text + "&SiteColl=" + "null" + "')";
            }
        }
        /// <summary>
        /// Rebuilds the dialog links for the new site selection; no lists change.
        /// </summary>
        protected void ddlSiteCollection_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (ddlWebApplication.SelectedItem != null && ddlSiteCollection.SelectedItem != null)
            {
                link.NavigateUrl = "javascript: ShowDialog('" + SPContext.Current.Site.RootWeb.Url + "/_admin/Jaldevex.ImageUploadColumnPL/LicenseDetails.aspx?WebApp=" + ddlWebApplication.SelectedItem.Text + "&SiteColl=" + ddlSiteCollection.SelectedItem.Text + "')";
                link1.NavigateUrl = "javascript: ShowDialog('" + SPContext.Current.Site.RootWeb.Url + "/_admin/Jaldevex.ImageUploadColumnPL/LicenseDetails.aspx?WebApp=" + ddlWebApplication.SelectedItem.Text + "&SiteColl=" + ddlSiteCollection.SelectedItem.Text + "')";
            }
            else if (ddlWebApplication.SelectedItem != null && ddlSiteCollection.SelectedItem == null)
            {
                link.NavigateUrl = "javascript: ShowDialog('" + SPContext.Current.Site.RootWeb.Url + "/_admin/Jaldevex.ImageUploadColumnPL/LicenseDetails.aspx?WebApp=" + ddlWebApplication.SelectedItem.Text + "&SiteColl=" + "null" + "')";
                link1.NavigateUrl = "javascript: ShowDialog('" + SPContext.Current.Site.RootWeb.Url + "/_admin/Jaldevex.ImageUploadColumnPL/LicenseDetails.aspx?WebApp=" + ddlWebApplication.SelectedItem.Text + "&SiteColl=" + "null" + "')";
            }
        }
        /// <summary>
        /// Site Collection shows the pickers and reloads both lists from scratch; the lists are
        /// cleared first because loadWebAppList only appends. Other types hide the pickers and the
        /// link used for site details, leaving the list items as they are.
        /// </summary>
        protected void ddlLicenseType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (ddlLicenseType.SelectedItem.Text == "Site Collection")
            {
                link.Visible = false;
                tblSitecollections.Visible = true;
                ddlWebApplication.Enabled = true;
                ddlSiteCollection.Enabled = true;
                ddlWebApplication.Items.Clear();
                ddlSiteCollection.Items.Clear();
                loadWebAppList();
                loadSiteCollectionList();
                if (ddlWebApplication.SelectedItem != null && ddlSiteCollection.SelectedItem != null)
                {
                    link.NavigateUrl = "javascript: ShowDialog('" + SPContext.Current.Site.RootWeb.Url + "/_admin/Jaldevex.ImageUploadColumnPL/LicenseDetails.aspx?WebApp=" + ddlWebApplication.SelectedItem.Text + "&SiteColl=" + ddlSiteCollection.SelectedItem.Text + "')";
                    link1.NavigateUrl = "javascript: ShowDialog('" + SPContext.Current.Site.RootWeb.Url + "/_admin/Jaldevex.ImageUploadColumnPL/LicenseDetails.aspx?WebApp=" + ddlWebApplication.SelectedItem.Text + "&SiteColl=" + ddlSiteCollection.SelectedItem.Text + "')";
                }
                else if (ddlWebApplication.SelectedItem != null && ddlSiteCollection.SelectedItem == null)
                {
                    link.NavigateUrl = "javascript: ShowDialog('" + SPContext.Current.Site.RootWeb.Url + "/_admin/Jaldevex.ImageUploadColumnPL/LicenseDetails.aspx?WebApp=" + ddlWebApplication.SelectedItem.Text + "&SiteColl=" + "null" + "')";
                    link1.NavigateUrl = "javascript: ShowDialog('" + SPContext.Current.Site.RootWeb.Url + "/_admin/Jaldevex.ImageUploadColumnPL/LicenseDetails.aspx?WebApp=" + ddlWebApplication.SelectedItem.Text + "&SiteColl=" + "null" + "')";
                }
            }
            else
            {
                link.Visible = true;
                tblSitecollections.Visible = false;
                ddlWebApplication.Enabled = false;
                ddlSiteCollection.Enabled = false;
            }
        }

        /// <summary>
        /// Builds at most one row, from the fixed farm key, and only when field 0 is "Farm" and
        /// field 1 matches this farm's ID without hyphens.
        /// </summary>
        protected void getFarmLicenses()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("Farm ID");
            dt.Columns.Add("No. of End Users Licensed");
            dt.Columns.Add("Status");
            String[] str = null;
            String licenseDate = "";
            if (frm.Properties.Contains("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License"))
            {
                String license = Convert.ToString(frm.Properties["Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License"]);
                var cipherArray2 = System.Convert.FromBase64String(license);
                Byte[] c1 = null;
                c1 = myRsa.PublicDecryption(cipherArray2);
                string modifMessage = Encoding.UTF8.GetString(c1);
                // A row is added only when the decrypted text differs from the stored text.
                if (modifMessage != license)
                {
                    str = modifMessage.Split(';');
                    if (str.Length > 0)
                    {
                        if (str[0] == "Farm")
                        {
                            if (Convert.ToString(frm.Id).Replace("-", "") == Convert.ToString(str[1]))
                            {
                                // Status: before field 4 is "Invalid License", before field 5 is
                                // days left, after field 5 is "License Expired".
                                if (DateTime.Now < Convert.ToDateTime(str[4]))
                                {
                                    dt.Rows.Add(Convert.ToString(frm.Id), Convert.ToString(str[2]), "Invalid License");
                                }
                                else if (DateTime.Now < Convert.ToDateTime(str[5]))
                                {
                                    // Days left counts the remaining time plus one day, in whole
                                    // days: 2 days 6 hours to the end gives 3 days 6 hours, shown
                                    // as "3 Day(s) left".
                                    TimeSpan date1 = Convert.ToDateTime(str[5]).Subtract(DateTime.Now);
                                    TimeSpan addone = new TimeSpan(1, 0, 0, 0, 0);
                                    date1 = date1.Add(addone);
                                    licenseDate = Convert.ToString(Math.Abs(date1.Days));

                                    dt.Rows.Add(Convert.ToString(frm.Id), Convert.ToString(str[2]), licenseDate + " Day(s) left");
                                }
                                else if (DateTime.Now > Convert.ToDateTime(str[5]))
                                {
                                    dt.Rows.Add(Convert.ToString(frm.Id), Convert.ToString(str[2]), "License Expired");
                                }
                            }
                        }
                    }
                }
            }
            // Bound even when empty, so a grid never keeps rows from an earlier binding.
            gvFarm.DataSource = dt;
            gvFarm.DataBind();
        }

        /// <summary>
        /// One row per server license entry. The server name and ID are filled from the farm server
        /// whose ID matches field 1; status uses the same date rules as the farm grid.
        /// </summary>
        protected void getServerLicenses()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("Server Name");
            dt.Columns.Add("Server ID");
            dt.Columns.Add("Status");
            String[] str = new String[frm.Properties.Count];
            int i = 0;
            String licenseDate = "";
            foreach (DictionaryEntry itm in frm.Properties)
            {
                // Same prefix test as the duplicate check, so only server keys are collected;
                // unused slots stay null and are skipped.
                if (Convert.ToString(itm.Key).Contains("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_Licenses"))
                {
                    str[i] = Convert.ToString(itm.Key);
                    i++;
                }
            }

            foreach (string key in str)
            {
                if (!string.IsNullOrEmpty(key))
                {
                    String license = Convert.ToString(frm.Properties[key]);
                    string[] str1 = null;
                    string name = "";
                    string sev = "";
                    // Each entry has its own try, so an entry that fails to decode or parse is
                    // left out and the others are still listed.
                    try
                    {
                        var cipherArray2 = System.Convert.FromBase64String(license);
                        Byte[] c1 = null;
                        c1 = myRsa.PublicDecryption(cipherArray2);
                        string modifMessage = Encoding.UTF8.GetString(c1);
                        if (modifMessage != license)
                        {
                            str1 = modifMessage.Split(';');
                            if (str1.Length > 0)
                            {
                                if (str1[0] == "Server")
                                {
                                    foreach (SPServer spServer in frm.Servers)
                                    {
                                        // Only servers with the Application role fill the name and
                                        // ID; a licensed server with another role gets a row with
                                        // both blank.
                                        if (spServer.Role == SPServerRole.Application)
                                            if (Convert.ToString(spServer.Id).Replace("-", "") == str1[1])
                                            {
                                                name = spServer.Name;
                                                sev = Convert.ToString(spServer.Id);
                                            }
                                    }
                                    if (DateTime.Now < Convert.ToDateTime(str1[4]))
                                    {
                                        dt.Rows.Add(name, sev, "Invalid License");
                                    }
                                    else if (DateTime.Now < Convert.ToDateTime(str1[5]))
                                    {
                                        TimeSpan date1 = Convert.ToDateTime(str1[5]).Subtract(DateTime.Now);
                                        TimeSpan addone = new TimeSpan(1, 0, 0, 0, 0);
                                        date1 = date1.Add(addone);
                                        licenseDate = Convert.ToString(Math.Abs(date1.Days));
                                        dt.Rows.Add(name, sev, licenseDate + " Day(s) left");
                                    }
                                    else if (DateTime.Now > Convert.ToDateTime(str1[5]))
                                    {
                                        dt.Rows.Add(name, sev, "License Expired");
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }
            gvServers.DataSource = dt;
            gvServers.DataBind();
        }


        /// <summary>
        /// One row per site collection license entry. Title, URL and end-user count come from the
        /// site collection whose ID matches field 1, and status uses the same date rules as the
        /// farm grid.
        /// </summary>
        protected void getSiteCollectionLicenses()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("Site Collection Title");
            dt.Columns.Add("Site Collection Url");
            dt.Columns.Add("No. of End Users Licensed");
            dt.Columns.Add("Status");
            String[] str = new String[frm.Properties.Count];
            int i = 0;
            String licenseDate = "";
            foreach (DictionaryEntry itm in frm.Properties)
            {
                // The "_License_" prefix selects only site keys, as in the duplicate check.
                if (Convert.ToString(itm.Key).Contains("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_License_"))
                {
                    str[i] = Convert.ToString(itm.Key);
                    i++;
                }
            }
            foreach (string key in str)
            {
                if (!string.IsNullOrEmpty(key))
                {
                    String license = Convert.ToString(frm.Properties[key]);
                    string[] str1 = null;
                    string name = "";
                    string siteUrl = "";
                    int noOfEndUsers = 0;
                    try
                    {
                        var cipherArray2 = System.Convert.FromBase64String(license);
                        Byte[] c1 = null;
                        c1 = myRsa.PublicDecryption(cipherArray2);
                        string modifMessage = Encoding.UTF8.GetString(c1);
                        if (modifMessage != license)
                        {
                            str1 = modifMessage.Split(';');
                            if (str1.Length > 0)
                            {
                                // Every site collection of every content web application is opened
                                // for each license entry until all have been checked; no early
                                // exit is taken after a match.
                                foreach (SPWebApplication webApp in SPWebService.ContentService.WebApplications)
                                {
                                    foreach (SPSite site in webApp.Sites)
                                    {
                                        // A site that fails to open or read is skipped, and
                                        // finally disposes every SPSite the enumeration returns.
                                        try
                                        {
                                            if (Convert.ToString(site.ID).Replace("-", "") == str1[1])
                                            {
                                                // Title is read from the web that OpenWeb returns
                                                // for the enumerated site, and end users from field
                                                // 2; that web is closed at once.
                                                SPWeb w = site.OpenWeb();
                                                name = w.Title;
                                                siteUrl = site.Url;
                                                noOfEndUsers = Convert.ToInt32(str1[2]);
                                                w.Close();
                                            }
                                        }
                                        catch (Exception ex)
                                        {

                                        }
                                        finally
                                        {
                                            site.Dispose();
                                        }
                                    }
                                }
                                // The row is added even when no site matched, leaving title and
                                // URL empty and the user count at 0.
                                if (DateTime.Now < Convert.ToDateTime(str1[4]))
                                {
                                    dt.Rows.Add(name, siteUrl, noOfEndUsers, "Invalid License");
                                }
                                else if (DateTime.Now < Convert.ToDateTime(str1[5]))
                                {
                                    TimeSpan date1 = Convert.ToDateTime(str1[5]).Subtract(DateTime.Now);
                                    TimeSpan addone = new TimeSpan(1, 0, 0, 0, 0);
                                    date1 = date1.Add(addone);
                                    licenseDate = Convert.ToString(Math.Abs(date1.Days));
                                    dt.Rows.Add(name, siteUrl, noOfEndUsers, licenseDate + " Day(s) left");
                                }
                                else if (DateTime.Now > Convert.ToDateTime(str1[5]))
                                {
                                    dt.Rows.Add(name, siteUrl, noOfEndUsers, "License Expired");
                                }

                            }
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }

            // Bound even when no site licenses exist, so the grid shows no leftover rows.
            gvSiteCollections.DataSource = dt;
            gvSiteCollections.DataBind();
        }
        /// <summary>
        /// Colors the last cell of each data row by its Status text. This assumes Status is the
        /// last column, as it is in the site collection grid's table.
        /// </summary>
        protected void gvSiteCollections_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                DataRowView drview = e.Row.DataItem as DataRowView;
                // "left" only appears in the "Day(s) left" status, so green marks a license in its
                // window and red marks one before its window or expired.
                if ((drview["Status"].ToString()).Contains("left"))
                {
                    e.Row.Cells[e.Row.Cells.Count - 1].ForeColor = System.Drawing.Color.Green;
                }
                else if (drview["Status"].ToString().Contains("Invalid License") || drview["Status"].ToString().Contains("License Expired"))
                {
                    e.Row.Cells[e.Row.Cells.Count - 1].ForeColor = System.Drawing.Color.Red;
                }
            }
        }
    }
}
