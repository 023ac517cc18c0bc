using System.Collections.Generic;
using System.Reflection;

namespace driver_config_common.src
{
    /// <summary>
    /// Reads a public field or property of an object by its name.
    /// </summary>
    public class PropertyReflector
    {
        /// <summary>
        /// Throws KeyNotFoundException when source has no public field or property of that name.
        /// </summary>
        public object GetField(object source, string name)
        {
            FieldInfo field = source.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
            if (field != null)
            {
                return field.GetValue(source);
            }
            PropertyInfo property = source.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
            if (property != null)
            {
                return property.GetValue(source);
            }
            throw new KeyNotFoundException("No field '" + name + "' in " + source.GetType().Name);
        }
    }
}
