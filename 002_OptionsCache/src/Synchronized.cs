using System;
using System.Threading;
using System.Xml.Serialization;


namespace OptionsCache
{
    public class Synchronized<T> : INamedField
    {
        private Object _lock;
        private T _value;

        public T Value
        {
            get
            {
                lock (_lock)
                {
                    return _value;
                }
            }
            set
            {
                lock (_lock)
                {
                    // Dirty is only set when the value actually changes; assigning the same value
                    // still clears Empty.
                    if (!Object.Equals(value, _value))
                    {
                        _value = value;
                        Dirty = true;
                    }
                    Empty = false;
                }
            }
        }

        [XmlIgnore]
        public Object ValueAsObject
        {
            get { return Value; }
            // Throws InvalidCastException if the object is not a T; null throws for value-type T.
            set { Value = (T)value; }
        }

        /// <summary>
        /// Nothing here resets Dirty; the owner clears it after handling a change.
        /// </summary>
        public Boolean Dirty { get; set; }

        public Boolean Empty { get; set; }

        public String FieldName { get; set; }

        public Synchronized()
        {
            // A private lock per instance unless a shared one is passed in the lock-taking
            // constructor.
            _lock = new Object();
            Dirty = false;
            Empty = true;
        }

        public Synchronized(String name)
            : this()
        {
            this.FieldName = name;
        }

        public Synchronized(String name, T value)
            : this(name)
        {
            // Goes through the setter, so constructing with a value leaves Empty false and Dirty
            // true unless the value equals default(T).
            this.Value = value;
        }

        /// <summary>
        /// Alternate constructor for when multiple & related synchronized values need to lock each other - this is accomplished by passing a lock object to the constructor for each field.
        /// </summary>
        /// <param name="name">The name of this field.</param>
        /// <param name="value">The field's initial value.</param>
        /// <param name="Lock">Some other Object on which to synchronize; needed for a multi-instance lock situation.</param>
        public Synchronized(String name, T value, Object Lock)
            : this(name, value)
        {
            // The initial value is set under the private lock before this shared lock replaces it.
            _lock = Lock;
        }

        public override string ToString()
        {
            if (Value == null)
                return String.Empty;
            return Value.ToString();
        }

        public override int GetHashCode()
        {
            // Equals compares references, so the hash is the instance's own and stays the same
            // whatever Value holds.
            return base.GetHashCode();
        }

    }
}
