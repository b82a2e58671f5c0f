namespace Webservice
{
    public class WebserviceManager
    {
    }
}
