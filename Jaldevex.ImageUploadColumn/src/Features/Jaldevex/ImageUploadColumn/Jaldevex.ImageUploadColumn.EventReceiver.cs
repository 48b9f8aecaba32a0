/*
 * On feature activation, runs with elevated privileges and, only if the local farm's property bag
 * lacks a fixed key, stores the current time as a string under that key and saves the farm. The
 * first activation's time is therefore kept, and later activations leave it unchanged. Any
 * exception raised along the way is discarded.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Jaldevex.ImageUploadColumn;

namespace Jaldevex.ImageUploadColumn.Features.Jaldevex.ImageUploadColumn
{
    [Guid("98d949c4-418b-4e37-94d1-6001e7380ed2")]
    public class JaldevexEventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            try
            {
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    SPFarm parent = SPFarm.Local;
                    if (!parent.Properties.ContainsKey("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_Date"))
                    {
                        parent.Properties.Add("Jaldevex_8fe9b83f-f3aa-4e64-9deb-0e03c655c9d7_Date", Convert.ToString(DateTime.Now));
                        parent.Update();
                    }
                });
            }
            catch (Exception)
            {
            }
        }
    }
}
