/*
 * Defines a SharePoint multi-line-text field type that holds an image reference as a four-part
 * multi-column string (URL, description, internal data, icon) and renders it as an img tag,
 * optionally wrapped in a link. Field settings such as size mode, width, height, link option,
 * accepted extensions and maximum dimensions live in a lazily created CommonFieldHelper, which
 * each property getter reads with a default. GetFieldValueAsHtml first tries to read CAML lookup
 * HTML and otherwise falls back to GetValidatedUrlValue. GetFieldValueAsText returns "file,
 * description", or a token-relative string while saving to a template. OnAdded installs item and
 * web event receivers, and OnDeleting removes either this field's pictures or, for the list's last
 * such field, the receivers and the upload root folder.
 */
using System;
using System.IO;
using System.Web;
using System.Drawing;
using System.Security.Permissions;
using System.Globalization;
using System.Reflection;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;


using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Security;

using Jaldevex.ImageUploadColumnCommon;
using Jaldevex.ImageUploadColumn.Resources;

namespace Jaldevex.ImageUploadColumn
{
    /// <summary>
    /// FieldValueType reports SPFieldUrlValue, while the stored text is the multi-column form
    /// written by ImageUrlValue.ToString and read by ParseValue and GetValidatedUrlValue.
    /// </summary>
    public sealed class ImageUploadField : SPFieldMultiLineText, ICommonColumn
    {
        internal static Guid PRODUCT_Guid = new Guid("6d1ac75e-3fad-4cb6-ace9-81b991b8b9d3");

        /// <summary>
        /// Placeholder for the current web's server-relative URL prefix. ParseValue puts it in
        /// while saving to a template and swaps it back for the parent web's URL otherwise, e.g.
        /// "/sites/a/Lib/x.png" in web "/sites/a" becomes "[curent_web]/Lib/x.png". Stored values
        /// contain this exact text, so changing it would stop them from expanding.
        /// </summary>
        internal const string CURRENT_WEB_TOKEN = "[curent_web]";
        /// <summary>
        /// Shown instead of a TIFF image whenever IsBrowserSupportTiff returns false for the
        /// current request.
        /// </summary>
        internal const string ICONS_TiffImage = "/_layouts/images/lg_ictif.gif";
        internal const int PRODUCT_MajorVersion = 2;

        /// <summary>
        /// The PROPERTY_ strings are keys the helper stores settings under; renaming one would
        /// orphan values already saved on existing fields.
        /// </summary>
        internal const string PROPERTY_AcceptableFileExtensions = "AcceptableFileExtensions";

        internal const string PROPERTY_ImageHeight = "ImageHeight";
        internal const int PROPERTY_ImageHeight_Default = 0;

        internal const string PROPERTY_ImageHeightInItemForm = "ImageHeightInItemForm";

        /// <summary>
        /// Note that the stored key is "ImageSize", not the constant's name.
        /// </summary>
        internal const string PROPERTY_ImageSizeType = "ImageSize";
        internal const ImageSizeType PROPERTY_ImageSizeType_Default = ImageSizeType.Default;

        internal const string PROPERTY_ImageSizeTypeInItemForm = "ImageSizeInItemForm";
        /// <summary>
        /// With AsInListViews as the default, ImageWidthInItemForm and ImageHeightInItemForm return
        /// the list-view values until the item-form size type is changed.
        /// </summary>
        internal const ImageSizeType PROPERTY_ImageSizeTypeInItemForm_Default = ImageSizeType.AsInListViews;

        internal const string PROPERTY_ImageWidth = "ImageWidth";
        internal const int PROPERTY_ImageWidth_Default = 0;

        internal const string PROPERTY_ImageWidthInItemForm = "ImageWidthInItemForm";

        internal const string PROPERTY_MaxHeight = "MaxHeight";

        internal const string PROPERTY_MaxWidth = "MaxWidth";

        internal const string PROPERTY_ShowAsLink = "ShowAsLink";
        internal const bool PROPERTY_ShowAsLink_Default = false;

