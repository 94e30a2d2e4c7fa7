// Stand-in for the order-execution platform's property classes (not the real platform): plain
// observable values and collections, only the members the order manager calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace TradeStation.Domain.OX.Managed
{
    /// <summary>
    /// Takes the values another object of the same type has set, or goes back to those of a new one.
    /// </summary>
    internal interface ICopyable
    {
        void CopyFrom(object source);
        void Clear();
    }

    /// <summary>
    /// A value that may be unset; raises PropertyChanged "Value" when it changes.
    /// </summary>
    public class SimpleClassProperty<T> : INotifyPropertyChanged, ICopyable
    {
        private T _value;

        public SimpleClassProperty() { }

        public SimpleClassProperty(string name) { Name = name; }

        public SimpleClassProperty(string name, T value) : this(name) { Value = value; }

        public string Name { get; private set; }

        public bool HasValue { get; private set; }

        public T Value
        {
            get { return _value; }
            set
            {
                bool changed = !HasValue || !Equals(_value, value);
                _value = value;
                HasValue = true;
                if (changed) OnPropertyChanged();
            }
        }

        public void Reset()
        {
            _value = default(T);
            HasValue = false;
            OnPropertyChanged();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged()
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs("Value"));
        }

        public static implicit operator T(SimpleClassProperty<T> property)
        {
            return property.Value;
        }

        /// <summary>
        /// Takes the other's value when it has one; a price is copied, not shared.
        /// </summary>
        void ICopyable.CopyFrom(object source)
        {
            var other = (SimpleClassProperty<T>)source;
            if (!other.HasValue) return;
            var price = other.Value as Price;
            if (price == null) Value = other.Value;
            else if (price.HasValue) Value = (T)(object)new Price { Value = price.Value };
        }

        /// <summary>
        /// Unsets the value; a price property keeps an unset price, as a new record's does.
        /// </summary>
        void ICopyable.Clear()
        {
            if (_value is Price) Value = (T)(object)new Price();
            else Reset();
        }
    }

    /// <summary>
    /// A list of items, bindable through Value.
    /// </summary>
    public class CollectionProperty<T>
    {
        private readonly BindingList<T> _value = new BindingList<T>();

        public BindingList<T> Value { get { return _value; } }

        public T this[int index] { get { return _value[index]; } }
    }

    /// <summary>
    /// Items keyed by id. Add raises OnAddNew and PropertyChanged "Count"; Remove raises "Count".
    /// </summary>
    public class CollectionPropertyEx<T> : INotifyPropertyChanged
    {
        private readonly Dictionary<string, T> _value = new Dictionary<string, T>();

        public Dictionary<string, T> Value { get { return _value; } }

        public event AddingNewEventHandler OnAddNew;
        public event PropertyChangedEventHandler PropertyChanged;

        public void Add(string key, T item)
        {
            _value.Add(key, item);
            var handler = OnAddNew;
            if (handler != null) handler(this, new AddingNewEventArgs(item));
            OnCountChanged();
        }

        public void Remove(string key)
        {
            if (_value.Remove(key)) OnCountChanged();
        }

        private void OnCountChanged()
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs("Count"));
        }
    }

    /// <summary>
    /// Base of the platform's records: a change of any property value raises PropertyChanged with
    /// that property's name.
    /// </summary>
    public abstract class Record : INotifyPropertyChanged, ICopyable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected Record()
        {
            // Derived property initialisers have run before this constructor.
            foreach (PropertyInfo property in GetType().GetProperties())
            {
                var value = property.GetValue(this) as INotifyPropertyChanged;
                string name = property.Name;
                if (value != null) value.PropertyChanged += (s, e) => OnPropertyChanged(name);
            }
        }

        protected void OnPropertyChanged(string name)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Copies every value the source has set, nested records included.
        /// </summary>
        void ICopyable.CopyFrom(object source)
        {
            foreach (PropertyInfo property in GetType().GetProperties())
            {
                var to = property.GetValue(this) as ICopyable;
                if (to != null) to.CopyFrom(property.GetValue(source));
            }
        }

        /// <summary>
        /// Goes back to the values of a new record, nested records included.
        /// </summary>
        void ICopyable.Clear()
        {
            foreach (PropertyInfo property in GetType().GetProperties())
            {
                var value = property.GetValue(this) as ICopyable;
                if (value != null) value.Clear();
            }
        }
    }
}
