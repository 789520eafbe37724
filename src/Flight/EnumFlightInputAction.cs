/*
 * Names the three flight input actions: ascend, descend and sprint.
 */
namespace LorriVel.Flight;

public enum EnumFlightInputAction
{
    Ascend,
    Descend,
    Sprint
}
