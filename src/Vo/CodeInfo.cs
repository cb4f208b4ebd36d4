/*
 * Plain data holder with five string properties, each a direct pass-through to its own private
 * field, with no validation.
 */
namespace EftUpdateAgent.Vo
{
    class CodeInfo
    {
        /// <summary>
        /// None of the fields has an initializer, so every property reads null until set.
        /// </summary>
        private string _code;

        public string Code
        {
            get { return _code; }
            set { _code = value; }
        }
        private string _name;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        private string _sx1;

        public string Sx1
        {
            get { return _sx1; }
            set { _sx1 = value; }
        }
        private string _sx2;

        public string Sx2
        {
            get { return _sx2; }
            set { _sx2 = value; }
        }
        private string _sjdm;

        public string Sjdm
        {
            get { return _sjdm; }
            set { _sjdm = value; }
        }
    }
}
