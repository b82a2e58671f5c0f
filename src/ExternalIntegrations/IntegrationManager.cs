namespace ExternalIntegrations
{
    public class IntegrationManager
    {
    }
}
