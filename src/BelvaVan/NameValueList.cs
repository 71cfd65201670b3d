/*
 * Keeps an ordered list of code and display-name pairs behind Clear and Add; PairList hands out
 * that same live list rather than a copy.
 */
using System.Collections.Generic;

namespace BelvaVan
{
    public class CodeNamePair
    {
        public string Code { get; set; }
        public string DisplayName { get; set; }

        public CodeNamePair() { }
    }

    public class NameValueList
    {
        private List<CodeNamePair> _pairlist;

        /// <summary>
        /// Changes made through the returned list change this object's contents.
        /// </summary>
        public List<CodeNamePair> PairList
        {
            get { return _pairlist; }
        }

        public NameValueList()
        {
            _pairlist = new List<CodeNamePair>();
        }

        public void Clear()
        {
            _pairlist.Clear();
        }

        public void Add(CodeNamePair cnp)
        {
            _pairlist.Add(cnp);
        }
    }
}
