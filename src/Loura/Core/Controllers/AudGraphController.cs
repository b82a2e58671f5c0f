namespace Loura.Core.Controllers
{
    public class AudGraphController
    {
    }
}
