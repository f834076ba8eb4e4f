/*
 * An observable list of virtual ports for binding to a list view.
 */
using System.Collections.ObjectModel;

namespace VSPManager
{
    class LBItems : ObservableCollection<KVirtualPort> 
    {
        public LBItems() : base() { }
    }
}
