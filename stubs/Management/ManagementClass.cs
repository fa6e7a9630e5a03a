// Stand-in for WMI's registry provider, the class StdRegProv in root\default, used off Windows.
// The registry is one JSON file beside the executable, "registry.json", read on each call and
// written by CreateKey and SetStringValue: {"HIVE": {"KEY\\PATH": {"NAME": VALUE}}}, a hive by its
// number (hDefKey), a key by its backslash path, a value as a string (REG_SZ), a number (REG_DWORD)
// or an array of bytes (REG_BINARY). Key and value names are compared without case, as the registry
// does; a missing key or value gives a null output, as the provider does.
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace System.Management
{
    public class ManagementClass : IDisposable
    {
        /// <summary>
        /// Scope, path and options are ignored here, so every instance acts as the JSON-backed
        /// registry. The public ManagementClass binds to the WMI class the path names.
        /// </summary>
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
        }

        private static string RegistryFile
        {
            get { return Path.Combine(AppContext.BaseDirectory, "registry.json"); }
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // methodName is ignored and the object starts with no properties. The public class
            // returns the method's declared in-parameters.
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            JsonObject registry = File.Exists(RegistryFile) ? JsonNode.Parse(File.ReadAllText(RegistryFile)).AsObject() : new JsonObject();
            string hiveName = Convert.ToString(inParameters["hDefKey"], CultureInfo.InvariantCulture);
            JsonObject hive = registry[hiveName] as JsonObject;
            if (hive == null)
            {
                registry[hiveName] = hive = new JsonObject();
            }
            string path = ((string)inParameters["sSubKeyName"] ?? "").Trim('\\');
            JsonObject key = path.Length == 0 ? null : Find(hive, path) as JsonObject;
            string valueName = (string)inParameters["sValueName"];
            JsonNode value = key == null || valueName == null ? null : Find(key, valueName);
            // No ReturnValue is ever set, so reading it gives null here. The public StdRegProv
            // methods always return a uint32 ReturnValue in their out-parameters.
            ManagementBaseObject result = new ManagementBaseObject();
            switch (methodName)
            {
                case "EnumKey":
                    string prefix = path.Length == 0 ? "" : path + "\\";
                    string[] subKeys = hive.Select(x => x.Key).Where(x => x.Length > prefix.Length && x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && x.IndexOf('\\', prefix.Length) < 0).Select(x => x.Substring(prefix.Length)).ToArray();
                    result.Set("sNames", key == null && path.Length > 0 ? null : subKeys, CimType.String, true);
                    break;
                case "EnumValues":
                    result.Set("sNames", key == null ? null : key.Select(x => x.Key).ToArray(), CimType.String, true);
                    break;
                case "GetStringValue":
                    result.Set("sValue", value != null && value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : null, CimType.String, false);
                    break;
                case "GetDWORDValue":
                    result.Set("uValue", value != null && value.GetValueKind() == JsonValueKind.Number ? value.GetValue<uint>() : null, CimType.UInt32, false);
                    break;
                case "GetBinaryValue":
                    result.Set("uValue", value is JsonArray bytes ? bytes.Select(x => x.GetValue<byte>()).ToArray() : null, CimType.UInt8, true);
                    break;
                case "CreateKey":
                    string[] parts = path.Split('\\');
                    for (int i = 1; path.Length > 0 && i <= parts.Length; i++)
                    {
                        string ancestor = string.Join("\\", parts.Take(i));
                        if (Find(hive, ancestor) == null)
                        {
                            hive[ancestor] = new JsonObject();
                        }
                    }
                    Save(registry);
                    break;
                case "SetStringValue":
                    if (key != null && valueName != null)
                    {
                        key[key.Select(x => x.Key).FirstOrDefault(x => x.Equals(valueName, StringComparison.OrdinalIgnoreCase)) ?? valueName] = (string)inParameters["sValue"];
                        Save(registry);
                    }
                    break;
                default:
                    throw new NotSupportedException("StdRegProv has no method " + methodName + " here.");
            }
            return result;
        }

        private static JsonNode Find(JsonObject parent, string name)
        {
            return parent.FirstOrDefault(x => x.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
        }

        private static void Save(JsonObject registry)
        {
            File.WriteAllText(RegistryFile, registry.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }

        public void Dispose()
        {
        }
    }
}
