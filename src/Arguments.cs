using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace AutoDriveSort
{
    /// <summary>
    /// Parses command-line words into name/value pairs, with lookup by name and a way to print the
    /// command line back.
    /// </summary>
    class Arguments
    {
        // Variables
        private StringDictionary _Parameters;
        private string[] _OriginalArgs;

        // Constructor
        public Arguments(string[] args)
        {
            this._OriginalArgs = args;
            this._Parameters = new StringDictionary();
            // Only one or two leading dashes, or a colon at the very end of a word that starts
            // with a dash, split a word. "-dir" gives {"", "dir"}, "--x:" gives {"", "x", ""}, and
            // "C:\Saves" and "C:" stay one part because they do not start with a dash.
            Regex Splitter = new Regex(@"^-{1,2}|(?<=^-.*):$",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);
            // Removes at most one quote at each end. The lazy group leaves the closing quote to
            // the optional match, so "'abc'" becomes abc.
            Regex Remover = new Regex(@"^['""]?(.*?)['""]?$",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);
            string Parameter = null;
            string[] Parts;

            // Valid parameters forms:
            // {-,/,--}param{ ,=,:}((",')value(",'))
            // Examples: 
            // -param1 value1 --param2 /param3:"Test-:-work" 
            //   /param4=happy -param5 '--=nice=--'
            foreach (string Txt in args)
            {
                // Look for new parameters (-,/ or -- and a :)
                Parts = Splitter.Split(Txt, 3);

                switch (Parts.Length)
                {
                    // Found a value (for the last parameter 
                    // found (space separator))
                    case 1:
                        // A bare word with no name waiting for it is dropped.
                        if (Parameter != null)
                        {
                            // The first value given for a name wins, and later repeats are
                            // ignored.
                            if (!this._Parameters.ContainsKey(Parameter))
                            {
                                Parts[0] =
                                    Remover.Replace(Parts[0], "$1");

                                this._Parameters.Add(Parameter, Parts[0]);
                            }
                            Parameter = null;
                        }
                        // else Error: no parameter waiting for a value (skipped)
                        break;

                    // Found just a parameter
                    case 2:
                        // The last parameter is still waiting. 
                        // With no value, set it to true.
                        if (Parameter != null)
                        {
                            // A name followed directly by another name becomes the flag value
                            // "true".
                            if (!this._Parameters.ContainsKey(Parameter))
                                this._Parameters.Add(Parameter, "true");
                        }
                        Parameter = Parts[1];
                        break;

                    // Parameter with enclosed value
                    case 3:
                        // The last parameter is still waiting. 
                        // With no value, set it to true.
                        if (Parameter != null)
                        {
                            if (!this._Parameters.ContainsKey(Parameter))
                                this._Parameters.Add(Parameter, "true");
                        }

                        Parameter = Parts[1];

                        // Remove possible enclosing characters (",')
                        if (!this._Parameters.ContainsKey(Parameter))
                        {
                            Parts[2] = Remover.Replace(Parts[2], "$1");
                            this._Parameters.Add(Parameter, Parts[2]);
                        }

                        Parameter = null;
                        break;
                }
            }
            // In case a parameter is still waiting
            if (Parameter != null)
            {
                // A name at the end of the arguments with nothing after it also becomes "true".
                if (!this._Parameters.ContainsKey(Parameter))
                    this._Parameters.Add(Parameter, "true");
            }
        }

        // Retrieve a parameter value if it exists 
        // (overriding C# indexer property)
        public string this[string param]
        {
            get
            {
                // StringDictionary keys ignore case, and an absent name returns null.
                return (this._Parameters[param]);
            }
        }

        public override string ToString()
        {
            string retval = "AutoDriveSort.exe";
            foreach (string arg in this._OriginalArgs)
            {
                // Words are joined with single spaces and are not quoted again.
                retval += " " + arg;
            }
            return retval;
        }
    }
}
