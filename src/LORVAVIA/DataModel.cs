/*
 * A data-bindable list of RSCommand objects, adding no behavior.
 */
using System.ComponentModel;

namespace LORVAVIA
{
    class DataModel : BindingList<RSCommand>
    {
        public DataModel()
        {
        }
    }
}
