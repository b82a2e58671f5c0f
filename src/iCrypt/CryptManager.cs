namespace iCrypt
{
    public class CryptManager
    {
    }
}
