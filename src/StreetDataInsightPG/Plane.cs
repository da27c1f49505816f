/*
 * Holds a settable float array N and float D, without validation.
 */
namespace StreetDataInsight
{
    public class Plane
    {
        public float[] N   { get; set; }
        public float   D   { get; set; }
    }
}
