using System.Collections.Generic;
using UnityEngine;

namespace ShipwrightAndTransport
{
    // Carries the inscribed wood on a shipwright's name plate, prefabs 650-655: finds the plate's
    // record by its instance, dresses the face with the record's name and sizes the plate.
    internal sealed class PlateItem : MonoBehaviour
    {
        internal PlateRecord Record;
        internal string FaceKey;   // what the face is dressed with

        void Start()
        {
            // Added before any early return, so a plate with no record or no renderer still counts
            // when the board's stack is measured; OnDestroy takes it out again.
            Live.Add(this);
            SaveablePrefab saveable = GetComponent<SaveablePrefab>();
            // A plate bought in this session already has its record; a loaded one looks it up.
            if (Record == null && saveable) Record = Plates.RecordOf(saveable.instanceId);
            if (Record == null)
            {
                Log.Warn("Plates: a name plate (instance " + (saveable ? saveable.instanceId : 0) + ") has no record; it shows no name.");
                return;
            }

            // The style the object's own prefab index names, else the one in the record.
            PlateStyle style = saveable ? PlateData.StyleOfPrefab(saveable.prefabIndex) : null;
            // Style never returns null, because an unknown key falls back to the first style, so
            // style is set past this line.
            if (style == null) style = PlateData.Style(Record.style);

            MeshRenderer renderer = GetComponent<MeshRenderer>();
            if (!renderer) return;
            Material[] materials = renderer.sharedMaterials;
            // Returning here also skips the sizing below, so such a plate stays at size 1.
            if (style.FaceSlot >= materials.Length) return;

            renderer.sharedMaterials = PlateFaces.Dress(style, materials, Record.font, Record.size, Record.name);
            FaceKey = PlateFaces.Key(style.Key, Record.font, Record.size, Record.name);

            // A saved scale that isn't in the catalogue snaps to it first: 1.04 becomes 1, which
            // Apply leaves alone.
            PlateScaling.Apply(this, PlateData.CleanScale(Record.scale));
        }

        void OnDestroy() { Live.Remove(this); }

        // The plates in the world right now, for the stack beside a documents board.
        internal static readonly HashSet<PlateItem> Live = new HashSet<PlateItem>();
    }

    // Makes a plate smaller or larger: its mesh, its box collider, and its value, inventory scale
    // and hold distance.
    internal static class PlateScaling
    {
        internal static void Apply(PlateItem plate, float scale)
        {
            // Scale 1 needs no copy of the mesh.
            if (!plate || Mathf.Approximately(scale, 1f)) return;
            try
            {
                MeshFilter filter = plate.GetComponent<MeshFilter>();
                // Scaled reads the vertices back, which only a readable mesh allows.
                if (!filter || !filter.sharedMesh || !filter.sharedMesh.isReadable)
                {
                    Log.Warn("Plates: a plate's mesh can't be read, so it stays size 1.");
                    return;
                }
                filter.sharedMesh = Scaled(filter.sharedMesh, scale);

                BoxCollider collider = plate.GetComponent<BoxCollider>();
                // The mesh is scaled about the pivot, so the collider's center and size take the
                // same factor to stay around it.
                if (collider) { collider.center *= scale; collider.size *= scale; }

                ShipItem shipItem = plate.GetComponent<ShipItem>();
                if (shipItem)
                {
                    // Value follows the scale, rounded: 100 at scale 2.5 becomes 250, and at 0.8
                    // becomes 80.
                    shipItem.value = Mathf.RoundToInt(shipItem.value * scale);
                    shipItem.inventoryScale /= scale;
                    // Hold distance grows for larger plates but never shrinks for smaller ones.
                    if (scale > 1f) shipItem.holdDistance *= scale;
                }
            }
            catch (System.Exception e)
            {
                Log.Warn("Plates: sizing a plate to " + scale + " failed; it stays size 1: " + e.Message);
            }
        }

        // A copy of the mesh, with its positions multiplied by the scale, cached by mesh and scale.
        internal static Mesh Scaled(Mesh source, float scale)
        {
            // Round-trip format in the invariant culture, so two different floats never share a
            // key and no locale puts a comma in it.
            string key = source.GetInstanceID() + "/" + scale.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            // A cached mesh that Unity has destroyed tests false and is built again.
            if (meshes.TryGetValue(key, out Mesh mesh) && mesh) return mesh;

            // Works on a copy, so the prefab's shared mesh keeps its own positions.
            mesh = Object.Instantiate(source);
            mesh.name = source.name + " x" + scale;
            Vector3[] vertices = mesh.vertices;
            for (int i = 0; i < vertices.Length; i++) vertices[i] *= scale;
            mesh.vertices = vertices;
            // The bounds must follow the new positions.
            mesh.RecalculateBounds();
            meshes[key] = mesh;
            return mesh;
        }

        static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
    }
}
