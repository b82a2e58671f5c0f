namespace AppSettings
{
    public class AppSettingsManager
    {
    }
}
