/*
 * Keeps image urls valid when a site is moved. A WebMoved receiver rewrites image field values
 * that point into an UploadImages folder so they sit under their list's current root folder, for
 * each recorded list that still exists. Lists are recorded as semicolon-separated ids in the site
 * property ImageUpload_Lists. EnsureAddEventReceiver replaces any receiver from this assembly with
 * a fresh WebMoved registration and records the list, and DeleteEventReceiver removes both. Item
 * fixes are saved with SystemUpdate inside an ImageUploadEventReceiverManager scope.
 */
using Microsoft.SharePoint;
using System.Collections.Generic;
using System;
using Jaldevex.ImageUploadColumnCommon;
using System.Reflection;
using System.Web;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;

namespace Jaldevex.ImageUploadColumn {
  public class ImageUploadWebEventReceiver : SPWebEventReceiver {
    private HttpContext _context;
    private HttpRequest _request;

    public ImageUploadWebEventReceiver() {
      if (HttpContext.Current != null) {
        _context = HttpContext.Current;
        if (_context != null) {
          _request = _context.Request;
        }
      }
    }

    /// <summary>
    /// Walks backwards because each deletion shrinks the collection. A receiver matches on the full
    /// assembly name or, failing that, on the simple name, whatever version its full name carries.
    /// </summary>
    private static void DeleteEventReceiver(SPWeb web) {
      AssemblyName an = typeof(ImageUploadWebEventReceiver).Assembly.GetName();
      for (int i = web.EventReceivers.Count - 1; i >= 0; i--) {
        SPEventReceiverDefinition receiver = web.EventReceivers[i];
        if (receiver.Assembly.Equals(an.FullName)) {
          receiver.Delete();
        } else {
          AssemblyName assemblyName = new AssemblyName(receiver.Assembly);
          if (an.Name == assemblyName.Name) {
            receiver.Delete();
          }
        }
      }
    }

    internal static void DeleteEventReceiver(SPWeb web, SPList listImageUpload) {
      DeleteEventReceiver(web);
      UnRegisterListReference(web, listImageUpload);
    }

    /// <summary>
    /// A null web does nothing. With addUnsafeUpdates, the refresh runs through
    /// SecurityUtility.RunWithElevatedPrivileges with AllowUnsafeUpdates set on the web passed to
    /// the delegate; otherwise it runs on the given web.
    /// </summary>
    internal static void EnsureAddEventReceiver(SPWeb web, bool addUnsafeUpdates, SPList listImageUpload) {
      SecurityUtility.RunWithElevatedPrivilegesOnWeb refreshReceivers = null;
      if (web != null) {
        string value = typeof(ImageUploadItemEventReceiver).Assembly.FullName;
        for (int i = 0; i < web.EventReceivers.Count; i++) {
          if (web.EventReceivers[i].Assembly.Equals(value)) {
            break;
          }
        }
        if (addUnsafeUpdates) {
          if (refreshReceivers == null) refreshReceivers = delegate(SPWeb _web){
            _web.AllowUnsafeUpdates = true;
            ImageUploadWebEventReceiver.RefreshEventReceivers(_web, listImageUpload);
          };
          SecurityUtility.RunWithElevatedPrivileges(web, refreshReceivers);

        } else {
          RefreshEventReceivers(web, listImageUpload);
        }
      }
    }

    /// <summary>
    /// Both slash kinds split the url, and it needs more than three segments with UploadImages, in
    /// any case, third from last. For example, /old/Lists/Photos/UploadImages/12/a.png yields
    /// UploadImages/12/a.png, which is combined with the list root folder's server-relative url.
    /// </summary>
    private static bool FixImageUrl(SPFieldUrlValue urlOldValue, SPList list) {
      bool modified = false;
      string url = urlOldValue.Url;
      if (!string.IsNullOrEmpty(url)) {
        char[] splitter = new char[] { '\\', '/' };
        string[] parts = url.Split(splitter);
        if (3 < parts.Length &&
            string.Equals("UploadImages", parts[parts.Length - 3], StringComparison.InvariantCultureIgnoreCase)) {
          string urlPart = Utility.JoinStrings("/", parts[parts.Length - 3],
            parts[parts.Length - 2], parts[parts.Length - 1]);
          urlOldValue.Url = Utility.Url.CombineUrl(list.RootFolder.ServerRelativeUrl, urlPart);
          modified = true;
        }
      }
      return modified;
    }

