/*
 * Heads one sport's branch of the menu tree. It holds a fixed id and name, level 0, and a Children
 * collection grown through AddByTitle. IsLocked raises PropertyChanged on every set, even when
 * unchanged. SelectedPosition is a plain property.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace OBRETIX.Core.TO
{
    /// <summary>
    /// A sport at the top of the menu tree. Factory.GetMenuItems fills its Children and holds
    /// IsLocked while it does.
    /// </summary>
    public class EventTypeFavorite
        : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private readonly string id;
        private readonly string name;
        /// <summary>
        /// Readonly, so anything bound to Children keeps seeing the same collection however often
        /// it is refilled.
        /// </summary>
        private readonly ObservableCollection<TreeItem> children;
        private bool isLocked;

        public EventTypeFavorite(string id, string name)
        {
            this.id = id;
            this.name = name;
            this.children = new ObservableCollection<TreeItem>();
        }

        public string Id
        {
            get { return this.id; }
        }

        public string Name
        {
            get { return this.name; }
        }

        /// <summary>
        /// Raises no notification. A binding sees a new value here only when it reads the property
        /// again.
        /// </summary>
        public int SelectedPosition { get; set; }

        /// <summary>
        /// The sport is level 0; its first children are level 1.
        /// </summary>
        public int Level
        {
            get { return 0; }
        }

        public ObservableCollection<TreeItem> Children
        {
            get { return this.children; }
        }

        public bool IsLocked
        {
            get { return this.isLocked; }
            set
            {
                this.isLocked = value;
                OnPropertyChanged("IsLocked");
            }
        }

        public void AddByTitle(TreeItem item)
        {
            // Insertion goes through the shared TreeItem helper, so the order rule is the same
            // here as wherever else that helper is used.
            TreeItem.InsertByTitle(this.children, item);
        }
    }
}
