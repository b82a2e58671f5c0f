namespace Loura.Core.WPF.Controllers
{
    public class HearingLossIndexController
    {
    }
}
