using System.ComponentModel;
using System.Reflection;

namespace LORVAVIA
{
    [DefaultMemberAttribute("Item")]
    class DataModel : BindingList<RSCommand>
    {
        public DataModel()
        {
        }
    }
}
