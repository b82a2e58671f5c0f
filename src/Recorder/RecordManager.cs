namespace Recorder
{
    public class RecordManager
    {
    }
}
