using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace OptionsCache
{
    /// <summary>
    /// Utility for making a <i>POCO</i> structure whose fields can be programmatically added at runtime rather than only at compile time.
    /// </summary>
    public class DynamicRecord
    {
        /// <summary>
        /// Indexer for querying fields by name.
        /// </summary>
        /// <param name="fieldName">The name of the desired field.</param>
        /// <returns>The value of the field, as <i>INamed</i>.</returns>
        public virtual INamedField this[string fieldName] { get { lock (_fields) return (_fields[fieldName]); } }

        /// <summary>
        /// Every access to the dictionary locks on it; subclasses touching _fields directly must do
        /// the same.
        /// </summary>
        protected Dictionary<string, INamedField> _fields = new Dictionary<string, INamedField>();

        /// <summary>
        /// Removing an absent name is silently ignored.
        /// </summary>
        public virtual void RemoveField(string FieldName)
        {
            lock (_fields)
            {
                _fields.Remove(FieldName);
            }
        }

        public virtual Boolean HasField(string name)
        {
            lock ( _fields )
            {
                return _fields.ContainsKey(name);
            }
        }

        /// <summary>
        /// Throws ArgumentException if a field with the same FieldName already exists, and
        /// ArgumentNullException if FieldName is null.
        /// </summary>
        public virtual void AddField<T>(Synchronized<T> field)
        {
            lock (_fields)
            {
                _fields.Add(field.FieldName, field);
            }
        }

        public virtual List<string> GetFields()
        {
            lock (_fields)
            {
                // Copies the keys under the lock so the caller can enumerate the list while other
                // threads change fields.
                return (from k in _fields.Keys select k).ToList();
            }
        }

        /// <summary>
        /// Used internally to add <i>public</i> fields of the INamed type to the collection of fields for indexed access.
        /// </summary>
        /// <param name="type">The type of the class to inspect.</param>
        protected internal virtual void StorePublicFields(Type type)
        {
            // Reads only public instance fields, not properties; fields still null at this point
            // are skipped by the as-cast below.
            FieldInfo[] finfos = type.GetFields(BindingFlags.GetField | BindingFlags.Public | BindingFlags.Instance);
            INamedField namedField;
            foreach (var finfo in finfos)
            {
                // Reads the fields' current values, so it must run after they are set, from a
                // subclass constructor and again after a deserializer has replaced them; an entry
                // of the same name is replaced.
                namedField = finfo.GetValue(this) as INamedField;
                if (namedField != null)
                    lock (_fields) _fields[namedField.FieldName] = namedField;
            }

        }

    }
}
