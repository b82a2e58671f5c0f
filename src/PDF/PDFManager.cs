namespace PDF
{
    public class PDFManager
    {
    }
}
