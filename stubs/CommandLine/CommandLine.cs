// Stand-in for the package CommandLineParser 1.9 (namespace CommandLine), which is not served here.
// It holds only what IniTools uses: OptionAttribute with Required and DefaultValue, and
// Parser.Default.ParseArguments(string[], object) returning bool.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace CommandLine
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OptionAttribute : Attribute
    {
        public OptionAttribute(char shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public char ShortName { get; }
        public string LongName { get; }
        public bool Required { get; set; }
        public object DefaultValue { get; set; }
    }

    public class Parser
    {
        public static Parser Default { get; } = new Parser();

        /// <summary>
        /// Sets every [Option] property of aOptions from aArgs: "-x value", "-xvalue", "--long value"
        /// and "--long=value"; a bool option is a switch. Tokens that are no option are skipped.
        /// Returns false for an unknown option, a value that does not convert, or a missing
        /// required option.
        /// </summary>
        public bool ParseArguments(string[] aArgs, object aOptions)
        {
            var options = aOptions.GetType().GetProperties()
                .Select(p => new { Property = p, Option = p.GetCustomAttribute<OptionAttribute>() })
                .Where(o => o.Option != null).ToList();
            var given = new HashSet<PropertyInfo>();

            try
            {
                foreach (var option in options.Where(o => o.Option.DefaultValue != null))
                    option.Property.SetValue(aOptions, Convert.ChangeType(option.Option.DefaultValue, option.Property.PropertyType, CultureInfo.InvariantCulture));

                for (int i = 0; i < aArgs.Length; i++)
                {
                    string token = aArgs[i];
                    string value = null;
                    Func<OptionAttribute, bool> matches;

                    if (token.StartsWith("--") && token.Length > 2)
                    {
                        string name = token.Substring(2);
                        int equalSign = name.IndexOf('=');
                        if (equalSign >= 0)
                        {
                            value = name.Substring(equalSign + 1);
                            name = name.Substring(0, equalSign);
                        }
                        matches = o => o.LongName == name;
                    }
                    else if (token.StartsWith("-") && token.Length > 1)
                    {
                        if (token.Length > 2)
                            value = token.Substring(2);
                        matches = o => o.ShortName == token[1];
                    }
                    else
                        continue;

                    var found = options.FirstOrDefault(o => matches(o.Option));
                    if (found == null)
                        return false;

                    if (found.Property.PropertyType == typeof(bool))
                    {
                        if (value != null)
                            return false;
                        value = bool.TrueString;
                    }
                    else if (value == null)
                    {
                        if (++i >= aArgs.Length)
                            return false;
                        value = aArgs[i];
                    }

                    found.Property.SetValue(aOptions, Convert.ChangeType(value, found.Property.PropertyType, CultureInfo.InvariantCulture));
                    given.Add(found.Property);
                }
            }
            catch (FormatException)
            {
                return false;
            }
            catch (OverflowException)
            {
                return false;
            }

            return options.All(o => !o.Option.Required || given.Contains(o.Property));
        }
    }
}
