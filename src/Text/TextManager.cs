namespace Text
{
    public class TextManager
    {
    }
}
