/*
 * Holds one hub device parsed from its JSON: the identity fields, the capability list, and a JSON
 * object per capability with attributes such as the current value and the setable flag. parse
 * builds an instance from a device object, take merges a freshly parsed instance into a long-lived
 * one, and set writes a single value locally. The typed getters all read through valueOf. The
 * value dictionary is guarded by a private lock, and capability keys compare case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Represents a partial state of a homey device, thread-safe (internal locks.)
    /// 
    /// The network capture: State as of it came from Homey in an interpretated state, return by a parser.
    /// </summary>
    public partial class HomeyState
    {
        private string id = string.Empty;
        private string name = string.Empty;
        private string cls = string.Empty;
        private string zone = string.Empty;
        private string driverId = string.Empty;
        private bool available = true;
        private List<string> capabilities = new List<string>();
        /// <summary>
        /// Each entry is the raw JSON object of one capability, from which the getters read
        /// individual attributes.
        /// </summary>
        private Dictionary<string, JObject> capabilityValues = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        private readonly object sync = new object();

        public HomeyState()
        {
        }

        public string Id { get =>id; private set
            {
                id = value;
            } }
        public string Name { get =>name; private set
            {
                name = value;
            } }
        public string Class { get =>cls; private set
            {
                cls = value;
            } }
        public string Zone { get =>zone; private set
            {
                zone = value;
            } }


        public string DriverId { get =>driverId; private set
            {
                driverId = value;
            } }
        public bool Available { get =>available; private set
            {
                available = value;
            } }
        public List<string> Capabilities { get =>capabilities; private set
            {
                capabilities = value;
            } }


        public override string ToString()
        {
            return $"{Id} {Name} {Class}";
        }

        public static HomeyState parse(JObject o)
        {
            // Returns null for a missing object or a missing or empty id, so callers must handle a
            // null state.
            if (o == null) return null;

            string id = textOf(o[opHomeyDeviceId]);
            if (string.IsNullOrEmpty(id)) return null;

            string cls = textOf(o[opHomeyClsClass]);

            HomeyState state = new HomeyState()
            {
                Id = id,
                Name = textOf(o[opHomeyDeviceName]),
                Class = cls != string.Empty ? cls : textOf(o[opHomeyClsVirtualClass]),
                Zone = textOf(o[opHomeyDeviceZone]),
                DriverId = textOf(o[opHomeyDeviceDriver]),
                Available = o[opHomeyCapAvailable] == null || o[opHomeyCapAvailable].Type != JTokenType.Boolean || (bool)o[opHomeyCapAvailable]
            };

            if (o[opHomeyDeviceCapabilities] is JArray capabilities)
            {
                foreach (JToken token in capabilities)
                {
                    // Non-string entries are skipped, and duplicates are kept as listed.
                    if (token.Type != JTokenType.String) continue;

                    state.Capabilities.Add($"{token}");
                }
            }

            if (o[opHomeyDeviceValues] is JObject values)
            {
                foreach (var prop in values.Properties())
                {
                    // Only object-valued entries are stored. A later property whose name differs
                    // only in case replaces the earlier one.
                    if (prop.Value is JObject obj)
                    {
                        state.capabilityValues[prop.Name] = obj;
                    }
                }
            }

            return state;
        }

        /// <summary>
        /// String value from a JSON token.
        /// </summary>
        private static string textOf(JToken b)
        {
            if (b == null || b.Type == JTokenType.Null)
            {
                return string.Empty;
            }

            // Non-string tokens are rendered as compact JSON, so the number 5 becomes "5".
            return b.Type == JTokenType.String ? (string)b : b.ToString(Formatting.None);
        }

        /// <summary>
        /// Determines a capability exists.
        /// </summary>
        public bool has(string capability)
        {
            // This match is case-insensitive, unlike subs, whose StartsWith prefix match is
            // case-sensitive.
            return Capabilities.Contains(capability, StringComparer.OrdinalIgnoreCase);
        }

        public bool isClass(params string[] classes)
        {
            return classes.Contains(Class, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Subcapabilities of a capability.
        /// </summary>
        public List<string> subs(string capability)
        {
            return Capabilities.Where(c => c.StartsWith(capability + opHomeyNameSeparator)).ToList();
        }

        /// <summary>
        /// Sets a value.
        /// </summary>
        public void set(string capability, JToken value)
        {
            lock (sync)
            {
                if (!capabilityValues.TryGetValue(capability, out var obj))
                {
                    // Creates the attribute object when the capability had no values yet.
                    obj = new JObject();
                    capabilityValues[capability] = obj;
                }

                // A deep clone is stored so later edits to the caller's token do not reach the
                // state. A null value is stored as JSON null, which valueOf reports as absent.
                obj[opHomeyValue] = value == null ? new JValue((object)null) : value.DeepClone();
            }
        }

        public void take(HomeyState other)
        {
            if (other == null) return;

            lock (sync)
            {
                // An empty value set, empty capability list or empty name in other keeps the
                // current ones, while zone and availability are always overwritten. Id, Class and
                // DriverId are never changed here.
                if (other.capabilityValues.Count > 0)
                {
                    // Copies the dictionary itself, but the JObjects inside it are the same
                    // instances as in other.
                    capabilityValues = new Dictionary<string, JObject>(other.capabilityValues, StringComparer.OrdinalIgnoreCase);
                }

                if (other.Capabilities.Count > 0) Capabilities = other.Capabilities;

                if (other.Name != string.Empty) Name = other.Name;

                Zone = other.Zone;

                Available = other.Available;
            }
        }

        /// <summary>
        /// Gets a nested value from an attribute.
        /// </summary>
        /// <returns>null or the value.</returns>
        private JToken valueOf(string capability, string attribute)
        {
            lock (sync)
            {
                if (!capabilityValues.TryGetValue(capability, out var root))
                    return null;

                var t = root[attribute];

                // A JSON null is treated like a missing attribute.
                return (t == null || t.Type == JTokenType.Null) ? null : t;
            }
        }

        /// <summary>
        /// The current value of a boolean Capability.
        /// </summary>
        /// <returns>null or the value.</returns>
        public bool? getBool(string capability)
        {
            JToken t = valueOf(capability, opHomeyValue);
            if (t == null) return null;

            // A non-boolean token is lowercased and compared with opTrue and opFalse; any other
            // text yields null.
            if (t.Type == JTokenType.Boolean) return (bool)t;

            switch (t.ToString().ToLowerInvariant())
            {
                case opTrue:
                    return true;
                case opFalse:
                    return false;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The current value of a numeric Capability.
        /// </summary>
        /// <returns>null or the value.</returns>
        public double? getDouble(string capability, string name = "value")
        {
            // Only scalar JValues are read. Each is turned into invariant text and parsed, so 21.5
            // and "21.5" both give 21.5 and "1e3" gives 1000, while a boolean or "1,5" gives null.
            var t = valueOf(capability, name) is JValue token ? Convert.ToString(token.Value, CultureInfo.InvariantCulture) : null;

            return t != null && double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : (double?) null;
        }

        /// <summary>
        /// The value of a string Capability.
        /// </summary>
        /// <returns>null or the value.</returns>
        public string getString(string capability)
        {
            var t = valueOf(capability, opHomeyValue);
            // Non-string values come back as compact JSON text, so the number 3 becomes "3".
            return t != null ? (t.Type == JTokenType.String ? (string)t : t.ToString(Formatting.None)) : null;
        }

        /// <summary>
        /// Acquire/Fetch values for alarm, if the capability in question is of the corresponding type.
        /// </summary>
        /// <returns>key/value pairs.</returns>
        public List<KeyValuePair<string, string>> getValues(string capability)
        {
            var result = new List<KeyValuePair<string, string>>();
            // Expects an array under the opValues attribute; anything else yields an empty list.
            var tokens = valueOf(capability, opValues) as JArray;

            if (tokens == null)
                return result;

            foreach (var item in tokens)
            {
                string key = textOf(item[opHomeyDeviceId]);
                // Entries without an id are skipped.
                if (key == string.Empty) continue;
                var value = item[opTitle];
                // A title object contributes its opEn entry and a plain title its text; a missing
                // title gives an empty text.
                string val = value == null
                    ? string.Empty
                    : ((value.Type == JTokenType.Object) ? textOf(value[opEn]) : textOf(value));
                result.Add(new KeyValuePair<string, string>(key, val));
            }

            return result;
        }

        public bool isSetable(string capability)
        {
            JToken t = valueOf(capability, opSetable);
            // A capability is setable unless its flag is an explicit JSON false, so a missing
            // capability or flag counts as setable.
            return t == null || t.Type != JTokenType.Boolean || (bool)t;
        }
    }
    /* HomeyState */
}
