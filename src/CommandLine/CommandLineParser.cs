/*
 * Maps command-line arguments onto the properties marked with ParameterAttribute, and prints usage
 * text from the same attributes. The constructor collects the marked properties once. Parse walks
 * the arguments left to right and gathers raw values per property before assigning any, so a later
 * single-valued option overrides an earlier one. Positional arguments and options with
 * AllowMultipleValues are stored as arrays. Unknown options, missing values and failed conversions
 * all end in ParsingException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Modest.Modularity;

namespace Modest.CommandLine
{
    /// <summary>
    /// Sets the properties of a type that carry [Parameter] from command-line arguments.
    /// </summary>
    public sealed class CommandLineParser
    {
        private readonly Type type;
        private readonly PropertyInfo[] properties;

        public CommandLineParser(Type type)
        {
            this.type = type;
            properties = type.GetProperties().Where(property => property.IsDefined(typeof(ParameterAttribute))).ToArray();
        }

        public void Parse(object target, string[] args)
        {
            // Each marked property starts with an empty list. Properties still empty at the end
            // are not assigned, so the target keeps its defaults.
            var values = properties.ToDictionary(property => property, property => new List<object>());
            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                var property = FindProperty(arg);
                if (property == null)
                    throw new ParsingException("Unknown option \"" + arg + "\".");
                // A positional argument is kept as text. A bool option takes no value, and its
                // presence means true. Every other named option consumes the next argument, so for
                // "--seed 5" the index moves past "5".
                if (Attribute(property).Name == null)
                    values[property].Add(arg);
                else if (property.PropertyType == typeof(bool))
                    values[property].Add(true);
                else if (i + 1 == args.Length)
                    throw new ParsingException("Missing value for option " + arg + ".");
                else
                    values[property].Add(Convert(property, arg, args[++i]));
            }
            foreach (var pair in values.Where(pair => pair.Value.Count > 0))
            {
                var attribute = Attribute(pair.Key);
                // A single-valued option gets the last value given, so "--seed 1 --seed 2" sets 2.
                // The positional parameter and multi-valued options become an array of the
                // property's element type, so their property type must be an array.
                if (attribute.Name != null && !attribute.AllowMultipleValues)
                    pair.Key.SetValue(target, pair.Value.Last());
                else
                {
                    var array = Array.CreateInstance(pair.Key.PropertyType.GetElementType(), pair.Value.Count);
                    ((ICollection)pair.Value).CopyTo(array, 0);
                    pair.Key.SetValue(target, array);
                }
            }
        }

        public void PrintUsageInformation()
        {
            // The type must carry a DescriptionAttribute and must have a positional property,
            // otherwise these lines throw.
            var description = (DescriptionAttribute)System.Attribute.GetCustomAttribute(type, typeof(DescriptionAttribute));
            var positional = properties.First(property => Attribute(property).Name == null);
            Console.WriteLine(description.Description);
            Console.WriteLine();
            Console.WriteLine("Usage: {0} [options] <{1}>", CommandLineHelper.ExecutableName, Attribute(positional).Placeholder);
            // Only properties marked Browsable(false) are left out. Properties without the
            // attribute are listed.
            var browsable = properties.Where(property => property.GetCustomAttribute<BrowsableAttribute>()?.Browsable != false);
            // Options are grouped by Category. The group without a category sorts first, because
            // false orders before true, and it is headed "General:". OrderBy is stable, so the
            // other categories keep the order in which they first appear.
            foreach (var category in browsable.GroupBy(property => property.GetCustomAttribute<CategoryAttribute>()?.Category ?? "").OrderBy(group => group.Key != ""))
            {
                Console.WriteLine();
                Console.WriteLine(category.Key == "" ? "General:" : category.Key + ":");
                foreach (var property in category)
                {
                    var attribute = Attribute(property);
                    var name = attribute.Name == null ? "" : "--" + attribute.Name;
                    if (attribute.Placeholder != null)
                        name += " <" + attribute.Placeholder + ">";
                    Console.WriteLine("  {0,-5}{1,-36}{2}", attribute.Shortcut == null ? "" : "-" + attribute.Shortcut, name.Trim(), property.GetCustomAttribute<DescriptionAttribute>()?.Description);
                }
            }
        }

        private static ParameterAttribute Attribute(PropertyInfo property)
        {
            return property.GetCustomAttribute<ParameterAttribute>();
        }

        private PropertyInfo FindProperty(string arg)
        {
            // Long options match their exact name, with case. An unknown one gives null, which
            // becomes the unknown-option error.
            if (arg.StartsWith("--"))
                return properties.FirstOrDefault(property => "--" + Attribute(property).Name == arg);
            // A property without a shortcut never matches here, because "-" + null is "-" and this
            // branch needs more than one character. A lone "-" and any argument without a leading
            // dash fall through to the positional parameter.
            if (arg.StartsWith("-") && arg.Length > 1)
                return properties.FirstOrDefault(property => "-" + Attribute(property).Shortcut == arg);
            // This throws if the type has no positional property.
            return properties.First(property => Attribute(property).Name == null);
        }

        private static object Convert(PropertyInfo property, string option, string value)
        {
            // Array and nullable properties convert to their element or underlying type: an int?
            // property converts to int, and a FileInfo[] property converts each value to FileInfo.
            var valueType = property.PropertyType.IsArray ? property.PropertyType.GetElementType() : property.PropertyType;
            valueType = Nullable.GetUnderlyingType(valueType) ?? valueType;
            try
            {
                // An input-toolchain option accepts a registered toolchain's name in any case and
                // stores the Guid of that toolchain's class. Any other text must parse as a Guid.
                if (property.IsDefined(typeof(InputToolchainAttribute)))
                {
                    var toolchain = Components.Instance.GetAll<IInputToolchain>().FirstOrDefault(candidate => string.Equals(candidate.Name, value, StringComparison.OrdinalIgnoreCase));
                    return toolchain != null ? toolchain.GetType().GUID : Guid.Parse(value);
                }
                if (valueType == typeof(FileInfo))
                    return new FileInfo(value);
                if (valueType.IsEnum)
                    return Enum.Parse(valueType, Enum.GetNames(valueType).First(name => string.Equals(name, value, StringComparison.OrdinalIgnoreCase)));
                // The invariant culture reads "0.5" the same way whatever the system locale is.
                return System.Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                // Every conversion failure, whatever its cause, becomes one ParsingException that
                // names the option and the value.
                throw new ParsingException("Invalid value \"" + value + "\" for option " + option + ".");
            }
        }

        public sealed class ParsingException : Exception
        {
            public ParsingException(string message)
                : base(message) {}
        }
    }
}
