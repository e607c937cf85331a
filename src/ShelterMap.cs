using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeatherOverhaul
{
     //A height picture of the squares around one point: for each, the height of the surface found
     //there and whether it is built. The picture is uploaded as a texture, and RoofDrips finds
     //the eaves around a player in it.
     internal sealed class ShelterMap : IDisposable
     {
          /// <summary>
          /// Both markers lie far outside any real height, and tests use &lt;= Open and &gt;=
          /// Unknown.
          /// </summary>
          internal const float Open = -10000f;   //no surface found below
          internal const float Unknown = 10000f;
          /// <summary>
          /// Must stay a power of two, because squares wrap into texels with &amp; (Side - 1). 128
          /// squares of 0.75 m span 96 m.
          /// </summary>
          private const int Side = 128;

          private static float SideMetres => 0.75f * Side;
          public static float HalfSide => SideMetres * 0.5f;

          private readonly float[] heights = new float[Side * Side];
          private readonly bool[] built = new bool[Side * Side];
          /// <summary>
          /// The world square each texel holds. Square (gx, gz) always sits at texel (gx mod Side,
          /// gz mod Side), so the window moves without copying.
          /// </summary>
          private readonly int[] cellX = new int[Side * Side], cellZ = new int[Side * Side];
          private readonly SupportField support;
          private readonly Texture2D texture;
          private bool dirty = true;
          private int cursor;

          public ShelterMap(int collisionMask, int builtMask = -1)
          {
               support = new SupportField(collisionMask, -1, float.MaxValue);
               if (builtMask != -1) support.BuiltMask = builtMask;

               for (int i = 0; i < heights.Length; i++) heights[i] = Unknown;
               //Out of range so the first pass treats every texel as new.
               for (int i = 0; i < cellX.Length; i++) cellX[i] = cellZ[i] = int.MinValue;
               // One height per texel. Repeat suits the wrapped layout, and Point keeps the
               // markers from blending into real heights.
               texture = new Texture2D(Side, Side, TextureFormat.RFloat, false, true)
               {
                    name = "WeatherOverhaul shelter map",
                    wrapMode = TextureWrapMode.Repeat,
                    filterMode = FilterMode.Point,
                    hideFlags = HideFlags.HideAndDontSave,
               };
          }

          public Texture Texture => texture;
          /// <summary>
          /// Metres to texture coordinates. For x = 100 m, 100/96 wraps to 0.042, which is texel 5,
          /// the same as floor(100/0.75) = 133 mod 128.
          /// </summary>
          public static float Scale => 1f / SideMetres;

          //Raycasts spent by the support field.
          public int Raycasts => support.Raycasts;

          //The caller knows where the surfaces changed, and the map asks those squares again.
          public void Changed(Bounds bounds) => support.Invalidate(bounds);

          //One that does not know where the surfaces moved, or a mod that adds them afterwards.
          public void ChangedEverywhere() => support.Invalidate();

          //Asks every square again.
          public void Remeasure() => support.Refresh();

          //centre for this frame, visits new squares by raycast; the picture writes once if it changed.
          public void Update(Vector3 center, int visits = 1536)
          {
               support.Begin(center);
               //The square the centre stands in.
               int cx = Mathf.FloorToInt(center.x / 0.75f), cz = Mathf.FloorToInt(center.z / 0.75f);
               // Texels are visited in turn from where the last frame stopped. At 1536 a frame all
               // 16384 take 11 frames, or more if the raycast cap ends the loop early.
               for (int n = 0; n < visits; n++)
               {
                    int g = cursor;
                    cursor = (cursor + 1) % heights.Length;
                    int i = g % Side, j = g / Side;
                    //The square this texel shows now: the nearest one whose remainder is i.
                    int gx = cx + ((i - cx + Side / 2) & (Side - 1)) - Side / 2;
                    int gz = cz + ((j - cz + Side / 2) & (Side - 1)) - Side / 2;
                    //The window has moved, so the texel takes up a square it may not have had.
                    if (cellX[g] != gx || cellZ[g] != gz)
                    {
                         cellX[g] = gx; cellZ[g] = gz;
                         // A texel taking a new square forgets the old height until that square is
                         // measured.
                         if (heights[g] != Unknown) { heights[g] = Unknown; dirty = true; }
                    }
                    if (!support.TryHeight(new Vector3((gx + 0.5f) * 0.75f, 0f, (gz + 0.5f) * 0.75f),
                         out float y, out bool roofed)) continue;  //unloaded: leave the empty alone
                    built[g] = roofed;
                    //No surface below reads as open ground.
                    if (float.IsNegativeInfinity(y)) y = Open;
                    if (heights[g] != y) { heights[g] = y; dirty = true; }
                    //Stop once the frame has spent its raycast budget.
                    if (support.Raycasts >= Side) break;
               }
               // The texture is written at most once a frame, and only when a height changed.
               if (!dirty) return;
               texture.SetPixelData(heights, 0);
               texture.Apply(false);
               dirty = false;
          }

          //Eaves around a point, nearest first, capped.
          internal struct Eave { public Vector3 Point, Out; public float Drop; }
          internal const float MaxDrop = 12f, MinDrop = 1.5f;

          public void Eaves(Vector3 centre, float radius, List<Eave> into, int max)
          {
               into.Clear();
               //Where the centre's square is, as in Update.
               int cx = Mathf.FloorToInt(centre.x / 0.75f), cz = Mathf.FloorToInt(centre.z / 0.75f);
               // Capped at 62 so that, with a neighbour one further, every square stays in the
               // window [cx-64, cx+63]. A radius of 24 gives r = 32.
               int r = Mathf.Min(Mathf.CeilToInt(radius / 0.75f), Side / 2 - 2);
               float r2 = radius * radius;
               for (int dz = -r; dz <= r; dz++)
               {
                    for (int dx = -r; dx <= r; dx++)
                    {
                         int gx = cx + dx, gz = cz + dz;
                         int i = gx & (Side - 1), j = gz & (Side - 1);
                         float here = heights[i + j * Side];
                         // Skipped are squares the texel does not hold yet and squares that are
                         // unbuilt, unmeasured or open.
                         if (cellX[i + j * Side] != gx || cellZ[i + j * Side] != gz || !built[i + j * Side]
                              || here >= Unknown || here <= Open) continue;

                         for (int k = 0; k < 4; k++)
                         {
                              int ox = k == 0 ? 1 : k == 1 ? -1 : 0;
                              int oz = k == 2 ? 1 : k == 3 ? -1 : 0;
                              int o = ((gx + ox) & (Side - 1)) + ((gz + oz) & (Side - 1)) * Side;
                              // A neighbour that is not measured yet makes no eave.
                              if (cellX[o] != gx + ox || cellZ[o] != gz + oz || heights[o] >= Unknown) continue;
                              //How far the neighbouring square lies below this one; open ground is
                              //the longest fall.
                              float drop = heights[o] <= Open ? MaxDrop : Mathf.Min(here - heights[o], MaxDrop);
                              if (drop < MinDrop) continue;  //a step beside a building
                              // The middle of the shared edge, at this square's height. Out points
                              // at the neighbour.
                              var p = new Vector3((gx + 0.5f + ox * 0.5f) * 0.75f, here, (gz + 0.5f + oz * 0.5f) * 0.75f);
                              var co = new Vector2(p.x - centre.x, p.z - centre.z);
                              // The radius is tested at the edge point, not at the square's
                              // centre.
                              if (co.sqrMagnitude > r2) continue;
                              into.Add(new Eave { Point = p, Out = new Vector3(ox, 0f, oz), Drop = drop });
                         }
                    }
               }

               // Sorted before trimming, so the cap keeps the nearest eaves.
               into.Sort((a, b) =>
               {
                    var pa = new Vector2(a.Point.x - centre.x, a.Point.z - centre.z);
                    var pb = new Vector2(b.Point.x - centre.x, b.Point.z - centre.z);
                    return pa.sqrMagnitude.CompareTo(pb.sqrMagnitude);
               });
               if (into.Count > max) into.RemoveRange(max, into.Count - max);
          }

          public void Dispose()
          {
               support.Dispose();
               if (!texture) return;
               if (Application.isPlaying) UnityEngine.Object.Destroy(texture);
               else UnityEngine.Object.DestroyImmediate(texture);
          }
     }
}
