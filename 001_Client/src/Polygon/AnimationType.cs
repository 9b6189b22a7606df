/*
 * Two animation modes, Clipped and Blended.
 */
namespace Polygon
{
    public enum AnimationType
    {
        Clipped,
        Blended
    } 
}
