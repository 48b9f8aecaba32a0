/*
 * Stores and removes images attached to list items, keeping each one in a named subfolder under an
 * "UploadImages" folder at the list root. Uploads and deletions both go through
 * DoAddOrDeleteImage, which checks the current user's permission and then runs the given delegate
 * through SecurityUtility.RunWithElevatedPrivileges. Folder lookups go from GetUploadFolder to
 * GetUploadRootFolder to GetSubFolder, and missing folders are created only on upload. For a
 * stored file, the subfolder name is read back from its URL. Uploaded images are scaled down when
 * the field sets a maximum width or height and the image exceeds it.
 */
using System;
using System.Security.Principal;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Jaldevex.ImageUploadColumnCommon;
using Microsoft.SharePoint.Utilities;
using System.IO;
using System.Web;
using System.Drawing;

namespace Jaldevex.ImageUploadColumn
{
	/// <summary>
	/// リストアイテムにアップロードされた画像の保存と削除を行います。
	/// </summary>
	internal class ImageUploadEnabler
	{
		//---------------------------------------------------------------------
		// Fields
		//---------------------------------------------------------------------

		internal const string UPLOAD_UploadFolderName = "UploadImages";

		//---------------------------------------------------------------------
		// Implementation
		//---------------------------------------------------------------------

		internal static void DeletePicture(SPListItem item, ImageUploadField field)
		{
			// A null item returns without touching storage.
			if (item != null)
			{
				// If the field value is not a URL value, for example when it is empty, urlValue is
				// null and nothing is deleted.
				SPFieldUrlValue urlValue = item[field.Id] as SPFieldUrlValue;
				if (urlValue != null)
				{
					// Passing false makes DoAddOrDeleteImage check DeleteListItems. The delegate
					// works on the list handed to it by the elevated call, not on item.ParentList.
					DoAddOrDeleteImage(item.ParentList, item, false, // delete
						delegate(SPList _list) 
						{
							// Delete local file
							SPFolder folder = GetUploadFolder(_list, GetUploadSubFolderName(urlValue.Url), false);
							if (folder != null) 
							{
								SPWeb web = _list.ParentWeb;
								// The previous AllowUnsafeUpdates value is kept so it can be put
								// back after the deletion.
								bool oldAllowUnsafeUpdate = web.AllowUnsafeUpdates;
								web.AllowUnsafeUpdates = true;

								SPFile file = null;
								try
								{
									// A failed lookup is caught so that the folder deletion below
									// still runs.
									file = folder.Files[urlValue.Url];
									if (file != null)
									{
										file.Delete();
									}
								}
								catch(Exception) 
								{
								}
		
								// The whole subfolder is deleted, so any other files in it are
								// removed too.
								folder.Delete();
								web.AllowUnsafeUpdates = oldAllowUnsafeUpdate;
							}
						});
				}
			}
		}

		private delegate void HandlerAddOrDeleteImage(SPList list);

		private static void DoAddOrDeleteImage(SPList list, SPListItem item
			, bool add, HandlerAddOrDeleteImage secureCode)
		{
			// Example: add=true needs AddListItems and add=false needs DeleteListItems. In either
			// case, EditListItems on the item is enough on its own.
			SPBasePermissions permission = (add ? SPBasePermissions.AddListItems : SPBasePermissions.DeleteListItems);
			if (list.DoesUserHavePermissions(permission) 
				|| (item != null && item.DoesUserHavePermissions(SPBasePermissions.EditListItems)))
			{
				// When the check fails, the delegate is never run, so UploadNewImage returns null.
				SecurityUtility.RunWithElevatedPrivileges(list,
					delegate(SPList _list)
					{
						secureCode(_list);
					}
				);
			}
		}

		internal static string GetIconFileName(SPWeb web, string strFileName
			, IconSize size)
		{
			// Archive extensions get a fixed zip icon. All other files are mapped by
			// SPUtility.MapToIcon with an empty progId.
			if (IsArchiveFile(strFileName))
			{
				return "Jaldevex.ImageUploadColumn/ImageUpload/Icons/zip.gif";
			}
			else
				return SPUtility.MapToIcon(web, strFileName, "", size);

		}

		/// <summary>
		/// 指定されたフォルダ中のサブフォルダを取得します。
		/// </summary>
		/// <param name="folderParent"></param>
		/// <param name="folderName"></param>
		internal static SPFolder GetSubFolder(SPFolder folderParent, string folderName, bool ensureToCreate)
		{
			SPFolder folder = null;
			try
			{
				// A missing subfolder that makes the indexer throw leaves folder null.
				folder = folderParent.SubFolders[folderName];
			}
			catch (Exception) 
			{
			}

			// A missing folder is created only when ensureToCreate is true. Otherwise null is
			// returned.
			if(folder == null 
				&& ensureToCreate)
			{
				folder = folderParent.SubFolders.Add(folderName);
			}

			return folder;
		}

