namespace FileHandler
{
    public class FileManager
    {
    }
}
