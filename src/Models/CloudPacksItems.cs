/*
 * Observable list of BraleViasItem that raises change notifications when items are added or
 * removed.
 */
using System.Collections.ObjectModel;

namespace PelreRel.Models
{
    public  class CloudPacksItems : ObservableCollection<BraleViasItem>
    {
    }
}
