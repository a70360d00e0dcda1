using System;
using System.Collections.Generic;
using System.Linq;

namespace Lordalix.Config
{
    /// <summary>
    /// A string setting, given on the command line as -parameter=value. Its value stays null
    /// until it is given. Every item that the program declares has a value, so no switch form is
    /// parsed.
    /// </summary>
    public class ConfigItem
    {
        public ConfigItem(string name, string parameter, string description, bool required, bool hasValue)
        {
            Name = name;
            Parameter = parameter;
            Description = description;
            Required = required;
        }

        public string Name { get; }
        public string Parameter { get; }
        public string Description { get; }
        public bool Required { get; }

        public object Value { get; set; }

        /// <summary>
        /// Returns false when the text is no valid value for this item, leaving the value as it was.
        /// </summary>
        public virtual bool TrySetValue(string text)
        {
            Value = text;
            return true;
        }
    }

    /// <summary>
    /// An int setting, holding its default until it is given. The value is boxed, so callers cast
    /// it back with (int).
    /// </summary>
    public class ConfigItemInteger : ConfigItem
    {
        public ConfigItemInteger(string name, string parameter, string description, int defaultValue)
            : base(name, parameter, description, false, true)
        {
            Value = defaultValue;
        }

        public override bool TrySetValue(string text)
        {
            int value;
            if (!int.TryParse(text, out value))
            {
                return false;
            }

            Value = value;
            return true;
        }
    }

    /// <summary>
    /// The one configuration of the run: the items that the program declares, filled from the
    /// command line, and the credentials that the monitoring server hands on in the environment.
    /// </summary>
    public class Config
    {
        public static Config Instance { get; } = new Config();

        public List<ConfigItem> Items { get; } = new List<ConfigItem>();

        /// <summary>
        /// The value of the item with this name: the string (null when not given) or the boxed int.
        /// </summary>
        public object this[string name]
        {
            get { return Items.Single(item => item.Name == name).Value; }
            set { Items.Single(item => item.Name == name).Value = value; }
        }

        // The monitoring server sets these when the device's Windows credentials are passed to the
        // sensor as environment values.
        public string WindowsUser
        {
            get { return Environment.GetEnvironmentVariable("prtg_windowsuser"); }
        }

        public string WindowsDomain
        {
            get { return Environment.GetEnvironmentVariable("prtg_windowsdomain"); }
        }

        public string WindowsPassword
        {
            get { return Environment.GetEnvironmentVariable("prtg_windowspassword"); }
        }

        /// <summary>
        /// Fills the items from arguments of the form -parameter=value, split at the first '='.
        /// Returns false with a message naming the parameter at the first one that is unknown,
        /// malformed or missing.
        /// </summary>
        public bool parseArguments(string[] args, out string error)
        {
            foreach (var arg in args)
            {
                var separator = arg.IndexOf('=');
                var parameter = separator < 0 ? arg : arg.Substring(0, separator);
                var item = Items.FirstOrDefault(candidate => "-" + candidate.Parameter == parameter);
                if (item == null)
                {
                    error = $"Unknown parameter: {parameter}";
                    return false;
                }

                if (separator < 0)
                {
                    error = $"Parameter {parameter} must be given as {parameter}=value";
                    return false;
                }

                var value = arg.Substring(separator + 1);
                if (!item.TrySetValue(value))
                {
                    error = $"Parameter {parameter} must be an integer: {value}";
                    return false;
                }
            }

            var missing = Items.FirstOrDefault(item => item.Required && item.Value == null);
            if (missing != null)
            {
                error = $"Missing required parameter: -{missing.Parameter}";
                return false;
            }

            error = null;
            return true;
        }
    }
}
