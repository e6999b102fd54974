/*
 * Holds one rule that tests a string against an expression by one of three methods, with a
 * destination and name carried alongside. Each setter stores its value and then raises
 * PropertyChanged, so bound views refresh after any edit. MatchFilter reads the current method and
 * expression on every call, so a change to either applies to the next match. The class is
 * serializable, but the event field is not, so attached listeners are not saved with the data.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;


namespace Filters
{
    [Serializable]
    public class Filter : INotifyPropertyChanged
    {
        // Mehtods available for matching
        public enum Method { Regex, StringContains, StringEquals }

        // Public constructor
        public Filter(Method filterMethod, string filterExpression, string destination, string name)
        {
            // Assignments go through the setters, so each raises a notice, but no handler can be
            // attached yet.
            FilterExpression = filterExpression;
            FilterMethod = filterMethod;
            Destination = destination;
            FilterName = name;
        }

        // Public properties
        public string Destination
        {
            get { return _destination; }
            set { _destination = value; OnPropertyChanged("Destination"); }
        }

        public string FilterExpression
        {
            get { return _filterExpression; }
            set { _filterExpression = value; OnPropertyChanged("FilterExpression"); }
        }

        public string FilterName
        {
            get { return _filterName; }
            set { _filterName = value; OnPropertyChanged("FilterName"); }
        }

        public Method FilterMethod
        {
            get { return _filterMethod; }
            // Notices for the property and for FilterMethodS, the string column a grid binds to.
            set { _filterMethod = value; OnPropertyChanged("FilterMethod"); OnPropertyChanged("FilterMethodS"); }
        }

        // Required to enable datagridview support for enumeration automatic binding
        public string FilterMethodS { get { return _filterMethod.ToString(); } }


        // Easy Filter matching function
        public bool MatchFilter(string str)
        {
            bool retVal = false;

            switch (FilterMethod)
            {
                case Method.Regex:
                    // The expression is a pattern matched case-insensitively anywhere in str, e.g.
                    // "^err" matches "Error log".
                    retVal = Regex.IsMatch(str, FilterExpression, RegexOptions.IgnoreCase);
                    break;

                case Method.StringContains:
                    // Splits on semicolons and pipes and drops empty pieces: "foo;;bar|baz" gives
                    // foo, bar and baz. Any piece found inside str, ignoring case, makes the
                    // result true.
                    string[] filterStringArray = FilterExpression.Split(new string[] { ";", "|" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string filterString in filterStringArray)
                    {
                        if (str.ToLower().Contains(filterString.ToLower()))
                        {
                            retVal = true; break;
                        }
                    }
                    break;

                case Method.StringEquals:
                    
                    // Use the semicolon to separate multiple filter expressions
                    string[] filterStringArray2 = FilterExpression.Split(new string[] { ";", "|" }, StringSplitOptions.RemoveEmptyEntries);
                    // The same split is used, but a piece must equal the whole string ignoring
                    // case: "a|B" matches "b" but not "ab".
                    foreach (string filterString in filterStringArray2)
                    {
                        if (str.ToLower().Equals(filterString.ToLower()))
                        {
                            retVal = true; break;
                        }
                    }
                    break;

                // An undefined enum value falls through here and matches nothing.
                default:
                    break;
            }

            return retVal;
        }



        // internal private variables
        Method _filterMethod;
        string _filterExpression;
        string _destination;
        string _filterName;


        // PropertyChangedEvent
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        // OnPropertyChanged helper method
        protected void OnPropertyChanged(string propertyName)
        {
            // The event is raised only when at least one handler is attached.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
