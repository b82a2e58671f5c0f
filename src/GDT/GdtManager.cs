namespace GDT
{
    public class GdtManager
    {
    }
}
