namespace Hardware
{
    public class HardwareManager
    {
    }
}
