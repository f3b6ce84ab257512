using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Modest.Modularity
{
    public interface IParameterObject : ICloneable
    {
        void Load(IParameterObject parameters);
    }

    /// <summary>
    /// The base of parameter objects: each property that changes calls OnPropertyChanged, where a
    /// subclass validates it and keeps its message through the indexer.
    /// </summary>
    public abstract class ParameterObject : IParameterObject, ISerializable
    {
        private readonly Dictionary<string, string> errors = new Dictionary<string, string>();

        protected ParameterObject() {}

        protected ParameterObject(ParameterObject other) {}

        protected ParameterObject(SerializationInfo information, StreamingContext context) {}

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context) {}

        public virtual void Load(IParameterObject parameters) {}

        public abstract object Clone();

        /// <summary>
        /// The error message of a property, or null while it is valid.
        /// </summary>
        public string this[string name]
        {
            get { return errors.TryGetValue(name, out var message) ? message : null; }
            set
            {
                if (value == null)
                    errors.Remove(name);
                else
                    errors[name] = value;
            }
        }

        /// <summary>
        /// The messages of all invalid properties; empty when all are valid.
        /// </summary>
        public string Error
        {
            get { return string.Join(Environment.NewLine, errors.Values); }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) {}

        public void SetValue(string name, object value)
        {
            GetType().GetProperty(name).SetValue(this, value);
        }
    }
}
