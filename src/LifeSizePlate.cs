using System;
using UnityEngine;

namespace ShipwrightAndTransport
{
    /// <summary>
    /// The plate laid at the documents, true to its finished size.  A child of the
    /// floating origin and never of the menu: closing the menu leaves it standing
    /// until it is hidden.
    /// </summary>
    internal static class LifeSizePlate
    {
        /// <summary>The preview's object name.</summary>
        internal const string Name = "Shipwright plate preview";

        private static GameObject plate;
        /// <summary>
        /// Unity's null check: false once the object is destroyed, including by a scene unload.
        /// </summary>
        internal static bool Showing => plate;

        /// <summary>
        /// Show the plate's mesh, scaled, with its lettering.  On failure nothing is
        /// left standing and false is returned.
        /// </summary>
        internal static bool Show(
            Transform documents, PlateStyle style, string fontAsset, int size, string name, float scale)
        {
            // Only one plate stands at a time, and every failure path below leaves none.
            Hide();
            GameObject source = PlateBundle.Prefab(style);
            MeshFilter sourceFilter = source ? source.GetComponent<MeshFilter>() : null;
            MeshRenderer sourceRenderer = source ? source.GetComponent<MeshRenderer>() : null;
            if (!documents || !sourceFilter || !sourceFilter.sharedMesh || !sourceRenderer)
                return false;
            try
            {
                scale = PlateData.CleanScale(scale);
                // A scaled copy is made only when the scale differs from 1 and the mesh's vertices
                // are readable; otherwise the shared mesh is used as it is.
                Mesh mesh = Mathf.Approximately(scale, 1f) || !sourceFilter.sharedMesh.isReadable
                    ? sourceFilter.sharedMesh
                    : PlateScaling.Scaled(sourceFilter.sharedMesh, scale);
                Plates.TableSpot(documents, Plates.BottomOf(sourceFilter.sharedMesh, scale),
                    out Vector3 world, out Quaternion rotation);
                // The prefab's layer is kept so cameras and lights treat the copy as they would
                // the prefab.
                plate = new GameObject(Name) { layer = source.layer };
                // The world pose is set first; SetParent with true keeps it while moving the plate
                // under the origin.
                plate.transform.SetPositionAndRotation(world, rotation);
                // Under the floating origin the plate moves with origin shifts; without a manager
                // it stays at the scene root.
                if (FloatingOriginManager.instance)
                    plate.transform.SetParent(FloatingOriginManager.instance.transform, true);
                plate.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = plate.AddComponent<MeshRenderer>();
                renderer.shadowCastingMode = sourceRenderer.shadowCastingMode;
                renderer.receiveShadows = sourceRenderer.receiveShadows;
                Material[] mats = sourceRenderer.sharedMaterials;
                if (style.FaceSlot < mats.Length)
                    mats = PlateFaces.Dress(style, mats, fontAsset, size, name);
                renderer.sharedMaterials = mats;
                return true;
            }
            catch (Exception e)
            {
                Log.Error("Plates: the size preview failed: " + e);
                // A half-built plate is taken down so that nothing is left standing.
                Hide();
                return false;
            }
        }

        internal static void Hide()
        {
            // Destroy takes effect at the end of the frame, but the field is cleared now, so
            // Showing is false at once.
            if (plate) UnityEngine.Object.Destroy(plate);
            plate = null;
        }
    }
}
