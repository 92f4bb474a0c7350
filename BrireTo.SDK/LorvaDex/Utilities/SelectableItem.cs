/*
 * A bindable list entry with an id, an integer value, a description and a selection flag. Each
 * setter goes through ReactiveUI's RaiseAndSetIfChanged, which stores the value and raises a
 * property-change notification only when the value differs from the current one, so assigning the
 * same value again fires nothing.
 */
using ReactiveUI;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class SelectableItem : ReactiveObject
    {
        private int _id;
        public int Id
        {
            get { return _id; }
            set { this.RaiseAndSetIfChanged(ref _id, value); }
        }

        private int _itemValue;
        public int ItemValue
        {
            get { return _itemValue; }
            set { this.RaiseAndSetIfChanged(ref _itemValue, value); }
        }

        private string _itemDescription;
        public string ItemDescription
        {
            get { return _itemDescription; }
            set { this.RaiseAndSetIfChanged(ref _itemDescription, value); }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set { this.RaiseAndSetIfChanged(ref _isSelected, value); }
        }
    }
}
