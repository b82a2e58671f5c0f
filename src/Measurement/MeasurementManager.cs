namespace Measurement
{
    public class MeasurementManager
    {
    }
}
