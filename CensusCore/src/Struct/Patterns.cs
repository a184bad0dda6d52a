/*
 * A value type holding two strings, Pattern and PatternReplace, behind plain get and set
 * properties. Being a struct, it is copied on assignment, so changing a copy leaves the original
 * untouched; a default instance has both fields null.
 */
namespace CensusCore.Struct
{
    public struct Patterns
    {
        private string _Pattern;
        private string _PatternReplace;

        public string Pattern
        {
            get
            {
                return _Pattern;
            }
            set
            {
                _Pattern = value;
            }
        }

        public string PatternReplace
        {
            get
            {
                return _PatternReplace;
            }
            set
            {
                _PatternReplace = value;
            }

        }
    }
}
