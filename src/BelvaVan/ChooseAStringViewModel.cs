/*
 * Keeps a list of code/name pairs for a picker screen and exposes a filtered, observable view of
 * it as FilteredList. Setting FilterString raises a change for FilteredList, whose getter rebuilds
 * the view from the source list. One displayed item can be hidden, and GetSelectedItem or
 * ClearHidden adds it back at the end of the view. _displayList, _hiddenvalue and _filterstring
 * are shared by all of these members.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace BelvaVan
{

    public class ChooseAStringViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event only when a handler is attached; the other members pass "FilteredList"
        /// so bindings re-read the filtered view.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public string ScreenTitle { get; set; }
        public string ItemLabel { get; set; }
        private List<CodeNamePair> _selectfromList;
        public List<CodeNamePair> SelectFromList
        {
            get { return _selectfromList; }
            set
            {
                _selectfromList = value;
            }
        }

        private string _filterstring;
        public string FilterString
        {
            get { return _filterstring; }
            // The change is raised for FilteredList, not FilterString, so bound views call the
            // getter, which rebuilds the list for the new filter.
            set { _filterstring = value; OnPropertyChanged("FilteredList"); }
        }

        private ObservableCollection<CodeNamePair> _displayList;
        public ObservableCollection<CodeNamePair> FilteredList
        {
            get
            {
                // With no filter, the view is rebuilt only when its count plus one for a hidden
                // item differs from the source count. For example, a source of 5 and a view of 4
                // with a hidden item gives 5 = 5, so the view is reused. On the first read the
                // view is empty, so 0 != 5 builds it.
                if (_filterstring == null || _filterstring.Length == 0)
                {
                    int sourcelistcount = _selectfromList.Count;
                    int filteredcollcount = _displayList.Count;
                    if (null != _hiddenvalue)
                    {
                        filteredcollcount++;
                    }
                    if (sourcelistcount != filteredcollcount)
                    {
                        generateDisplayList();
                    }

                    return _displayList;
                }
                else
                {
                    // Any non-empty filter rebuilds the view on every read.
                    generateDisplayList();
                    return _displayList;
                }
            }
        }

        private CodeNamePair _hiddenvalue; //we hide this value, and re-inset when we pick a new item, because otherwise we cannot return to the item when we go back to the list
        private CodeNamePair _selecteditem;

        public ChooseAStringViewModel(NameValueList selectlist)
        {
            _filterstring = "";
            // The source list is kept by reference.
            _selectfromList = selectlist.PairList;
            _displayList = new ObservableCollection<CodeNamePair>();
        }

        public void HideCode(string code)
        {
            // Only items in the current view are searched. A code that is filtered out or absent
            // leaves _hiddenvalue null, and no change is raised.
            _hiddenvalue = _displayList.FirstOrDefault(x => x.Code == code);
            if (null != _hiddenvalue)
            {
                _displayList.Remove(_hiddenvalue);
                OnPropertyChanged("FilteredList");
            }
        }

        public void SetSelectedItem(CodeNamePair cnp)
        { //set the selected value - we will return it when this window pops (store this when an item is selected before popping)
            _selecteditem = cnp;
        }

        public CodeNamePair GetSelectedItem()
        {
            // The hidden item goes back at the end of the view, and no change is raised here.
            if (null != _hiddenvalue)
                _displayList.Add(_hiddenvalue);
            _hiddenvalue = null;
            return _selecteditem;
        }

        public void ClearHidden()
        { //when user presses back button
            if (null != _hiddenvalue)
            {
                _displayList.Add(_hiddenvalue);
                _hiddenvalue = null;
                OnPropertyChanged("FilteredList");
            }
        }

        private void generateDisplayList()
        {
            // The same collection instance is cleared and refilled, so bound views keep their
            // reference.
            if (null != _displayList)
                _displayList.Clear();
            if (_selectfromList == null || _selectfromList.Count == 0)
                return;
            List<CodeNamePair> sorteddisplaylist;

            // With no filter the source order is kept. Otherwise, items whose DisplayName starts
            // with the filter, ignoring case in the current culture, are sorted by DisplayName.
            if (string.IsNullOrEmpty(_filterstring))
                sorteddisplaylist = _selectfromList;
            else
                sorteddisplaylist = _selectfromList
                .Where(cnp => cnp.DisplayName.StartsWith(_filterstring, StringComparison.CurrentCultureIgnoreCase))
                .OrderBy(cnp => cnp.DisplayName)
                .ToList();
            foreach (CodeNamePair cnp in sorteddisplaylist)
            {
                // The hidden item stays out until ClearHidden or GetSelectedItem puts it back.
                if (cnp != _hiddenvalue)
                    _displayList.Add(cnp);
            }
        }
    }
}
