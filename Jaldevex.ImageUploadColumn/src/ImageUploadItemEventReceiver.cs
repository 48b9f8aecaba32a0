/*
 * Handles list item events for lists with ImageUploadField columns, turning each column's
 * submitted value into a stored file and a final field value. On adding and updating,
 * RefreshUploadImages walks every such field, and RefreshUploadImage reads the posted value, acts
 * on its option part (keep, upload or delete) and writes the result back into AfterProperties
 * under the key it was read from. Uploads take the posted file from the HTTP request captured when
 * the receiver is constructed. Deleting an item removes its stored pictures, and adding an
 * attachment removes any attachment that duplicates a field's image file.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Jaldevex.ImageUploadColumnCommon;


namespace Jaldevex.ImageUploadColumn
{
    /// <summary>
    /// List Item Events
    /// </summary>
    public class ImageUploadItemEventReceiver : SPItemEventReceiver
    {
        /// <summary>
        /// Captured in the constructor and left null when the receiver is created outside a web
        /// request; Upload reads posted files through _request.
        /// </summary>
        private HttpContext _context;
        private HttpRequest _request;

        public ImageUploadItemEventReceiver()
        {
            if (HttpContext.Current != null)
            {
                this._context = HttpContext.Current;
                if (this._context != null)
                {
                    this._request = this._context.Request;
                }
            }
        }

        /// <summary>
        /// Reads the column's new value by internal name, falling back to the display title.
        /// propertyKey returns whichever key held the value, or the internal name if neither did,
        /// so the result is written back to the same entry.
        /// </summary>
        private object GetAfterProperties(ImageUploadField field, SPItemEventProperties properties, out string propertyKey)
        {
            object afterPropValue = null;
            propertyKey = field.InternalName;
            afterPropValue = properties.AfterProperties[propertyKey];
            if (afterPropValue == null)
            {
                afterPropValue = properties.AfterProperties[field.Title];
                if (afterPropValue != null)
                {
                    propertyKey = field.Title;
                }
            }
            return afterPropValue;
        }

        /// <summary>
        /// Reloads the item from its list by id, and returns null when the web cannot be opened.
        /// </summary>
        private SPListItem GetCurrentItem(SPItemEventProperties properties)
        {
            SPListItem item = null;
            SPWeb web = GetCurrentWeb(properties);
            if (web != null)
            {
                item = web.Lists[properties.ListId].GetItemById(properties.ListItemId);
            }

            return item;
        }

        private SPWeb GetCurrentWeb(SPItemEventProperties properties)
        {
            return Utility.OpenWebInEventReceiver(properties, this._context);
        }

        public override void ItemAdding(SPItemEventProperties properties)
        {
            TryCatch.Run(delegate
            {
                SPWeb web = GetCurrentWeb(properties);
                if (web != null)
                {
                    // Event firing is switched off around the refresh so that item changes it
                    // makes do not raise these events again, and it is switched back on
                    // afterwards.
                    this.DisableEventFiring();
                    TryCatch.RunWithoutException(delegate
                    {
                        SPList list = web.Lists[properties.ListId];
                        // true means the item has no stored pictures yet, so nothing is deleted
                        // and a "current" value is left as submitted.
                        this.RefreshUploadImages(list, properties, true);
                    });
                    this.EnableEventFiring();
                }
            });

            base.ItemAdding(properties);
        }

        public override void ItemAttachmentAdded(SPItemEventProperties properties)
        {
            TryCatch.Run(delegate
            {
                SPListItem listItem = GetCurrentItem(properties);
                if (listItem != null)
                {
                    bool isChanged = false;
                    List<ImageUploadField> fieldsByType = Utility.GetFieldsByType<ImageUploadField>(listItem.Fields);
                    for (int i = 0; i < fieldsByType.Count; i++)
                    {
                        ImageUploadField field = fieldsByType[i];
                        ImageUploadField.ImageUrlValue imageValue = listItem[field.Id] as ImageUploadField.ImageUrlValue;
                        // For each upload field with internal data, an attachment named like the
                        // file in the field's URL is deleted; for example, a URL ending in
                        // photo.png removes the attachment photo.png.
                        if (imageValue != null && !string.IsNullOrEmpty(imageValue.InternalData))
                        {
                            string fileName = Utility.Url.GetFileNameFromURL(imageValue.Url);
                            if (Utility.GetIsAttachmentExists(listItem, fileName))
                            {
                                listItem.Attachments.Delete(fileName);
                                isChanged = true;
                            }
                        }
                    }

                    // The item is updated once, only if something was deleted, and with events off
                    // so that the update does not fire these events again.
                    if (isChanged)
                    {
                        this.DisableEventFiring();
                        listItem.Update();
                        this.EnableEventFiring();
                    }
                }
            });

            base.ItemAttachmentAdded(properties);
        }

        public override void ItemDeleting(SPItemEventProperties properties)
        {
            TryCatch.Run(delegate
            {
                SPListItem item = GetCurrentItem(properties);
                if (item != null)
                {
                    this.DisableEventFiring();
                    TryCatch.RunWithoutException(delegate
                    {
                        List<ImageUploadField> fieldsByType = Utility.GetFieldsByType<ImageUploadField>(item.Fields);
                        for (int i = 0; i < fieldsByType.Count; i++)
                        {
                            ImageUploadField field = fieldsByType[i];
                            // Removes each upload field's stored picture while the item still
                            // exists.
                            ImageUploadEnabler.DeletePicture(item, field);
                        }
                    });

                    this.EnableEventFiring();
                }
            });

            base.ItemDeleting(properties);
        }

        public override void ItemUpdating(SPItemEventProperties properties)
        {
            TryCatch.Run(delegate
            {
                SPWeb web = GetCurrentWeb(properties);
                if (web != null)
                {
                    this.DisableEventFiring();
                    TryCatch.RunWithoutException(delegate
                    {
                        SPList list = web.Lists[properties.ListId];
                        // false means an existing item, so a replaced or removed picture is
                        // deleted first.
                        this.RefreshUploadImages(list, properties, false);
                    });
                    this.EnableEventFiring();
                }
            });

            base.ItemUpdating(properties);
        }

        /// <summary>
        /// The submitted value must split into 3 or 4 parts: part 0 is a URL or a posted file key,
        /// part 1 is copied through, part 2 is the option, and part 3 is optional. A value that is
        /// not a string, has another part count or names an unknown option is left untouched.
        /// </summary>
        private void RefreshUploadImage(SPList list, ImageUploadField field, SPItemEventProperties properties, bool isNewItem)
        {
            string propertyKey;
            object objValue = GetAfterProperties(field, properties, out propertyKey);
            if (objValue != null && objValue is string)
            {
                SPFieldMultiColumnValue multiValue = new SPFieldMultiColumnValue((string)objValue);
                if (multiValue != null && (multiValue.Count == 3 || multiValue.Count == 4))
                {
                    SPFieldMultiColumnValue newValue = new SPFieldMultiColumnValue(4);
                    var option = multiValue[2];

                    switch (option)
                    {
                        case "current":
                            {
                                // Keeps parts 0, 1 and 3 but leaves part 2 empty; for a new item
                                // the submitted value stays as it is.
                                if (!isNewItem)
                                {
                                    newValue[0] = multiValue[0];
                                    newValue[1] = multiValue[1];
                                    if (4 == multiValue.Count)
                                    {
                                        newValue[3] = multiValue[3];
                                    }

                                    SetUploadImageFieldValue(propertyKey, properties, newValue);
                                }
                                return;
                            }                    
                        case "upload":                            
                            break;

                        case "delete":
                            {
                                // Deletes the stored picture of an existing item and then clears
                                // the field; for a new item only the field is cleared.
                                if (!isNewItem)
                                {
                                    ImageUploadEnabler.DeletePicture(GetCurrentItem(properties), field);
                                }

                                SetUploadImageFieldValue(propertyKey, properties, null);
                                return;
                            }
                        default:
                            return;                        
                    }

                    SecurityUtility.RunWithElevatedPrivilegesOnList elevatedUpload = null;
                    SPUser currentWebUser = list.ParentWeb.CurrentUser;
                    bool allowAddListItem = list.DoesUserHavePermissions(currentWebUser, SPBasePermissions.AddListItems);
                    bool allowUpdateListItem = list.DoesUserHavePermissions(currentWebUser, SPBasePermissions.EditListItems);

                    // This is 0 while adding, which makes Upload run without an item.
                    int itemId = properties.ListItemId;

                    // A user who may edit but not add items has the upload run with elevated
                    // rights on the list, and the lambda assigns newValue through the closure.
                    // Otherwise the upload runs as the current user.
                    if (allowUpdateListItem && !allowAddListItem)
                    {
                        elevatedUpload = elevatedUpload ?? new SecurityUtility.RunWithElevatedPrivilegesOnList(
                            _list => newValue = Upload(_list, field, itemId, isNewItem, multiValue)
                            );
                        SecurityUtility.RunWithElevatedPrivileges(list, elevatedUpload);
                    }
                    else
                    {                        
                        newValue = Upload(list, field, itemId, isNewItem, multiValue);
                    }
                    
                    SetUploadImageFieldValue(propertyKey, properties, newValue);
                }
            }
        }

        private void RefreshUploadImages(SPList list, SPItemEventProperties properties, bool isNewItem)
        {
            List<ImageUploadField> fieldsByType = Utility.GetFieldsByType<ImageUploadField>(list.Fields);
            for (int i = 0; i < fieldsByType.Count; i++)
            {
                ImageUploadField field = fieldsByType[i];
                RefreshUploadImage(list, field, properties, isNewItem);
            }
        }

        private void SetUploadImageFieldValue(string propertyKey, SPItemEventProperties properties, SPFieldMultiColumnValue newValue)
        {
            // A null result or an empty URL part is stored as an empty string, so a failed upload
            // leaves the field blank.
            properties.AfterProperties[propertyKey] = (newValue != null && !string.IsNullOrEmpty(newValue[0])) ? newValue.ToString() : "";
        }

        private SPFieldMultiColumnValue Upload(SPList list, ImageUploadField field, int itemId, bool isNewItem, SPFieldMultiColumnValue multiValue)
        {
            // When itemId is 0 (adding), no item exists yet and item stays null.
            SPListItem item = itemId != 0 ? list.GetItemById(itemId) : null;
            if (!isNewItem)
            {
                // The previous picture is removed before the new one is stored.
                ImageUploadEnabler.DeletePicture(item, field);
            }

            // Format "N" gives 32 hex digits with no hyphens.
            string fileId = Guid.NewGuid().ToString("N");
            // Part 0 of the submitted value names the posted file in the request.
            HttpPostedFile httpPostedFile = _request.Files[multiValue[0]];
            SPFile uploadedSPFile = ImageUploadEnabler.UploadNewImage(list, item, fileId, httpPostedFile, field);

            // When no file is stored, the result is null, which SetUploadImageFieldValue turns
            // into an empty field.
            if (null == uploadedSPFile)
                return null;

            // Prefixes the web's server-relative URL to the file's web-relative URL.
            string fileUrl = Utility.Url.CombineUrl(list.ParentWeb.ServerRelativeUrl, uploadedSPFile.Url);

            bool isPicture = false;
            using (System.IO.Stream fileStream = uploadedSPFile.OpenBinaryStream())
            {
                IUImage image = null;
                // A stream that cannot be decoded as an image marks the file as a non-picture
                // instead of failing the upload.
                try
                {
                    image = IUImage.FromStream(fileStream);
                    isPicture = true;
                }
                catch
                {
                }

                if (isPicture)
                {
                    // Thumbnails are made only for pictures whose field uses a size mode other
                    // than Default.
                    if (field.ImageSizeType != ImageSizeType.Default)
                    {
                        ImageResizer.EnsureThumbnail(image, uploadedSPFile, field, list.ParentWeb);
                    }

                    image.Dispose();
                }
            }

            // Create multi column value
            SPFieldMultiColumnValue newValue = new SPFieldMultiColumnValue(4);
            newValue[0] = fileUrl;
            newValue[1] = multiValue[1];

            // Part 2 becomes "new" only when the list allows attachments; otherwise it stays
            // empty.
            if (list.EnableAttachments)
            {
                newValue[2] = "new";
            }

            // Pictures leave part 3 empty, while other files get the 32-pixel icon name for their
            // URL.
            newValue[3] = isPicture
                ? ""
                : ImageUploadEnabler.GetIconFileName(list.ParentWeb, fileUrl, IconSize.Size32);

            return newValue;
        }
    }
}
