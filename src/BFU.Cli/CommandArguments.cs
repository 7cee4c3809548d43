using System;
using System.Collections.Generic;
using System.Linq;


namespace BFU.Cli
{
    /// <summary>
    /// Class to hold command line arguments
    /// </summary>
    public class CommandArguments
    {
        #region Private fields

        private List<Argument> arguments;

        #endregion

        #region Private methods

        /// <summary>
        /// Searches for the given argument by parameter name
        /// </summary>
        /// <param name="parameter">Parameter name to search for</param>
        /// <returns>The argument item if found, or null</returns>
        private Argument Find(string parameter)
        {
            // Duplicate parameters are all kept, but the first one given wins because the search
            // stops at the first match.
            foreach (Argument arg in arguments)
            {
                // Names match without regard to case, using the current culture's rules.
                if (arg.Parameter.Equals(parameter, StringComparison.CurrentCultureIgnoreCase))
                    return arg;
            }
            return null;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Create new instance with command line arguments
        /// </summary>
        /// <param name="args">Params from Main() function</param>
        public CommandArguments(string[] args)
        {
            this.arguments = new List<Argument>();
            Argument arg;
            foreach (string p in args)
            {
                arg = new Argument();
                // Only the text between the first and second '=' becomes the value, so "a=b=c"
                // gives value "b".
                string[] cmdline = p.Split(new char[] { '=' });

                /// Ignore empty
                if (cmdline[0].Length == 0) continue;

                // Only one leading '-' or '/' is removed, so "--x" is stored as "-x".
                if (cmdline[0][0] == '-' || cmdline[0][0] == '/')
                {
                    cmdline[0] = cmdline[0].Substring(1);
                }
                /// Ignore empty
                if (cmdline[0].Length == 0) continue;

                arg.Parameter = cmdline[0].Trim();
                // "x=" stores an empty value, while a bare "x" stores null.
                if (cmdline.Length > 1)
                    arg.Value = cmdline[1].Trim();
                else
                    arg.Value = null;
                this.arguments.Add(arg);
            }
        }

        /// <summary>
        /// Returns true if argument is set
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public bool IsSet(string parameter)
        {
            return Find(parameter) != null;
        }

        /// <summary>
        /// Returns string for given argument or empty string if argument not found or not set
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public string Get(string parameter)
        {
            // Get returns "" for an absent flag too, so use IsSet to tell a missing flag from an
            // empty one.
            Argument arg = this.Find(parameter);
            if (arg != null)
            {
                return arg.Value ?? "";
            }
            return "";
        }

        #endregion

        #region Private class

        /// <summary>
        /// Private class to hold one parameter
        /// </summary>
        private class Argument
        {
            /// <summary>
            /// Parameter name
            /// </summary>
            public string Parameter;
            /// <summary>
            /// Parameter value; could be null.
            /// </summary>
            public string Value;
        }

        #endregion
    }
}