        /// <summary>
        /// Adds internal data and icon parts to the URL value; the four parts keep fixed positions
        /// 0 to 3 in the stored string, and every parser here reads them by those indexes.
        /// </summary>
        internal class ImageUrlValue : SPFieldUrlValue
        {
            private string _icon;
            private string _internalData;

            public ImageUrlValue()
            {
                _internalData = "";
                _icon = "";
            }

            public ImageUrlValue(string fieldValue)
            {
                _internalData = "";
                _icon = "";
            }

            public override string ToString()
            {
                // The multi-column string starts with ";#", which is the prefix
                // GetValidatedUrlValue checks to tell this form from a plain URL value.
                var multiValues = new SPFieldMultiColumnValue(4);

                multiValues[0] = Url;
                multiValues[1] = Description;
                multiValues[2] = InternalData;
                multiValues[3] = Icon;

                return multiValues.ToString();
            }

            public string Icon
            {
                get
                {
                    return _icon;
                }
                set
                {
                    _icon = value;
                }
            }
            internal string InternalData
            {
                get
                {
                    return _internalData;
                }
                set
                {
                    _internalData = value;
                }
            }
        }

        /// <summary>
        /// Created on first use of Helper; never read directly elsewhere.
        /// </summary>
        private CommonFieldHelper _helper;

