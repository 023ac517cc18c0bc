/*
 * Turns a map of GTIN strings to product descriptions into a flat list of DeviceInfo entries for
 * display. Only descriptions flagged CreateCandidate produce entries. Descriptions without a
 * software version get a fixed version 1.0, and only if they list at least one mode. Versioned
 * descriptions use their own version. When more than one candidate shares a key, the product
 * revision is added to the display name. Output order follows the enumeration order of the
 * dictionary and of each list.
 */
using driver_config_common.src.Driver;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenviNor
{
    public class PresentableDeviceInfoCreator
    {
        public List<DeviceInfo> CreateDeviceInfos(Dictionary<string, List<ProductDescription>> devices)
        {
            List<DeviceInfo> deviceInfos = new List<DeviceInfo>();

            // The same product can exist with multiple software versions, therefore we iterate through all keys...
            foreach (KeyValuePair<string, List<ProductDescription>> entry in devices)
            {
                // Convert.ToInt64 parses the key, so "12345" becomes 12345. A non-numeric key
                // throws FormatException, and one beyond the long range throws OverflowException,
                // which aborts the whole call.
                long gtin = Convert.ToInt64(entry.Key);
                List<ProductDescription> productDescriptions = entry.Value;

                // ... and the corresponding descriptions
                foreach (ProductDescription productDescription in productDescriptions)
                {
                    if (productDescription.CreateCandidate)
                    {
                        if (productDescription.SoftwareVersion == null)
                        {
                            // An unversioned description with no mode descriptions is dropped
                            // silently. The continue below means an unversioned description never
                            // reaches the versioned path, even when it adds no entry.
                            if(productDescription.ModeDescriptions.Count()>0)
                            {
                                DeviceInfo deviceInfo = new DeviceInfo();
                                deviceInfo.gtin = gtin;
                                deviceInfo.version = new DriverSoftwareVersion(1, 0, null);
                                deviceInfo.DisplayName = productDescription.Name;
                                deviceInfos.Add(deviceInfo);
                            }
                            continue;
                        }

                        DeviceInfo versionedDeviceInfo = new DeviceInfo();
                        versionedDeviceInfo.gtin = gtin;
                        versionedDeviceInfo.version = new DriverSoftwareVersion(productDescription.SoftwareVersion);

                        // The count covers every candidate under this key, unversioned ones
                        // included, and is recomputed on each pass. With two candidates, a name
                        // "X" with revision "B" is shown as "X (B)". With only one, the bare name
                        // is used.
                        if (productDescriptions.Where(x => x.CreateCandidate).Count() > 1)
                        {
                            versionedDeviceInfo.DisplayName = productDescription.Name + " (" + productDescription.ProductRevision + ")";
                        }
                        else
                        {
                            versionedDeviceInfo.DisplayName = productDescription.Name;
                        }
                        
                        deviceInfos.Add(versionedDeviceInfo);
                    }
                }
            }

            return deviceInfos;
        }
    }
}
