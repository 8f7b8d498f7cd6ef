using IxreNor.Common;

namespace IxreNor.ViewModels
{
    public partial class DashboardViewModel : BaseViewModel
    {
    }
}