        /// <summary>
        /// Touching Helper in each constructor registers all field properties before Init runs.
        /// </summary>
        public ImageUploadField(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { Helper.Init(); }

        public ImageUploadField(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { Helper.Init(); }

        /// <summary>
        /// Walks the collection backwards because Delete removes entries and would shift later
        /// indexes. A receiver matches by full assembly name, or by simple name alone, so one whose
        /// full name differs only in version, culture or key is removed too.
        /// </summary>
        internal static void DeleteEventReceiver(SPList list)
        {
            var assemblyName = typeof(ImageUploadItemEventReceiver).Assembly.GetName();

            for (var i = list.EventReceivers.Count - 1; 0 <= i; i--)
            {
                var receiver = list.EventReceivers[i];

                if (receiver.Assembly.Equals(assemblyName.FullName))
                    receiver.Delete();
                else
                {
                    var receiverAssemblyName = new AssemblyName(receiver.Assembly);
                    if (assemblyName.Name == receiverAssemblyName.Name)
                        receiver.Delete();
                }
            }
        }

        /// <summary>
        /// Only an exact full-name match counts as already present; otherwise RefreshEventReceivers
        /// clears same-named receivers and re-adds the set. With addUnsafeUpdates the work goes
        /// through SecurityUtility.RunWithElevatedPrivileges, and AllowUnsafeUpdates is set on the
        /// delegate's list's parent web before the receivers change. A null list does nothing.
        /// </summary>
        internal static void EnsureAddEventReceiver(SPList list, bool addUnsafeUpdates)
        {
            if (list != null)
            {
                var assemblyName = typeof(ImageUploadItemEventReceiver).Assembly.FullName;
                var found = false;
                for (var i = 0; i < list.EventReceivers.Count; i++)
                {
                    if (list.EventReceivers[i].Assembly.Equals(assemblyName))
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    if (addUnsafeUpdates)
                        SecurityUtility.RunWithElevatedPrivileges(
                            list,
                            delegate(SPList _list)
                            {
                                _list.ParentWeb.AllowUnsafeUpdates = true;
                                RefreshEventReceivers(_list);
                            }
                        );
                    else
                        RefreshEventReceivers(list);
                }
            }
        }

        /// <summary>
        /// Parses the raw stored extension string each call; nothing is cached.
        /// </summary>
        public string[] GetAcceptableFileExtensions()
        {
            return UploadFileExtensionsBuilder.GetFileExtensions(AcceptableFileExtensions);
        }

        /// <summary>
        /// Passes template = false, so a stored CURRENT_WEB_TOKEN prefix is expanded to the parent
        /// web URL.
        /// </summary>
        public override object GetFieldValue(string value) { return ParseValue(value, false); }

        /// <summary>
        /// result stays "" unless code inside the TryCatch.Run delegate assigns it, so a null
        /// value, or a failure before assignment, yields an empty string.
        /// </summary>
        public override string GetFieldValueAsHtml(object value)
        {
            var result = "";

            TryCatch.Run(
                delegate
                {
                    if (value != null)
                    {
                        // Placeholders: {0} link target, {1} image source, {2} encoded description
                        // for alt and title, {3} extra attributes such as onload or style.
                        var showaslinkFormat = ShowAsLink ? "<a href=\"{0}\" title='{2}' ><img src=\"{1}\" border='0' alt=\"{2}\" title=\"{2}\" {3}/></a>" : "<img src=\"{1}\" border='0' alt=\"{2}\" title=\"{2}\" {3}/>";

                        var v = string.Empty;
                        if (value != null)
                            v = value.ToString();

                        // The value is HTML-decoded before it is searched for the CAML ITEMID
                        // data.
                        var htmlValue = SPHttpUtility.HtmlDecode(v);

                        var handled = false;
                        string lookupItemID = null, lookupItemURL = null;
                        // The lookup text is split on '#': an integer id, then an image URL, then
                        // the description, e.g. "5#/lib/a.tif#Photo". A positive id makes the
                        // lookup URL the result. A TIFF image URL in a browser without TIFF
                        // support then replaces that result with icon markup described as "Photo".
                        // If the id part does not parse or is not positive, only the TIFF branch
                        // can mark the value handled.
                        if (FieldUtility.GetValueFromCAMLHTML(htmlValue, @"ITEMID", ref lookupItemID, ref lookupItemURL) && !string.IsNullOrEmpty(lookupItemID))
                        {
                            var startIndex = 0;
                            var pos = lookupItemID.IndexOf("#");
                            if (-1 != pos)
                            {
                                int id;
                                if (int.TryParse(lookupItemID.Substring(startIndex, pos - startIndex), NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                                    if (0 < id)
                                    {
                                        handled = true;
                                        result = lookupItemURL;
                                    }

                                startIndex = pos + 1;
                                pos = lookupItemID.IndexOf("#", startIndex);
                                if (-1 != pos)
                                {
                                    var imgUrl = lookupItemID.Substring(startIndex, pos - startIndex);
                                    if (!string.IsNullOrEmpty(imgUrl) && IsTiffImage(imgUrl))
                                        if (!IsBrowserSupportTiff())
                                        {
                                            // Text description

                                            var description = "";
                                            startIndex = pos + 1;
                                            if (startIndex < lookupItemID.Length)
                                                description = lookupItemID.Substring(startIndex);

                                            handled = true;
                                            result = string.Format(
                                                showaslinkFormat,
                                                SPHttpUtility.HtmlUrlAttributeEncode(imgUrl),
                                                SPHttpUtility.HtmlUrlAttributeEncode(ICONS_TiffImage),
                                                SPHttpUtility.HtmlEncode(description),
                                                ""
                                            );
                                        }
                                }
                            }
                        }

                        // Reached for ordinary values, or when the lookup text gave no usable id
                        // or TIFF case.
                        if (!handled)
                        {
                            var urlValue = GetValidatedUrlValue(value);
                            if (urlValue != null)
                            {
                                // Check Tiff format

                                var url = urlValue.Url;
                                var imageUrl = urlValue.Url;
                                var style = "";

                                // TIFF images in browsers without TIFF support get the icon and no
                                // sizing attributes, while the link still points at the real file.
                                if (!string.IsNullOrEmpty(imageUrl) && IsTiffImage(imageUrl) && !IsBrowserSupportTiff())
                                    imageUrl = ICONS_TiffImage;
                                else
                                {

                                    var imageUrlValue = urlValue as ImageUrlValue;
                                    // Sizing applies only when there is no icon part. A value with
                                    // an icon shows that file from /_layouts/images/ at its
                                    // natural size.
                                    if (null == imageUrlValue || string.IsNullOrEmpty(imageUrlValue.Icon))
                                    {

                                        // For Specified or Limited, the src becomes the handler
                                        // page with the URL-encoded original address and this
                                        // field's internal name. The href in {0} keeps the
                                        // original URL.
                                        if (ImageSizeType == ImageSizeType.Specified || ImageSizeType == ImageSizeType.Limited)
                                        {
                                            imageUrl = string.Format("/_layouts/Jaldevex.ImageUploadColumn/ImageUploadHandler.ashx?ImageUrl={0}&FieldName={1}", SPHttpUtility.UrlKeyValueEncode(url), InternalName);

                                            var imageWidth = ImageWidth;
                                            var imageHeight = ImageHeight;

                                            // Limited passes the configured width and height only
                                            // to the client-side ImageUpload_UpdateImage call,
                                            // then forces the inline style to 1px by 1px.
                                            if (ImageSizeType == ImageSizeType.Limited)
                                            {
                                                style += string.Format("onload=\"ImageUpload_UpdateImage( this, '{0}','{1}');\" ", imageWidth, imageHeight);

                                                imageWidth = 1;
                                                imageHeight = 1;
                                            }

                                            // E.g. Specified with width 120 and height 0 gives "
                                            // style='width:120px;'". Both zero add no style
                                            // attribute.
                                            if (0 < imageWidth || 0 < imageHeight)
                                            {
                                                style += " style='";
                                                if (0 < imageWidth)
                                                    style += string.Format("width:{0}px;", imageWidth);

                                                if (0 < imageHeight)
                                                    style += string.Format("height:{0}px;", imageHeight);

                                                style += "'";
                                            }
                                        }
                                    }
                                    else
                                    {
                                        imageUrl = "/_layouts/images/" + imageUrlValue.Icon;
                                    }
                                }

                                result = string.Format(
                                    showaslinkFormat,
                                    SPHttpUtility.HtmlUrlAttributeEncode(url),
                                    SPHttpUtility.HtmlUrlAttributeEncode(imageUrl),
                                    SPHttpUtility.HtmlEncode(urlValue.Description),
                                    style
                                );
                            }
                        }

                    }
                }
            );

            return result;
        }

        /// <summary>
        /// When CommonFieldHelper.InSavedToTemplateState is set, the result is the whole
        /// multi-column string with the web prefix replaced by CURRENT_WEB_TOKEN. Otherwise it is
        /// the file name from Utility.Url.GetFileNameFromURL, a comma, and the description. A null
        /// value gives "".
        /// </summary>
        public override string GetFieldValueAsText(object value)
        {
            TryCatch.RunCode fillImageUrl = null;
            var result = "";

            if (value != null)
            {
                if (CommonFieldHelper.InSavedToTemplateState)
                {

                    var urlValue = ParseValue(value.ToString(), true);
                    if (urlValue != null)
                        result = urlValue.ToString();

                }
                else
                {
                    if (fillImageUrl == null)
                        fillImageUrl = delegate
                        {
                            var urlValue = GetValidatedUrlValue(value);
                            if (null != urlValue)
                            {
                                // File name, Description

                                var fileName = Utility.Url.GetFileNameFromURL(urlValue.Url);
                                result = string.Format("{0}, {1}", fileName, urlValue.Description);
                            }
                        };
                    TryCatch.Run(fillImageUrl);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the lower-cased text after the last dot. "Photo.JPG" gives pos 6 and "jpg". A
        /// name with no dot, or one ending in a dot such as "file." (pos 5 equals the length),
        /// gives "".
        /// </summary>
        internal static string GetFileExtension(string fileName)
        {
            var result = "";
            if (!string.IsNullOrEmpty(fileName))
            {
                var pos = fileName.LastIndexOf('.') + 1;
                if (0 < pos && pos < fileName.Length)
                    result = fileName.Substring(pos).ToLowerInvariant();
            }

            return result;
        }

        /// <summary>
        /// Both sides are 0 unless the list-view size type is Limited or Specified; item-form
        /// settings are not used here.
        /// </summary>
        public Size GetThumbnailRestriction()
        {
            var width = 0;
            var height = 0;
            if (ImageSizeType == ImageSizeType.Limited || ImageSizeType == ImageSizeType.Specified)
            {
                width = ImageWidth;
                height = ImageHeight;
            }

            return new Size(width, height);
        }

        /// <summary>
        /// Returns null for an empty string. A string starting with ";#" becomes an ImageUrlValue,
        /// taking the description from part 1 and the icon from part 3 when present. Any other
        /// string goes to SPFieldUrlValue's string constructor. An existing SPFieldUrlValue is
        /// returned as is. Anything else, null included, throws ArgumentNullException, so callers
        /// check for null first.
        /// </summary>
        private SPFieldUrlValue GetValidatedUrlValue(object value)
        {
            SPFieldUrlValue urlValue = null;

            if (value is string)
            {
                var v = (string)value;
                if (string.IsNullOrEmpty(v))
                    return urlValue;

                if (v.IndexOf(";#") == 0)
                {
                    var multiValues = new SPFieldMultiColumnValue(v);
                    return new ImageUrlValue()
                    {
                        Url = multiValues[0],
                        Description = 1 < multiValues.Count ? multiValues[1] : "",
                        Icon = 3 < multiValues.Count ? multiValues[3] : ""
                    };
                }
                return new SPFieldUrlValue((string)value);
            }
            if (!(value is SPFieldUrlValue))
                throw new ArgumentNullException();
            return (SPFieldUrlValue)value;
        }

        /// <summary>
        /// Reading HttpContext.Current.Request can throw, e.g. with no current HTTP context. The
        /// exception is swallowed, and the null request then counts as TIFF-capable.
        /// </summary>
        internal bool IsBrowserSupportTiff()
        {
            HttpRequest request = null;
            try
            {
                // Exception possible!
                request = HttpContext.Current.Request;
            }
            catch
            {
            }

            return IsBrowserSupportTiff(request);
        }

        /// <summary>
        /// Only IE7, IE8 and Mozilla, as reported by BrowserCapabilities, count as lacking TIFF
        /// support. Every other browser, and a null request, returns true.
        /// </summary>
        internal bool IsBrowserSupportTiff(HttpRequest request)
        {
            var result = true;
            if (request != null)
            {
                var capabilities = new BrowserCapabilities(request);
                result = !(capabilities.IsBrowserIE8 || capabilities.IsBrowserIE7 || capabilities.IsBrowserMozilla);
            }
            return result;
        }


        /// <summary>
        /// An empty name is always rejected. With the filter disabled, any named file passes.
        /// Otherwise the lower-cased extension must equal a listed entry exactly, since
        /// Array.IndexOf compares case-sensitively, so upper-case list entries never match. A name
        /// without an extension yields "" and passes only if "" is listed.
        /// </summary>
        public bool IsFileUploadAllowed(string fileName)
        {
            var result = false;

            if (string.IsNullOrEmpty(fileName))
                return result;
            
            var fileExtension = GetFileExtension(fileName);

            if (!UploadFileExtensionsBuilder.GetIsFileUploadingFilterEnabled(AcceptableFileExtensions))
                return true;
            

            var fileExtensions = UploadFileExtensionsBuilder.GetFileExtensions(AcceptableFileExtensions);
            return -1 != Array.IndexOf(fileExtensions, fileExtension);
        }

        /// <summary>
        /// Matches "tif" or "tiff" in any letter case, using the extension from
        /// Utility.Url.GetFileExtension.
        /// </summary>
        internal bool IsTiffImage(string url)
        {
            var result = false;
            if (string.IsNullOrEmpty(url))
                return result;

            var extension = Utility.Url.GetFileExtension(url);
            if (string.IsNullOrEmpty(extension) || (!string.Equals(extension, "TIFF", StringComparison.InvariantCultureIgnoreCase) && !string.Equals(extension, "TIF", StringComparison.InvariantCultureIgnoreCase)))
                return result;

            return true;
        }

        /// <summary>
        /// base.OnAdded runs first so the field exists before the helper's after-add step.
        /// Receivers are added only when the field belongs to a list, and without elevation.
        /// </summary>
        public override void OnAdded(SPAddFieldOptions op)
        {
            base.OnAdded(op);

            TryCatch.Run(
                delegate
                {

                    Helper.AfterFieldAdded();

                    var list = ParentList;
                    if (null != list)
                    {
                        EnsureAddEventReceiver(list, false);
                        ImageUploadWebEventReceiver.EnsureAddEventReceiver(list.ParentWeb, false, list);
                    }
                }
            );
        }

        /// <summary>
        /// The cleanup runs before base.OnDeleting, while the field is still on the list and can be
        /// queried by InternalName. The count includes this field, so more than one means other
        /// image fields remain. In that case only this field's pictures on items where it is not
        /// null are removed. For the last one, the item and web receivers and the upload root
        /// folder go.
        /// </summary>
        public override void OnDeleting()
        {
            TryCatch.Run(
                delegate
                {
                    var list = ParentList;
                    if (null != list)
                    {
                        var fields = Utility.GetFieldsByType<ImageUploadField>(list.Fields);
                        if (1 < fields.Count)
                        {
                            // ViewFields limits each item to ID and this field, the data
                            // ImageUploadEnabler.DeletePicture gets.
                            var camlQuery = new SPQuery()
                            {
                                Query = string.Format(@"
<Where>
    <IsNotNull>
        <FieldRef Name='{0}'></FieldRef>
    </IsNotNull>
</Where>", InternalName),
                                ViewFields = string.Format(@"
<FieldRef Name='ID'/>
<FieldRef Name='{0}'/>", InternalName)
                            };
                            var listItems = list.GetItems(camlQuery);
                            for (var i = 0; i < listItems.Count; i++)
                            {
                                var item = listItems[i];
                                ImageUploadEnabler.DeletePicture(item, this);
                            }
                        }
                        else
                        {

                            DeleteEventReceiver(list);
                            ImageUploadWebEventReceiver.DeleteEventReceiver(list.ParentWeb, list);

                            // The folder is deleted only when GetUploadRootFolder returns one.
                            var uploadRootFolder = ImageUploadEnabler.GetUploadRootFolder(list, false);
                            if (null != uploadRootFolder)
                            {
                                uploadRootFolder.Delete();
                            }
                        }
                    }
                }
            );

            base.OnDeleting();
        }

        public override void OnUpdated()
        {
            base.OnUpdated();
            Helper.OnUpdated();
        }

        /// <summary>
        /// Returns null for null or empty input; missing description, internal data or icon parts
        /// become "". With template, a URL starting with the current web's server-relative URL,
        /// compared ignoring case, gets that prefix replaced by the token; this needs
        /// SPContext.Current. Without template, a token prefix is expanded against
        /// ParentList.ParentWeb, e.g. "[curent_web]/Lib/x.png" in "/sites/a" becomes
        /// "/sites/a/Lib/x.png".
        /// </summary>
        private ImageUrlValue ParseValue(string value, bool template)
        {
            ImageUrlValue urlValue = null;

            TryCatch.Run(
                delegate
                {

                    if (!string.IsNullOrEmpty(value))
                    {
                        var multiValues = new SPFieldMultiColumnValue(value);

                        urlValue = new ImageUrlValue() { Url = multiValues[0] };

                        if (template)
                        {

                            var webUrl = SPContext.Current.Web.ServerRelativeUrl;
                            if (multiValues[0].StartsWith(webUrl, StringComparison.OrdinalIgnoreCase))
                                urlValue.Url = CURRENT_WEB_TOKEN + urlValue.Url.Substring(webUrl.Length);

                        }
                        else
                            if (urlValue.Url.StartsWith(CURRENT_WEB_TOKEN))
                            {
                                var webRelativeUrl = urlValue.Url.Substring(CURRENT_WEB_TOKEN.Length);
                                urlValue.Url = SPUrlUtility.CombineUrl(ParentList.ParentWeb.ServerRelativeUrl, webRelativeUrl);
                            }

                        urlValue.Description = multiValues.Count >= 2 ? multiValues[1] : "";
                        urlValue.InternalData = multiValues.Count >= 3 ? multiValues[2] : "";
                        urlValue.Icon = multiValues.Count >= 4 ? multiValues[3] : "";
                    }

                }
            );

            return urlValue;
        }

        /// <summary>
        /// Deleting first means repeated calls leave one set of the four receivers (ItemAdding,
        /// ItemAttachmentAdded, ItemUpdating, ItemDeleting), not duplicates.
        /// </summary>
        private static void RefreshEventReceivers(SPList list)
        {
            DeleteEventReceiver(list);

            var assemblyName = typeof(ImageUploadItemEventReceiver).Assembly.FullName;
            var className = typeof(ImageUploadItemEventReceiver).FullName;

            list.EventReceivers.Add(SPEventReceiverType.ItemAdding, assemblyName, className);
            list.EventReceivers.Add(SPEventReceiverType.ItemAttachmentAdded, assemblyName, className);
            list.EventReceivers.Add(SPEventReceiverType.ItemUpdating, assemblyName, className);
            list.EventReceivers.Add(SPEventReceiverType.ItemDeleting, assemblyName, className);
        }

        public override void Update()
        {
            // Should be executed before update!
            Helper.BeforeUpdate();

            base.Update();

            // Should be executed after update!
            Helper.AfterUpdate();
        }

        /// <summary>
        /// Stored as the raw string; UploadFileExtensionsBuilder parses it into the filter flag and
        /// the extension list.
        /// </summary>
        public string AcceptableFileExtensions
        {
            get
            {
                return (string)Helper.GetPropertyValue(PROPERTY_AcceptableFileExtensions);
            }
            set
            {
                Helper.SetPropertyValue(PROPERTY_AcceptableFileExtensions, value, false);
            }
        }

        /// <summary>
        /// A new control is created on every access and bound to the field by InternalName.
        /// </summary>
        public override BaseFieldControl FieldRenderingControl
        {
            [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
            get
            {
                return new ImageUploadFieldControl() { FieldName = InternalName };
            }
        }

        public override Type FieldValueType { get { return typeof(SPFieldUrlValue); } }

        /// <summary>
        /// On first access, creates the helper and registers ten properties with their defaults.
        /// </summary>
        public CommonFieldHelper Helper
        {
            get
            {
                if (null == _helper)
                {
                    _helper = new CommonFieldHelper(this);

                    // Registered without a default, so the getter casts whatever the helper
                    // returns straight to string.
                    _helper.RegisterFieldProperty(PROPERTY_AcceptableFileExtensions, false);

                    // The boolean marks whether the property is shown in the field settings; the
                    // size types are registered with integer defaults.
                    _helper.RegisterFieldProperty(PROPERTY_ImageSizeType, true, (int)PROPERTY_ImageSizeType_Default);
                    _helper.RegisterFieldProperty(PROPERTY_ImageWidth, true, PROPERTY_ImageWidth_Default);
                    _helper.RegisterFieldProperty(PROPERTY_ImageHeight, true, PROPERTY_ImageHeight_Default);

                    _helper.RegisterFieldProperty(PROPERTY_ImageSizeTypeInItemForm, false, (int)PROPERTY_ImageSizeTypeInItemForm_Default);
                    _helper.RegisterFieldProperty(PROPERTY_ImageWidthInItemForm, false, PROPERTY_ImageWidth_Default);
                    _helper.RegisterFieldProperty(PROPERTY_ImageHeightInItemForm, false, PROPERTY_ImageHeight_Default);

                    _helper.RegisterFieldProperty(PROPERTY_ShowAsLink, true, PROPERTY_ShowAsLink_Default);

                    _helper.RegisterFieldProperty(PROPERTY_MaxWidth, false, 0);
                    _helper.RegisterFieldProperty(PROPERTY_MaxHeight, false, 0);
                }
                return _helper;
            }
        }

        public int ImageHeight
        {
            get
            {
                return (int)Helper.GetPropertyValue(PROPERTY_ImageHeight, PROPERTY_ImageHeight_Default);
            }
            set
            {
                Helper.SetPropertyValue(PROPERTY_ImageHeight, value, false);
            }
        }

        /// <summary>
        /// While the item-form size type is AsInListViews, this returns the list-view ImageHeight
        /// and ignores its own stored value. The setter always writes its own key, so a stored
        /// value shows only after the mode changes.
        /// </summary>
        public int ImageHeightInItemForm
        {
            get
            {
                return
                    ImageSizeTypeInItemForm == ImageSizeType.AsInListViews
                    ? ImageHeight
                    : (int)Helper.GetPropertyValue(PROPERTY_ImageHeightInItemForm, PROPERTY_ImageHeight_Default);
            }
            set
            {
                Helper.SetPropertyValue(PROPERTY_ImageHeightInItemForm, value, false);
            }
        }

        /// <summary>
        /// AsInListViews is converted to Default before storing, so the list-view setting never
        /// holds it. The enum is stored as int, matching the int default registered in Helper.
        /// </summary>
        public ImageSizeType ImageSizeType
        {
            get
            {
                return (ImageSizeType)Helper.GetPropertyValue(PROPERTY_ImageSizeType, PROPERTY_ImageSizeType_Default);
            }
            set
            {
                if (value == ImageSizeType.AsInListViews) value = ImageSizeType.Default;
                Helper.SetPropertyValue(PROPERTY_ImageSizeType, (int)value, false);
            }
        }

        /// <summary>
        /// Unlike ImageSizeType, any enum value is stored as given, including AsInListViews.
        /// </summary>
        public ImageSizeType ImageSizeTypeInItemForm
        {
            get
            {
                return (ImageSizeType)Helper.GetPropertyValue(PROPERTY_ImageSizeTypeInItemForm, PROPERTY_ImageSizeTypeInItemForm_Default);
            }
            set
            {
                Helper.SetPropertyValue(PROPERTY_ImageSizeTypeInItemForm, (int)value, false);
            }
        }

        public int ImageWidth
        {
            get
            {
                return (int)Helper.GetPropertyValue(PROPERTY_ImageWidth, PROPERTY_ImageWidth_Default);
            }
            set
            {
                Helper.SetPropertyValue(PROPERTY_ImageWidth, value, false);
            }
        }

        /// <summary>
        /// Follows the same rule as ImageHeightInItemForm: the list-view ImageWidth while the
        /// item-form mode is AsInListViews, its own stored value otherwise.
        /// </summary>
        public int ImageWidthInItemForm
        {
            get
            {
                return
                    ImageSizeTypeInItemForm == ImageSizeType.AsInListViews
                    ? ImageWidth
                    : (int)Helper.GetPropertyValue(PROPERTY_ImageWidthInItemForm, PROPERTY_ImageWidth_Default);
            }
            set
            {
                Helper.SetPropertyValue(PROPERTY_ImageWidthInItemForm, value, false);
            }
        }

        /// <summary>
        /// Defaults to 0 when unset, matching its registration.
        /// </summary>
        public int MaxHeight
        {
            get
            {
                return (int)Helper.GetPropertyValue(PROPERTY_MaxHeight, 0);
            }
            set
            {
                Helper.SetPropertyValue(PROPERTY_MaxHeight, value, false);
            }
        }

        public int MaxWidth
        {
            get
            {
                return (int)Helper.GetPropertyValue(PROPERTY_MaxWidth, 0);
            }
            set
            {
                Helper.SetPropertyValue(PROPERTY_MaxWidth, value, false);
            }
        }

        /// <summary>
        /// Preview value with an empty URL and the localized picture description.
        /// </summary>
        public override object PreviewValueTyped
        {
            get
            {
                return new SPFieldUrlValue()
                {
                    Description = Jaldevex_ImageUpload.txt_PictureDescription,
                    Url = ""
                };
            }
        }

        /// <summary>
        /// Selects which of the two HTML formats GetFieldValueAsHtml uses, with or without the
        /// surrounding link.
        /// </summary>
        public bool ShowAsLink
        {
            get
            {
                return (bool)Helper.GetPropertyValue(PROPERTY_ShowAsLink, PROPERTY_ShowAsLink_Default);
            }
            set
            {
                Helper.SetPropertyValue(PROPERTY_ShowAsLink, value, false);
            }
        }

        /// <summary>
        /// Read-only; the same test that lets IsFileUploadAllowed accept any file when the filter
        /// is off.
        /// </summary>
        public bool UseFileUploadingExtensionsFilter
        {
            get
            {
                return UploadFileExtensionsBuilder.GetIsFileUploadingFilterEnabled(AcceptableFileExtensions);        
            }
        }
    }
}
