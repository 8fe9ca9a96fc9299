// Stand-in for the command-line parser's 1.9 API (namespaces CommandLine and CommandLine.Text),
// which is not served here. Only the members that Options and Program call are written.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace CommandLine
{
    /// <summary>
    /// Marks a property as an option: -x value or --long value; a bool property is a switch.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class OptionAttribute : Attribute
    {
        public OptionAttribute(char shortName)
        {
            ShortName = shortName;
        }

        public OptionAttribute(char shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public char ShortName { get; private set; }
        public string LongName { get; private set; }
        public object DefaultValue { get; set; }
        public bool Required { get; set; }
        public string HelpText { get; set; }
    }

    /// <summary>
    /// Marks the method that builds the usage text.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class HelpOptionAttribute : Attribute
    {
    }

    public class Parser
    {
        /// <summary>
        /// Parse errors of each options object, read back by HelpText.DefaultParsingErrorsHandler.
        /// </summary>
        internal static readonly ConditionalWeakTable<object, List<string>> Errors = new ConditionalWeakTable<object, List<string>>();

        internal static IEnumerable<KeyValuePair<PropertyInfo, OptionAttribute>> OptionsOf(object options)
        {
            foreach (PropertyInfo p in options.GetType().GetProperties())
            {
                OptionAttribute a = (OptionAttribute)Attribute.GetCustomAttribute(p, typeof(OptionAttribute));
                if (a != null)
                    yield return new KeyValuePair<PropertyInfo, OptionAttribute>(p, a);
            }
        }

        /// <summary>
        /// Sets the options' properties from args; an exception from a setter is passed on.
        /// </summary>
        public bool ParseArguments(string[] args, object options)
        {
            List<string> errors = Errors.GetOrCreateValue(options);
            errors.Clear();
            List<KeyValuePair<PropertyInfo, OptionAttribute>> all = OptionsOf(options).ToList();
            HashSet<PropertyInfo> given = new HashSet<PropertyInfo>();

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // Only an exact -x or --name token matches in this stub, and any other token
                // counts as an unknown option; the library also accepts forms such as --name=value
                // and -xvalue.
                KeyValuePair<PropertyInfo, OptionAttribute> option = all.FirstOrDefault(o =>
                    (arg.Length == 2 && arg[0] == '-' && arg[1] == o.Value.ShortName) ||
                    (o.Value.LongName != null && arg == "--" + o.Value.LongName));
                if (option.Key == null)
                {
                    errors.Add("Unknown option: " + arg);
                    continue;
                }

                object value = true;
                if (option.Key.PropertyType != typeof(bool))
                {
                    if (++i == args.Length)
                    {
                        errors.Add("Missing value for option: " + arg);
                        break;
                    }
                    try
                    {
                        // Convert.ChangeType cannot make an enum from a string, so an enum
                        // property makes this stub throw InvalidCastException out of
                        // ParseArguments, where the library parses enum values.
                        value = Convert.ChangeType(args[i], option.Key.PropertyType);
                    }
                    catch (FormatException)
                    {
                        errors.Add("Invalid value for option " + arg + ": " + args[i]);
                        continue;
                    }
                }
                Set(option.Key, options, value);
                given.Add(option.Key);
            }

            foreach (KeyValuePair<PropertyInfo, OptionAttribute> option in all.Where(o => !given.Contains(o.Key)))
            {
                if (option.Value.Required)
                    errors.Add("Required option missing: -" + option.Value.ShortName);
                else if (option.Value.DefaultValue != null)
                    Set(option.Key, options, Convert.ChangeType(option.Value.DefaultValue, option.Key.PropertyType));
            }

            return errors.Count == 0;
        }

        private static void Set(PropertyInfo property, object options, object value)
        {
            try
            {
                property.SetValue(options, value, null);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }
    }
}

namespace CommandLine.Text
{
    public class CopyrightInfo
    {
        private readonly string Author;
        private readonly int Year;

        public CopyrightInfo(string author, int year)
        {
            Author = author;
            Year = year;
        }

        public override string ToString()
        {
            return "Copyright (C) " + Year + " " + Author;
        }
    }

    public class HelpText
    {
        private readonly StringBuilder ErrorLines = new StringBuilder();
        private readonly StringBuilder OptionLines = new StringBuilder();

        public CopyrightInfo Copyright { get; set; }
        public bool AdditionalNewLineAfterOption { get; set; }
        public bool AddDashesToOption { get; set; }

        /// <summary>
        /// Lists every [Option] property of options with its names and help text.
        /// </summary>
        public void AddOptions(object options)
        {
            string dash = AddDashesToOption ? "-" : "";
            foreach (KeyValuePair<PropertyInfo, OptionAttribute> option in Parser.OptionsOf(options))
            {
                string names = dash + option.Value.ShortName;
                if (option.Value.LongName != null)
                    names += ", " + dash + dash + option.Value.LongName;
                OptionLines.AppendLine("  " + names.PadRight(16) + (option.Value.Required ? "Required. " : "") + option.Value.HelpText);
                if (AdditionalNewLineAfterOption)
                    OptionLines.AppendLine();
            }
        }

        /// <summary>
        /// Adds the errors of the last parse of options, if any.
        /// </summary>
        public static void DefaultParsingErrorsHandler(object options, HelpText current)
        {
            List<string> errors;
            if (Parser.Errors.TryGetValue(options, out errors) && errors.Count > 0)
            {
                current.ErrorLines.AppendLine("ERROR(S):");
                foreach (string error in errors)
                    current.ErrorLines.AppendLine("  " + error);
                current.ErrorLines.AppendLine();
            }
        }

        public override string ToString()
        {
            return (Copyright == null ? "" : Copyright + Environment.NewLine) + Environment.NewLine + ErrorLines + OptionLines;
        }
    }
}
