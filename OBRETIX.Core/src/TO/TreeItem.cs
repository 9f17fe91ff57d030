using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace OBRETIX.Core.TO
{
    /// <summary>
    /// A node of the menu tree below a sport: competition, event, race or market. A node whose
    /// only child is the "-100" placeholder loads its real children through Factory when it is
    /// first expanded.
    /// </summary>
    public class TreeItem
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

        private readonly Factory factory;
        private readonly string id;
        private readonly string title;
        private readonly string type;
        private readonly string eventTypeId;
        private readonly bool isLeaf;
        private readonly ObservableCollection<TreeItem> children;
        private int level;
        private bool isLocked;
        private bool isExpanded;
        private string countryFlag;

        public TreeItem(Factory factory, string id, string title, string type, string eventTypeId)
            : this(factory, id, title, false, type, eventTypeId)
        {
        }

        /// <summary>
        /// isLeaf marks a market node, which never loads children.
        /// </summary>
        public TreeItem(Factory factory, string id, string title, bool isLeaf, string type, string eventTypeId)
        {
            this.factory = factory;
            this.id = id;
            this.title = title;
            this.isLeaf = isLeaf;
            this.type = type;
            this.eventTypeId = eventTypeId;
            this.children = new ObservableCollection<TreeItem>();
        }

        public string Id
        {
            get { return this.id; }
        }

        public string Title
        {
            get { return this.title; }
        }

        public string Type
        {
            get { return this.type; }
        }

        public string EventTypeId
        {
            get { return this.eventTypeId; }
        }

        public ObservableCollection<TreeItem> Children
        {
            get { return this.children; }
        }

        public int Level
        {
            get { return this.level; }
            set
            {
                this.level = value;
                OnPropertyChanged("Level");
            }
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

        public string CountryFlag
        {
            get { return this.countryFlag; }
            set
            {
                this.countryFlag = value;
                OnPropertyChanged("CountryFlag");
            }
        }

        /// <summary>
        /// Expanding a node that still holds the placeholder loads its children: a race lists its
        /// markets, an event its catalogue markets, any other node its menu children.
        /// </summary>
        public bool IsExpanded
        {
            get { return this.isExpanded; }
            set
            {
                this.isExpanded = value;
                OnPropertyChanged("IsExpanded");
                if (value && !this.isLeaf && this.children.Count == 1 && this.children[0].Id == "-100")
                {
                    if (this.type == "RACE")
                    {
                        this.factory.GetMenuRaces(this).Forget();
                    }
                    else if (this.type == "EVENT")
                    {
                        this.factory.GetMenuMarkets(this).Forget();
                    }
                    else
                    {
                        this.factory.GetMenuItems(this).Forget();
                    }
                }
            }
        }

        public void AddByTitle(TreeItem item)
        {
            InsertByTitle(this.children, item);
        }

        /// <summary>
        /// Inserts before the first child whose title sorts after the new one (ordinal, ignoring
        /// case), so children stay in title order and equal titles keep their arrival order.
        /// </summary>
        internal static void InsertByTitle(ObservableCollection<TreeItem> list, TreeItem item)
        {
            int index = 0;
            while (index < list.Count && string.Compare(list[index].Title, item.Title, StringComparison.OrdinalIgnoreCase) <= 0)
            {
                index++;
            }
            list.Insert(index, item);
        }
    }
}
