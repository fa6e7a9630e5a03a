/*
 * Reads and writes the Windows registry through the WMI StdRegProv class in the root\default
 * namespace instead of direct registry APIs. Every method builds its own impersonating connection,
 * binds StdRegProv, fills the input parameters of one provider method and invokes it. No state is
 * shared between calls, so they can be made in any order. Readers fall back to an empty list, null
 * or 0 when the scope does not connect or the returned value has an unexpected type. Exceptions
 * raised by WMI are not caught here and reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace SelbeRia.Helpers
{
    public static class RegWMIHelper
    {
        /// <summary>
        /// Lists the names of the direct subkeys of path under the hive given by root, using
        /// EnumKey; root is passed to the provider as hDefKey. An empty list comes back when the
        /// scope does not connect or when the provider returns no sNames array, for example for a
        /// key without subkeys.
        /// </summary>
        public static List<string> GetRegKeys(in uint root, string path)
        {
            List<string> list = new List<string>();
            ConnectionOptions connectionOptions = new ConnectionOptions();
            // The Impersonate level makes the provider access the registry under the caller's
            // identity rather than its own.
            connectionOptions.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope managementScope = new ManagementScope("root\\default", connectionOptions);
            // Connect is called explicitly so that IsConnected can be tested below; a failure it
            // throws is not handled in this method.
            managementScope.Connect();
            if (managementScope.IsConnected)
            {
                ManagementPath managementPath = new ManagementPath("StdRegProv");
                using (ManagementClass managementClass = new ManagementClass(managementScope, managementPath, null))
                {
                    using (ManagementBaseObject methodParameters = managementClass.GetMethodParameters("EnumKey"))
                    {
                        // Assigning through the indexer sets the same input properties that
                        // SetPropertyValue sets in the other methods.
                        methodParameters["hDefKey"] = root;
                        methodParameters["sSubKeyName"] = path;
                        using (ManagementBaseObject methodBaseObject = managementClass.InvokeMethod("EnumKey", methodParameters, null))
                        {
                            // The as cast yields null instead of throwing when sNames is absent or
                            // is not a string array; the check below turns that into an empty
                            // result.
                            string[] array = methodBaseObject.Properties["sNames"].Value as string[];
                            if (array != null)
                            {
                                foreach (string item in array)
                                {
                                    list.Add(item);
                                }
                            }
                            return list;
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the string data of valueName in the key at path, using GetStringValue. It
        /// returns null when the scope does not connect, when the value is missing, or when sValue
        /// is not a CIM string.
        /// </summary>
        public static string GetRegStringValue(uint root, string path, string valueName)
        {
            string result = null;
            ConnectionOptions connectionOptions = new ConnectionOptions();
            connectionOptions.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope managementScope = new ManagementScope("root\\default", connectionOptions);
            managementScope.Connect();
            if (managementScope.IsConnected)
            {
                ManagementPath managementPath = new ManagementPath("StdRegProv");
                using (ManagementClass managementClass = new ManagementClass(managementScope, managementPath, null))
                {
                    using (ManagementBaseObject methodParameters = managementClass.GetMethodParameters("GetStringValue"))
                    {
                        methodParameters.SetPropertyValue("hDefKey", root);
                        methodParameters.SetPropertyValue("sSubKeyName", path);
                        methodParameters.SetPropertyValue("sValueName", valueName);
                        using (ManagementBaseObject methodBaseObject = managementClass.InvokeMethod("GetStringValue", methodParameters, null))
                        {
                            // The type test keeps values of other kinds from being returned as
                            // text. A missing value gives a null sValue, so result stays null.
                            if (methodBaseObject != null && methodBaseObject.Properties["sValue"].Value != null && methodBaseObject.Properties["sValue"].Type == CimType.String)
                            {
                                result = (methodBaseObject.Properties["sValue"].Value as string);
                            }
                            return result;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Creates keyPath under the hive given by root with the provider's CreateKey method.
        /// </summary>
        public static void CreateRegKey(uint root, string keyPath)
        {
            ConnectionOptions connectionOptions = new ConnectionOptions();
            connectionOptions.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope managementScope = new ManagementScope("root\\default", connectionOptions);
            managementScope.Connect();
            if (managementScope.IsConnected)
            {
                ManagementPath managementPath = new ManagementPath("StdRegProv");
                using (ManagementClass managementClass = new ManagementClass(managementScope, managementPath, null))
                {
                    using (ManagementBaseObject methodParameters = managementClass.GetMethodParameters("CreateKey"))
                    {
                        methodParameters.SetPropertyValue("hDefKey", root);
                        methodParameters.SetPropertyValue("sSubKeyName", keyPath);
                        // The output object is only disposed and its ReturnValue is never read, so
                        // the method returns normally whatever status the provider reported.
                        using (managementClass.InvokeMethod("CreateKey", methodParameters, null))
                        {
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes value as the string data of valueName in the key at path, using SetStringValue.
        /// As in CreateRegKey, the provider's return status is not read, so a rejected write looks
        /// the same to the caller as a successful one.
        /// </summary>
        public static void SetRegStringValue(uint root, string path, string valueName, string value)
        {
            ConnectionOptions connectionOptions = new ConnectionOptions();
            connectionOptions.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope managementScope = new ManagementScope("root\\default", connectionOptions);
            managementScope.Connect();
            if (managementScope.IsConnected)
            {
                ManagementPath managementPath = new ManagementPath("StdRegProv");
                using (ManagementClass managementClass = new ManagementClass(managementScope, managementPath, null))
                {
                    using (ManagementBaseObject methodParameters = managementClass.GetMethodParameters("SetStringValue"))
                    {
                        methodParameters.SetPropertyValue("hDefKey", root);
                        methodParameters.SetPropertyValue("sSubKeyName", path);
                        methodParameters.SetPropertyValue("sValueName", valueName);
                        methodParameters.SetPropertyValue("sValue", value);
                        using (managementClass.InvokeMethod("SetStringValue", methodParameters, null))
                        {
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads a DWORD through GetDWORDValue and widens it to long. It returns 0 when the scope
        /// does not connect, when the value is missing, or when uValue is not UInt32. A stored 0
        /// and an absent value therefore give the same result.
        /// </summary>
        public static long GetRegLongValue(uint root, string path, string valueName)
        {
            long result = 0L;
            ConnectionOptions connectionOptions = new ConnectionOptions();
            connectionOptions.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope managementScope = new ManagementScope("root\\default", connectionOptions);
            managementScope.Connect();
            if (managementScope.IsConnected)
            {
                ManagementPath managementPath = new ManagementPath("StdRegProv");
                using (ManagementClass managementClass = new ManagementClass(managementScope, managementPath, null))
                {
                    using (ManagementBaseObject methodParameters = managementClass.GetMethodParameters("GetDWORDValue"))
                    {
                        methodParameters.SetPropertyValue("hDefKey", root);
                        methodParameters.SetPropertyValue("sSubKeyName", path);
                        methodParameters.SetPropertyValue("sValueName", valueName);
                        using (ManagementBaseObject methodBaseObject = managementClass.InvokeMethod("GetDWORDValue", methodParameters, null))
                        {
                            if (methodBaseObject != null && methodBaseObject.Properties["uValue"].Value != null && methodBaseObject.Properties["uValue"].Type == CimType.UInt32)
                            {
                                // The boxed value is a UInt32, so it must be unboxed to uint
                                // before widening. The widening keeps large values positive:
                                // 4294967295 stays 4294967295 instead of becoming -1.
                                result = (long)(uint)methodBaseObject.Properties["uValue"].Value;
                            }
                            return result;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reads binary data through GetBinaryValue. The result is null unless uValue is a non-null
        /// array of UInt8.
        /// </summary>
        public static byte[] GetRegBytesValue(uint root, string path, string valueName)
        {
            byte[] result = null;
            ConnectionOptions connectionOptions = new ConnectionOptions();
            connectionOptions.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope managementScope = new ManagementScope("root\\default", connectionOptions);
            managementScope.Connect();
            if (managementScope.IsConnected)
            {
                ManagementPath managementPath = new ManagementPath("StdRegProv");
                using (ManagementClass managementClass = new ManagementClass(managementScope, managementPath, null))
                {
                    using (ManagementBaseObject methodParameters = managementClass.GetMethodParameters("GetBinaryValue"))
                    {
                        methodParameters.SetPropertyValue("hDefKey", root);
                        methodParameters.SetPropertyValue("sSubKeyName", path);
                        methodParameters.SetPropertyValue("sValueName", valueName);
                        using (ManagementBaseObject methodBaseObject = managementClass.InvokeMethod("GetBinaryValue", methodParameters, null))
                        {
                            // Checking IsArray together with CimType.UInt8 makes the byte[] cast
                            // below match the boxed value.
                            if (methodBaseObject != null && methodBaseObject.Properties["uValue"].Value != null && methodBaseObject.Properties["uValue"].IsArray && methodBaseObject.Properties["uValue"].Type == CimType.UInt8)
                            {
                                result = (byte[])methodBaseObject.Properties["uValue"].Value;
                            }
                            return result;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Lists the names of the values in keyPath using EnumValues. An empty key or a missing
        /// sNames array gives an empty list.
        /// </summary>
        public static List<string> GetRegKeyValueNames(uint root, string keyPath)
        {
            List<string> list = new List<string>();
            ConnectionOptions connectionOptions = new ConnectionOptions();
            connectionOptions.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope managementScope = new ManagementScope("root\\default", connectionOptions);
            managementScope.Connect();
            if (managementScope.IsConnected)
            {
                ManagementPath managementPath = new ManagementPath("StdRegProv");
                using (ManagementClass managementClass = new ManagementClass(managementScope, managementPath, null))
                {
                    using (ManagementBaseObject methodParameters = managementClass.GetMethodParameters("EnumValues"))
                    {
                        methodParameters.SetPropertyValue("hDefKey", root);
                        methodParameters.SetPropertyValue("sSubKeyName", keyPath);
                        using (ManagementBaseObject methodBaseObject = managementClass.InvokeMethod("EnumValues", methodParameters, null))
                        {
                            string[] array = methodBaseObject.Properties["sNames"].Value as string[];
                            // The Length check only skips the loop for an empty array, so the
                            // result is an empty list in either case.
                            if (methodBaseObject != null && methodBaseObject.Properties["sNames"].IsArray && methodBaseObject.Properties["sNames"].Value != null && array != null && array.Length != 0)
                            {
                                foreach (string item in array)
                                {
                                    list.Add(item);
                                }
                            }
                            return list;
                        }
                    }
                }
            }
            return list;
        }
    }
}
