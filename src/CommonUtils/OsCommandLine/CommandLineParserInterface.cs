using System;

namespace CommonUtils.OsCommandLine
{
    public enum CommandLineParserReturnCode
    {
        SUCCESS = 0,
        ID_ALREADY_ADDED,
        ID_NOT_ADDED,
        INVALID_VALUE,
        UNKNOWN_ARGUMENT
    }

    /// <summary>
    /// Switches and values are added by id with a Getopt-style prototype such as "i|install",
    /// then the arguments are parsed once and read back by id.
    /// </summary>
    public interface CommandLineParserInterface
    {
        void InitCommandLineParser(string name, string description, string version);
        CommandLineParserReturnCode AddSwitch(string id, string prototype, string description);
        CommandLineParserReturnCode AddValue(string id, string prototype, string description);
        CommandLineParserReturnCode Parse(string[] args);
        CommandLineParserReturnCode IsSwitchSet(string id, out bool isSet);
        CommandLineParserReturnCode IsValueSet(string id, out bool isSet);
        CommandLineParserReturnCode GetValue(string id, out string value);
        void Help();
    }

    /// <summary>
    /// Thrown when a switch or value could not be added to the parser.
    /// </summary>
    public class AddParameterException : Exception
    {
        public AddParameterException(string id) : base($"Failed to add parameter \"{id}\"")
        {
        }
    }

    /// <summary>
    /// Thrown when a required argument is not on the command line.
    /// </summary>
    public class MissingArgumentException : Exception
    {
        public MissingArgumentException(string message) : base(message)
        {
        }
    }
}
