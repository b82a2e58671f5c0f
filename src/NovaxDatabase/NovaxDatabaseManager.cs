namespace NovaxDatabase
{
    public class NovaxDatabaseManager
    {
    }
}
