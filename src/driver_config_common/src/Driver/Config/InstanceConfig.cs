/*
 * Keeps one group instance's variables in a dictionary keyed by id. AsDictionary hands out that
 * live dictionary, so callers share the store. Text values become long or bool through
 * ParseLiteral unless the caller marks them native, and the typed getters convert through
 * Convert.ToInt64. SetValueWithVariableModRecursive spreads one change along the links a
 * ParameterLinkParser reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using driver_config_common.src.Driver.Parameters;

namespace driver_config_common.src.Driver.Config
{
    /// <summary>
    /// Variable store ("dynamic variables") that scripts read and write.
    /// </summary>
    public interface IDynamicVariables
    {
        object GetValue(string id, bool throw_if_nonimplemented = true);
        // isDynamicVariable false also accepts a literal (hex, decimal, true/false) as id
        object GetValueNoThrow(string id, bool isDynamicVariable);
        // isNative false parses a string value ("0x1F", "42", "true") into a number or bool
        void SetValue(string id, object value, bool isNative = false);
        void RemoveKey(string id);
    }

    /// <summary>
    /// Configuration (variable values) of one group instance.
    /// </summary>
    public interface IInstanceConfig : IDynamicVariables
    {
        Dictionary<string, dynamic> AsDictionary { get; }
        bool GetBoolValue(string id, bool throw_if_nonimplemented);
        long GetLongValue(string id, bool throw_if_nonimplemented);
        byte GetByteValue(string id);
        IEnumerable<KeyValuePair<string, object>> SetValueWithVariableModRecursive(ParameterLinkParser linkParser, string id, object value, bool isNative);
    }

    public class InstanceConfig : IInstanceConfig
    {
        private readonly Dictionary<string, dynamic> values;

        public InstanceConfig()
        {
            values = new Dictionary<string, dynamic>();
        }

        public InstanceConfig(Dictionary<string, dynamic> values)
        {
            // A null argument gives an empty store. A non-null dictionary is used as it is, not
            // copied, so the caller's dictionary and this object see the same changes.
            this.values = values ?? new Dictionary<string, dynamic>();
        }

        public Dictionary<string, dynamic> AsDictionary => values;

        public object GetValue(string id, bool throw_if_nonimplemented = true)
        {
            if (values.TryGetValue(id, out dynamic value))
            {
                return value;
            }
            // A missing id throws by default. With false it returns null, the same as an id that
            // stores null.
            if (throw_if_nonimplemented)
            {
                throw new KeyNotFoundException("No variable with id '" + id + "'");
            }
            return null;
        }

        public object GetValueNoThrow(string id, bool isDynamicVariable)
        {
            if (id == null)
            {
                return null;
            }
            if (!isDynamicVariable)
            {
                // A literal id is returned without a lookup, for example "0x1F" gives 31 and "7"
                // gives 7. A variable whose id parses as a literal can therefore not be read
                // through this path.
                object literal = ParseLiteral(id);
                if (literal != null)
                {
                    return literal;
                }
            }
            // An unknown id returns null instead of throwing.
            return GetValue(id, false);
        }

        public void SetValue(string id, object value, bool isNative = false)
        {
            // "0x10" is stored as long 16 and "abc" stays text. Values that are not strings are
            // stored unchanged.
            if (!isNative && value is string text)
            {
                value = ParseLiteral(text) ?? text;
            }
            // Overwrites an existing id or adds a new one.
            values[id] = value;
        }

        public void RemoveKey(string id)
        {
            // Removing an id that is not present has no effect.
            values.Remove(id);
        }

        public bool GetBoolValue(string id, bool throw_if_nonimplemented)
        {
            object value = GetValue(id, throw_if_nonimplemented);
            // A null value, or with throw_if_nonimplemented false a missing id, reads as false.
            if (value == null)
            {
                return false;
            }
            if (value is bool b)
            {
                return b;
            }
            // Any non-zero number reads as true. A text value is converted too: "1" gives true,
            // while "yes" throws FormatException.
            return Convert.ToInt64(value) != 0;
        }

        public long GetLongValue(string id, bool throw_if_nonimplemented)
        {
            object value = GetValue(id, throw_if_nonimplemented);
            if (value == null)
            {
                // A null value, or with throw_if_nonimplemented false a missing id, reads as 0.
                return 0;
            }
            return Convert.ToInt64(value);
        }

        public byte GetByteValue(string id)
        {
            long value = GetLongValue(id, true);
            // For example, 300 and -1 both throw, while 255 gives byte 255. A missing id throws
            // KeyNotFoundException.
            if (value < 0 || value > 255)
            {
                throw new OverflowException("Value of '" + id + "' is not a byte: " + value);
            }
            return (byte)value;
        }

        /// <summary>
        /// Sets id and then every variable linked to it, following the links further from each
        /// target. A variable is set once per call, so circular links end. Returns each variable
        /// set with its new value, id first.
        /// </summary>
        public IEnumerable<KeyValuePair<string, object>> SetValueWithVariableModRecursive(ParameterLinkParser linkParser, string id, object value, bool isNative)
        {
            var changed = new List<KeyValuePair<string, object>>();
            var visited = new HashSet<string>();
            var pending = new Queue<string>();

            // Only the first value may be parsed (isNative false). Targets then receive the stored
            // result as native, so "0x0A" sets id to 10 and each linked target to 10.
            SetValue(id, value, isNative);
            changed.Add(new KeyValuePair<string, object>(id, GetValue(id)));
            visited.Add(id);
            pending.Enqueue(id);

            // Breadth first, so direct targets are set before their own targets. With links a→b,
            // b→c and c→a, setting a sets b and then c, and the link back to a is skipped; the
            // result is a, b, c.
            while (pending.Count > 0)
            {
                string source = pending.Dequeue();
                object sourceValue = GetValue(source);
                foreach (string target in linkParser.GetTargets(source))
                {
                    // HashSet.Add returns false for an id already set in this call, the starting
                    // id included, so a loop never overwrites it.
                    if (!visited.Add(target))
                    {
                        continue;
                    }
                    SetValue(target, sourceValue, true);
                    changed.Add(new KeyValuePair<string, object>(target, sourceValue));
                    pending.Enqueue(target);
                }
            }
            return changed;
        }

        /// <summary>
        /// "0x.." hex, a decimal integer or true/false (any case); null for anything else.
        /// </summary>
        public static object ParseLiteral(string text)
        {
            // Only the lower-case "0x" prefix counts as hex. "0xFF" gives 255, while "0x" alone
            // and "0X1F" fall through, fail the decimal parse and give null.
            if (text.Length >= 3 && text.StartsWith("0x"))
            {
                if (long.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long hex))
                {
                    return hex;
                }
                return null;
            }
            // Invariant culture; leading and trailing spaces and a sign are allowed, so " -5 "
            // gives -5.
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number))
            {
                return number;
            }
            // "TRUE" and "True" both give true.
            if (text.ToLower() == "true")
            {
                return true;
            }
            if (text.ToLower() == "false")
            {
                return false;
            }
            return null;
        }
    }
}
