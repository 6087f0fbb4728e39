/*
 * Lists the five layout shapes a sensor arrangement can take.
 */
namespace Zennorio.F3DModel
{
    public enum SensorLayoutShape
    {
        Circle,
        Ellipse,
        Irregular,
        StickOnRunner,
        StickOnTube
    }
}
