/*
 * Wraps the raw command-line array in a list of argument objects that each know their own
 * position, so a caller can look up a flag by its exact text and then step forward to read the
 * values after it. Every argument shares the one list owned by the parser. Each argument's index
 * equals its position in args, which Next, Previous and Take rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WiFiDownloadWrapper
{
    class CommandArgumentParser
    {
        private List<CommandLineArgument> arguments;

        public static CommandArgumentParser Parse(string[] args)
        {
            return new CommandArgumentParser(args);
        }

        public CommandArgumentParser(string[] args)
        {
            // Parse command line args.
            arguments = new List<CommandLineArgument>();

            for (int i = 0; i < args.Length; i++)
            {
                // Each argument receives the shared list and its own index, and Next and Previous
                // read that list later, so they see all neighbours only once this loop has
                // finished.
                arguments.Add(new CommandLineArgument(arguments, i, args[i]));
            }
        }

        public CommandLineArgument Get(string argumentName)
        {
            // The comparison goes through the implicit string conversion, so it is an ordinal,
            // case-sensitive match on the whole token; the first match wins and null is returned
            // when none exists.
            return arguments.FirstOrDefault(p => p == argumentName);
        }

        public bool Has(string argumentName)
        {
            return arguments.Count(p => p == argumentName) > 0;
        }
    }

    public class CommandLineArgument
    {
        private List<CommandLineArgument> arguments;
        private int index;
        private string argumentText;

        public CommandLineArgument Next
        {
            get
            {
                if (index < arguments.Count - 1)
                {
                    return arguments[index + 1];
                }

                return null;
            }
        }

        public CommandLineArgument Previous
        {
            get
            {
                if (index > 0)
                {
                    return arguments[index - 1];
                }

                return null;
            }
        }

        internal CommandLineArgument(List<CommandLineArgument> args, int idx, string argument)
        {
            arguments = args;
            index = idx;
            argumentText = argument;
        }

        public CommandLineArgument Take()
        {
            return Next;
        }

        public IEnumerable<CommandLineArgument> Take(int count)
        {
            List<CommandLineArgument> arg = new List<CommandLineArgument>();
            // Walks forward from this argument and stops early at the end of the list: with args a
            // b c, Take(5) called on a yields b and c, and a count of zero or less yields nothing.
            CommandLineArgument cur = this;
            for (int i = 0; i < count; i++)
            {
                CommandLineArgument n = cur.Next;
                if (n == null)
                    break;

                arg.Add(n);
                cur = n;
            }

            return arg;
        }

        public static implicit operator string(CommandLineArgument argument)
        {
            return argument.argumentText;
        }

        public override string ToString()
        {
            return argumentText;
        }
    }
}
