/*
 * Collects switch and value definitions by a caller-chosen id and registers each with a
 * Mono.Options OptionSet whose callback writes into one of two dictionaries; Parse fills them and
 * the Get/Is methods read them back. An id may be in only one dictionary, and both Add methods
 * check both. Add calls must come before Parse, because only registered options have callbacks.
 * After Parse, an unseen switch reads false and an unseen value reads null. Help prints the text
 * stored by InitCommandLineParser, then the option table Mono.Options builds from the prototypes.
 */
using System;
using System.Collections.Generic;
using Mono.Options;

namespace CommonUtils.OsCommandLine
{
    /// <summary>
    /// Parses and prints help with Mono.Options; the value of every added id is kept until read.
    /// </summary>
    public class CommandLineParser : CommandLineParserInterface
    {
        // ========== PRIVATE INSTANCE FIELDS ========== //
        private OptionSet m_options;
        /// <summary>
        /// Per switch id: false until Parse sees the switch, then whether Mono.Options passed a
        /// non-null value.
        /// </summary>
        private Dictionary<string, bool> m_switches;
        /// <summary>
        /// Per value id: null until its option is parsed, then the argument text; IsValueSet treats
        /// null as not set.
        /// </summary>
        private Dictionary<string, string> m_values;
        private string m_name;
        private string m_description;
        private string m_version;

        // ========== PUBLIC INSTANCE CONSTRUCTORS ========== //
        public CommandLineParser()
        {
            // All three collections exist from construction, so Add calls may come before
            // InitCommandLineParser.
            m_options = new OptionSet();
            m_switches = new Dictionary<string, bool>();
            m_values = new Dictionary<string, string>();
        }

        // ========== PUBLIC INSTANCE METHODS ========== //
        public void InitCommandLineParser(string name, string description, string version)
        {
            // Stored only for Help; no other method reads them.
            m_name = name;
            m_description = description;
            m_version = version;
        }

        public CommandLineParserReturnCode AddSwitch(string id, string prototype, string description)
        {
            // Checking both dictionaries keeps one id from naming both a switch and a value; on a
            // duplicate the OptionSet is left untouched.
            if (m_switches.ContainsKey(id) || m_values.ContainsKey(id))
            {
                return CommandLineParserReturnCode.ID_ALREADY_ADDED;
            }
            // Seeding false lets IsSwitchSet succeed with false for a switch that never appears in
            // args.
            m_switches[id] = false;
            // The lambda captures id, so during Parse each option writes only its own entry.
            m_options.Add(prototype, description, value => m_switches[id] = value != null);
            return CommandLineParserReturnCode.SUCCESS;
        }

        /// <summary>
        /// A value takes the next argument whole, so it may hold spaces.
        /// </summary>
        public CommandLineParserReturnCode AddValue(string id, string prototype, string description)
        {
            if (m_switches.ContainsKey(id) || m_values.ContainsKey(id))
            {
                return CommandLineParserReturnCode.ID_ALREADY_ADDED;
            }
            // Null means not set, which IsValueSet relies on.
            m_values[id] = null;
            // The trailing "=" makes Mono.Options require a value, e.g. "f|files" becomes
            // "f|files=", so "-f a.inf" stores "a.inf" under this id.
            m_options.Add(prototype + "=", description, value => m_values[id] = value);
            return CommandLineParserReturnCode.SUCCESS;
        }

        /// <summary>
        /// Fails on a value switch with no value, an unknown switch or a stray argument.
        /// </summary>
        public CommandLineParserReturnCode Parse(string[] args)
        {
            try
            {
                // Mono.Options returns the arguments it did not consume, e.g. "-x" in "-i -x", so
                // any leftover gives UNKNOWN_ARGUMENT; callbacks for earlier arguments have
                // already run by then.
                if (m_options.Parse(args).Count != 0)
                {
                    return CommandLineParserReturnCode.UNKNOWN_ARGUMENT;
                }
            }
            catch (OptionException)
            {
                // Thrown when a value option ends the list with no value, as in "-s cache -f".
                return CommandLineParserReturnCode.INVALID_VALUE;
            }
            return CommandLineParserReturnCode.SUCCESS;
        }

        public CommandLineParserReturnCode IsSwitchSet(string id, out bool isSet)
        {
            // On an unknown id TryGetValue leaves isSet false.
            if (!m_switches.TryGetValue(id, out isSet))
            {
                return CommandLineParserReturnCode.ID_NOT_ADDED;
            }
            return CommandLineParserReturnCode.SUCCESS;
        }

        public CommandLineParserReturnCode IsValueSet(string id, out bool isSet)
        {
            // Going through GetValue means an unknown id yields ID_NOT_ADDED with isSet false,
            // since value is null then.
            CommandLineParserReturnCode ret = GetValue(id, out string value);
            isSet = value != null;
            return ret;
        }

        public CommandLineParserReturnCode GetValue(string id, out string value)
        {
            // On an unknown id value comes back null, the same as an added but unset value; only
            // the return code tells them apart.
            if (!m_values.TryGetValue(id, out value))
            {
                return CommandLineParserReturnCode.ID_NOT_ADDED;
            }
            return CommandLineParserReturnCode.SUCCESS;
        }

        public void Help()
        {
            Console.WriteLine($"{m_name} {m_version}");
            Console.WriteLine(m_description);
            Console.WriteLine();
            // Writes one line per option with its names and description, e.g. "-f, --files=".
            m_options.WriteOptionDescriptions(Console.Out);
        }
    }
}
