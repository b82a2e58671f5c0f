namespace SharedGUI
{
    public class SharedGuiManager
    {
    }
}
