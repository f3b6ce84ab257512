using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Modest.Modularity
{
    /// <summary>
    /// The registry of components. A component is a class that declares its Guid with [Guid].
    /// </summary>
    public sealed class Components
    {
        private static readonly Components instance = new Components();
        private readonly Dictionary<Guid, object> components = new Dictionary<Guid, object>();

        public static Components Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Creates one instance of each component class in the plug-in file beside the program.
        /// An absent file is skipped.
        /// </summary>
        public void LoadPlugin(string file)
        {
            var path = Path.Combine(AppContext.BaseDirectory, file);
            if (!File.Exists(path))
                return;
            foreach (var type in Assembly.LoadFrom(path).GetTypes())
                if (type.IsDefined(typeof(GuidAttribute), false) && !components.ContainsKey(type.GUID))
                    components[type.GUID] = Activator.CreateInstance(type);
        }

        public object GetRequired(Guid componentId)
        {
            object component;
            if (!components.TryGetValue(componentId, out component))
                throw new MissingComponentException(componentId);
            return component;
        }

        public IEnumerable<T> GetAll<T>()
        {
            return components.Values.OfType<T>();
        }
    }

    public class MissingComponentException : Exception
    {
        private readonly Guid componentId;

        public MissingComponentException(Guid componentId)
            : base("Missing component " + componentId + ".")
        {
            this.componentId = componentId;
        }

        public Guid ComponentId
        {
            get { return componentId; }
        }
    }
}