		public static SPFile GetUploadedFile(SPList list, string url)
		{
			SPFile file = null;
			// The permission is checked as the current user before elevating. Without
			// ViewListItems, null is returned.
			if (list.DoesUserHavePermissions(SPBasePermissions.ViewListItems)) 
			{
				SecurityUtility.RunWithElevatedPrivileges(list,
					delegate(SPList _list)
					{
						SPFolder folder = GetUploadFolder(_list, GetUploadSubFolderName(url), false);
						if(folder != null)
						{
							try 
							{
								file = folder.Files[url];
							} 
							catch(Exception) 
							{
							}
						}
					}
				);
			}
			return file;
		}

		private static SPFolder GetUploadFolder(SPList list, string subFolderName, bool ensureToCreate)
		{
			SPFolder result = null;
			// If the root folder is absent and not being created, no subfolder lookup happens.
			SPFolder folderRoot = GetUploadRootFolder(list, ensureToCreate);
			if (folderRoot != null)
			{
				result = GetSubFolder(folderRoot, subFolderName, ensureToCreate);
			}

			return result;
		}

		internal static SPFolder GetUploadRootFolder(SPList list, bool ensureToCreate)
		{
			return GetSubFolder(list.RootFolder, UPLOAD_UploadFolderName, ensureToCreate);
		}
		
		/// <summary>
		/// Example: "/Lists/P/UploadImages/12/a.png" splits into segments ending in "UploadImages",
		/// "12", "a.png". The third-from-last segment matches case-insensitively, so the result is
		/// "12". A null or empty URL returns null.
		/// </summary>
		private static string GetUploadSubFolderName(string url)
		{
			string result = null;
			if (!string.IsNullOrEmpty(url))
			{
				char[] delimiter = { '\\', '/' };
				string[] segments = url.Split(delimiter);
				// The URL must have more than three segments.
				if (3 < segments.Length 
					&& UPLOAD_UploadFolderName.Equals(segments[segments.Length - 3], StringComparison.InvariantCultureIgnoreCase))
				{
					result = segments[segments.Length - 2];
				}
			}

			return result;
		}

		private static string[] c_arrArchiveExtensions = { "zip", "rar", "7z", "bzip2", "gzip", "tar" };

		private static bool IsArchiveFile(string strFileName)
		{
			string fileExt = ImageUploadField.GetFileExtension(strFileName);
			// Array.IndexOf compares exactly, so the extension must match the lowercase entries.
			return -1 != Array.IndexOf<string>(c_arrArchiveExtensions, fileExt);
		}

		private static byte[] ResizeLargeImagesIfNeeded(Stream stream, ImageUploadField field)
		{
			byte[] bytesImage = null;
			Size maxSize = new Size(field.MaxWidth, field.MaxHeight);
			// When both limits are 0 or less, no resizing is attempted and null is returned.
			if (0 < maxSize.Width || 0 < maxSize.Height)
			{
				TryCatch.RunWithoutException(
				delegate()
				{
					using (IUImage uimage = IUImage.FromStream(stream)) 
					{
						Size imageSize = ImageResizer.GetThumbnailDimensions(uimage.Size, maxSize);
						// Check if we need to resize image
						if(imageSize.Width < uimage.Size.Width 
							|| imageSize.Height < uimage.Size.Height)
						{
							uimage.ResizeImage(imageSize, false);
							// Bytes are produced only when the image exceeds the computed size.
							// Otherwise null tells the caller to store the original.
							bytesImage = uimage.ToBytes();
						}
					}
				});
			}
			return bytesImage;
		}

		// Stores the posted file in the upload folder and returns it
		internal static SPFile UploadNewImage(SPList list, SPListItem item
			, String subFolderName, HttpPostedFile file, ImageUploadField field)
		{
			SPFile spfile = null;
			if (file != null)
			{
				// Passing true makes DoAddOrDeleteImage check AddListItems.
				DoAddOrDeleteImage(list, item, true, // add 
					delegate(SPList _list)
					{
						// Copy uploaded file to an appropriate location.
						int iFileSize = file.ContentLength;
						Stream stream = file.InputStream;
						stream.Seek(0, SeekOrigin.Begin);
						byte[] bytesImage = ResizeLargeImagesIfNeeded(stream, field);
						if (bytesImage == null)
						{
							byte[] bytesFile = new byte[iFileSize]; // created copy
							int iFileReadBytes = 0;
							// The stream is rewound again because the resize attempt read from it.
							stream.Seek(0, SeekOrigin.Begin);
							iFileReadBytes = stream.Read(bytesFile, 0, iFileSize);
							// If Read returns fewer bytes than ContentLength, bytesImage stays
							// null.
							if (iFileReadBytes == iFileSize)
							{
								bytesImage = bytesFile;
							}
						}

						SPFolder folder = GetUploadFolder(_list, subFolderName, true);
						// Only the file-name part of the posted path is kept.
						String strFileName = Utility.Url.GetFileNameFromURL(file.FileName);
						// Passing true overwrites an existing file with the same name.
						spfile = folder.Files.Add(strFileName, bytesImage, true);
					});
			}

			return spfile;
		}
	}
}
