using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeatherOverhaul;

// Where fires are burning around the player, for the steam the rain makes
// over them. Instances are followed as they appear and vanish instead of
// being searched for, so no frame pays for a search of the whole world; the
// burning state is read where it is needed, because it changes on its own.
internal sealed class FireWatch : IDisposable
{
    // What the renderer can carry for the camera at once, and how far
    // either side of it is looked.
    internal const int Max = 6;
    /// <summary>
    /// This is compared squared against sqrMagnitude, so 30 becomes 900.
    /// </summary>
    internal const float Radius = 30f;
    // A fire counts only with the sky above it: under a roof the smoke
    // stays under that roof, so the steam over there would be wrong.
    internal const float SkyHeight = 10f;
    // How long a list of fires is believed: the lit state is looked at
    // then, and the nearest few follow, so a fire lit now or one put out
    // comes in within a second.
    internal const float ScanSeconds = 1f;
    // The game's own instance registration.
    private static readonly FieldInfo Instances =
        AccessTools.Field(typeof(ZNetScene), "m_instances");
    // Anything solid between a fire and the height above it is shelter.
    private static readonly int Mask = LayerMask.GetMask(
        "Default", "static_solid", "piece", "terrain");

    /// <summary>
    /// Unity's null check also matches fireplaces destroyed since they were added.
    /// </summary>
    private static readonly Predicate<Fireplace> Gone = f => f == null;

    private readonly Action<ZNetView> _added;
    private readonly List<Vector3> _flames = new(Max);
    private readonly HashSet<Fireplace> _known = [];
    private readonly List<(float sq, Vector3 pos)> _found = [];
    private ZNetScene _scene;
    /// <summary>
    /// Starting at MaxValue makes the first Tick scan at once. Clear uses the same value for the
    /// same purpose.
    /// </summary>
    private float _since = float.MaxValue;

    public FireWatch()
    {
        // The guarded delegate is kept so that Dispose can unsubscribe that exact instance.
        _added = PrecipitationPatches.Failure.Guard<ZNetView>(Added);
        WorldChanges.InstanceAdded += _added;
    }

    public IReadOnlyList<Vector3> Flames => _flames;

    private void Added(ZNetView view)
    {
        if (view != null && view.TryGetComponent(out Fireplace fireplace)) _known.Add(fireplace);
    }

    public void Tick(Vector3 camera, float dt)
    {
        _since += dt;
        if (_since < ScanSeconds) return;
        _since = 0f;
        var scene = ZNetScene.instance;
        // On a new scene, the set is rebuilt from the scene's registry, because views registered
        // before this watch or in the old scene were never added.
        if (scene != _scene)
        {
            _scene = scene;
            _known.Clear();
            if (scene != null)
            {
                // If the field is not found, only fires that appear later are known.
                var dict = Instances?.GetValue(scene) as Dictionary<ZDO, ZNetView>;
                if (dict != null) foreach (var view in dict.Values) Added(view);
            }
        }
        // Destroyed fireplaces are removed before they are touched.
        _known.RemoveWhere(Gone);
        _found.Clear();
        foreach (var fireplace in _known)
        {
            if (!fireplace.isActiveAndEnabled) continue;
            var position = fireplace.transform.position + Vector3.up * 0.5f;
            // Measured from the camera as it is now, so a fire behind the
            // player drops out and one ahead comes in.
            var distance = (position - camera).sqrMagnitude;
            if (distance > Radius * Radius) continue;
            var view = fireplace.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !fireplace.IsBurning()) continue;
            // Under a roof or a tree the smoke and the steam stay
            // overhead, and the flame is no candidate either way.
            if (Physics.Raycast(position + Vector3.up * 0.4f, Vector3.up,
                    SkyHeight, Mask, QueryTriggerInteraction.Ignore)) continue;
            _found.Add((distance, position));
        }
        // Nearest first, so only the closest Max fires survive the cut below.
        _found.Sort((a, b) => a.sq.CompareTo(b.sq));
        _flames.Clear();
        for (var i = 0; i < _found.Count && i < Max; i++) _flames.Add(_found[i].pos);
    }

    public void Clear()
    {
        _flames.Clear();
        _since = float.MaxValue;
    }

    public void Dispose()
    {
        WorldChanges.InstanceAdded -= _added;
        _known.Clear();
        _flames.Clear();
    }
}
