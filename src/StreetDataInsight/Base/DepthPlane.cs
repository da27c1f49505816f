/*
 * Plain property containers with no logic of their own: a header of size and count fields, planes
 * each holding an N array and a D value, a plane list paired with a byte index array, and a
 * flattened depth result.
 */
using System.Dynamic;
using System.Collections.Generic;

namespace StreetDataInsight
{
  public class Header
  {
    public byte HeaderSize { get; set; }
    public ushort NumberOfPlanes { get; set; }
    public ushort Width { get; set; }
    public ushort Height { get; set; }
    public byte Offset { get; set; }
  }

  public class DepthPlane
  {
    public float[] N { get; set; }
    public float D { get; set; }
  }

  public class PlanesData
  {
    public List<DepthPlane> Planes { get; set; }
    public byte[] Indices { get; set; }
  }

  public class DepthMapResult
  {
    public int Width { get; set; }
    public int Height { get; set; }
    public double[] DepthMap { get; set; } // Flattened depth map
  }
}
