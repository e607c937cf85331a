using System.Collections.Generic;
using UnityEngine;

namespace WeatherOverhaul;

/// Characters, ships and carts near the eye move every frame, so the shelter map's one-off pass
/// never sees them; the wet pass draws the renderers gathered here.
internal sealed class Movers
{
	/// <summary>
	/// Only what is within this distance of the eye counts; it is compared squared against
	/// character positions.
	/// </summary>
	private const float Radius = 50f;
	private const float RefreshSeconds = 0.25f;

	/// One drawable renderer of a mobile structure, with the submeshes worth drawing.
	internal struct Part
	{
		public Renderer Renderer;
		public int Submeshes;
	}

	private readonly List<Part> _parts = new List<Part>();
	private readonly List<Renderer> _found = new List<Renderer>();
	private readonly HashSet<Transform> _roots = new HashSet<Transform>();
	private readonly Collider[] _hits = new Collider[128];
	private readonly int _vehicles = LayerMask.GetMask("vehicle");
	private float _next;

	public List<Part> Parts => _parts;

	public void Update(Vector3 eye)
	{
		// Gathering runs at most four times a second of unscaled time; between runs the wet pass
		// draws the last list, so renderers destroyed meanwhile stay in it and are skipped there.
		if (Time.unscaledTime < _next) return;
		_next = Time.unscaledTime + RefreshSeconds;
		_parts.Clear();
		_roots.Clear();
		foreach (Character c in Character.GetAllCharacters())
		{
			if (c != null && (c.transform.position - eye).sqrMagnitude < Radius * Radius) Add(c.transform);
		}

		// Vehicle colliders past the 128 the buffer holds go unreported. Trigger colliders are
		// included.
		int n = Physics.OverlapSphereNonAlloc(eye, Radius, _hits, _vehicles, QueryTriggerInteraction.Collide);
		for (int i = 0; i < n; i++)
		{
			Ship ship = _hits[i].GetComponentInParent<Ship>();
			// A ship wins over a cart. Several colliders of one vehicle resolve to the same root,
			// which Add skips.
			Component vagon = ship != null ? ship : _hits[i].GetComponentInParent<Vagon>();
			if (vagon != null) Add(vagon.transform);
		}
	}

	private void Add(Transform root)
	{
		// Each root is gathered once per refresh, even when it is both a character and hit again
		// here.
		if (!_roots.Add(root)) return;
		root.GetComponentsInChildren<Renderer>(_found);
		foreach (Renderer r in _found)
		{
			Mesh mesh = null;
			if (r is SkinnedMeshRenderer sk) mesh = sk.sharedMesh;
			else if (r is MeshRenderer) { MeshFilter f = r.GetComponent<MeshFilter>(); if (f != null) mesh = f.sharedMesh; }
			if (mesh != null) _parts.Add(new Part { Renderer = r, Submeshes = mesh.subMeshCount });
		}
	}
}
