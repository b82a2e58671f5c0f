namespace Database
{
    public class DatabaseManager
    {
    }
}