    /// <summary>
    /// Changes across all image fields are collected and saved once with SystemUpdate(false), so no
    /// new version is created.
    /// </summary>
    private static void FixItemImagesUrl(SPListItem item, List<ImageUploadField> fields) {
      bool modified = false;
      foreach (SPField field in fields) {
        object value = item[field.Id];
        SPFieldUrlValue urlValue = value as SPFieldUrlValue;
        if (urlValue != null && !string.IsNullOrEmpty(urlValue.Url) && FixImageUrl(urlValue, item.ParentList)) {
          item[field.Id] = urlValue;
          modified = true;
        }
      }
      if (modified) {
        item.SystemUpdate(false);
      }
    }

    private static void FixListImagesUrl(SPList list) {
      List<ImageUploadField> fields = Utility.GetFieldsByType<ImageUploadField>(list.Fields);
      if (fields != null && 0 < fields.Count) {
        // The query fetches only the image field columns, and the loop runs inside an
        // ImageUploadEventReceiverManager scope that is disposed afterwards.
        using (var receiverManager = new ImageUploadEventReceiverManager(true)) {
          SPQuery query = new SPQuery();
          query.ViewFields = QueryBuilder.BuildViewFieldsPart(fields.ToArray());
          foreach (SPListItem item in list.GetItems(query)) {
            FixItemImagesUrl(item, fields);
          }
        }
      }
    }

    private static void FixWebImagesUrl(SPWeb web) {
      string lists = web.Properties["ImageUpload_Lists"];
      if (!string.IsNullOrEmpty(lists)) {
        string[] arrIds = lists.Split(new char[] { ';' });
        for (int i = 0; i < arrIds.Length; i++) {
          string sId = arrIds[i];
          Guid id = Guid.Empty;
          // Entries that are not valid GUIDs stay Guid.Empty and are skipped, as are ids whose
          // list is no longer found.
          try {
            id = new Guid(sId);
          } catch { }
          if (!Guid.Equals(id, Guid.Empty)) {
            SPList list = Utility.GetListById(web.Lists, id);
            if (list != null) {
              FixListImagesUrl(list);
            }
          }
        }
      }
    }

    /// <summary>
    /// Deleting before adding leaves a single WebMoved registration from this assembly on the web.
    /// </summary>
    private static void RefreshEventReceivers(SPWeb web, SPList list) {
      DeleteEventReceiver(web);
      web.EventReceivers.Add(
          SPEventReceiverType.WebMoved,
          typeof(ImageUploadWebEventReceiver).Assembly.FullName,
          typeof(ImageUploadWebEventReceiver).FullName);
      RegisterListReference(web, list);
    }

    /// <summary>
    /// Adds the list id only once; when it is already present the string is unchanged, but the
    /// property and the web are still saved.
    /// </summary>
    private static void RegisterListReference(SPWeb web, SPList list) {
      string lists = web.Properties["ImageUpload_Lists"];
      string id = list.ID.ToString();
      if (string.IsNullOrEmpty(lists)) {
        lists = id;
      } else {
        List<string> ids = new List<string>(lists.Split(new char[] { ';' }));
        if (!ids.Contains(id)) {
          ids.Add(id);
          lists = Utility.JoinStrings(";", true, ids.ToArray());
        }
      }

      web.Properties["ImageUpload_Lists"] = lists;
      web.Properties.Update();
      web.Update();
    }

    /// <summary>
    /// Saves only when the id was present and removed.
    /// </summary>
    private static void UnRegisterListReference(SPWeb web, SPList list) {
      bool modified = false;
      string lists = web.Properties["ImageUpload_Lists"];
      string id = list.ID.ToString();
      if (!string.IsNullOrEmpty(lists)) {
        List<string> ids = new List<string>(lists.Split(new char[] { ';' }));
        modified = ids.Remove(id);
        if (modified) {
          lists = Utility.JoinStrings(";", true, ids.ToArray());
        }
      }
      if (modified) {
        web.Properties["ImageUpload_Lists"] = lists;
        web.Properties.Update();
        web.Update();
      }
    }

    /// <summary>
    /// Fixes urls on the moved web after the base handling has run.
    /// </summary>
    public override void WebMoved(SPWebEventProperties properties) {
      base.WebMoved(properties);
      FixWebImagesUrl(properties.Web);
    }
  }
}
