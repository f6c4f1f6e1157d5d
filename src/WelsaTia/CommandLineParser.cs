using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WelsaTia
{
    // Parses "/name value", "-name value", "--name value" and "/name:value" (or "=value"); names and aliases ignore case.
    internal sealed class CommandLineParser
    {
        private sealed class Option
        {
            public string Name, Description;
            public bool TakesValue, Mandatory;
            public string[] Aliases;
        }

        private readonly List<Option> options = new List<Option>();

        public void AddOption(string name, bool takesValue, bool mandatory, string description, params string[] aliases)
        {
            options.Add(new Option { Name = name, TakesValue = takesValue, Mandatory = mandatory, Description = description, Aliases = aliases ?? new string[0] });
        }

        private Option Find(string name)
        {
            return options.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase)
                || o.Aliases.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase)));
        }

        public CommandLineParseResult Parse(string[] args)
        {
            var result = new CommandLineParseResult();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (!(arg.StartsWith("/") || arg.StartsWith("-")))
                {
                    result.Errors.Add("Unexpected argument: " + arg);
                    continue;
                }
                string name = arg.TrimStart('/', '-');
                string value = null;
                int split = name.IndexOfAny(new[] { ':', '=' });
                if (split > 0)
                {
                    value = name.Substring(split + 1);
                    name = name.Substring(0, split);
                }
                Option option = Find(name);
                if (option == null)
                {
                    result.Errors.Add("Unknown option: " + arg);
                    continue;
                }
                if (option.TakesValue)
                {
                    if (value == null && i + 1 < args.Length)
                        value = args[++i];
                    if (value == null)
                    {
                        result.Errors.Add("Missing value for option: " + option.Name);
                        continue;
                    }
                }
                else
                {
                    value = "true";
                }
                result.Values[option.Name] = value;
            }
            foreach (Option option in options.Where(o => o.Mandatory && !result.Values.ContainsKey(o.Name)))
                result.Errors.Add("Missing mandatory option: " + option.Name);
            return result;
        }

        public string GetUsage(string programName)
        {
            var sb = new StringBuilder("Usage: " + programName + " [options]" + Environment.NewLine);
            foreach (Option o in options)
            {
                string names = string.Join(", ", new[] { o.Name }.Concat(o.Aliases).Select(n => "/" + n));
                if (o.TakesValue) names += " <value>";
                sb.AppendLine("  " + names.PadRight(36) + " " + o.Description + (o.Mandatory ? " (required)" : ""));
            }
            return sb.ToString();
        }
    }

    internal sealed class CommandLineParseResult
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public List<string> Errors { get; } = new List<string>();

        public bool Success => Errors.Count == 0;

        public int Valuecount => Values.Count;

        public bool Has(string name) => Values.ContainsKey(name);

        // the option's value, "true" for a switch that was given, null when absent
        public string GetValue(string name) => Values.TryGetValue(name, out string value) ? value : null;
    }
}
