using UnityEngine;

namespace ShipwrightAndTransport
{
    // Name plates a shipwright sells: paying for them, laying them out and keeping their records;
    // what the wood says and how it looks on each plate is in PlateFaces.
    internal static class Plates
    {
        /// <summary>
        /// With two plates already on the board, a new one sits 0.16 m further along.
        /// </summary>
        internal const float StackStep = 0.08f;   // per plate already on the board, away from the player

        // Where a new plate lays on a shipyard's documents board, in the board's own space.
        internal static readonly Vector3 OnDocuments = new Vector3(0f, 0f, 0.05f);

        // The record a saved object belongs to, by its instance.
        internal static PlateRecord RecordOf(int instanceId)
            => instanceId == 0 ? null : State.Save.plates.Find(p => p.instanceId == instanceId);

        internal static bool Buy(Shipyard yard, ShipyardInfo info, PlateStyle style,
                                 string fontAsset, int size, float scale, int shipIndex)
        {
            GameObject prefab = PlateBundle.Prefab(style);
            if (!prefab)
            {
                Notify.Show("Name plates are\nnot available.");
                return false;
            }
            ShipyardDocuments documents = Shipyards.Documents(yard);
            if (!documents) return false;

            // Snapped first, so the price, the record and the log all use the catalogue scale.
            scale = PlateData.CleanScale(scale);
            // Clamped so any region number indexes the price table.
            int region = Mathf.Clamp(yard.region, 0, Fees.PlatePrice.Length - 1);
            // Payment comes before anything is created, so a refused payment leaves no plate and
            // no record.
            if (!Money.Pay(region, Fees.PlatePriceAt(region, scale))) return false;

            PlateRecord record = new PlateRecord
            {
                style = style.Key,
                name = Ships.NameOf(shipIndex),
                font = fontAsset,
                size = size,
                shipIndex = shipIndex,
                scale = scale
            };

            // Lays the purchased plate on the documents board, stacked against whatever is already there.
            float plateBottom = BottomOf(prefab.GetComponent<MeshFilter>().sharedMesh, scale);
            TableSpot(documents.transform, plateBottom, out Vector3 position, out Quaternion rotation);

            // The record is set straight after instantiating and before the plate's Start, so
            // Start uses it instead of looking it up; it joins the save list only below.
            GameObject plate = Object.Instantiate(prefab, position, rotation);
            (plate.GetComponent<PlateItem>() ?? plate.AddComponent<PlateItem>()).Record = record;
            plate.GetComponent<ShipItem>().sold = true;   // already paid for

            SaveablePrefab saveable = plate.GetComponent<SaveablePrefab>();
            saveable.RegisterToSave();
            // Read after registering; this is the instance RecordOf matches on a reload.
            record.instanceId = saveable.instanceId;
            // worldPositionStays keeps the plate where it was laid.
            if (FloatingOriginManager.instance)
                plate.transform.SetParent(FloatingOriginManager.instance.transform, true);

            State.Save.plates.Add(record);

            Log.Info("Bought a " + style.Key + " plate \"" + record.name + "\" (" + fontAsset
                     + ", size " + size + ", plate size " + PlateData.ScaleText(scale) + ", "
                     + Fees.PlatePriceAt(region, scale) + " " + Money.Short[region] + ", instance "
                     + record.instanceId + ").");
            Notify.Show("Your name plate is ready\non the documents.");
            return true;
        }

        // where a new plate lays on the documents board, turned toward the player, behind the plates
        // already there, which is how a board fills up
        internal static void TableSpot(Transform documents, float plateBottom, out Vector3 position, out Quaternion rotation)
        {
            Vector3 awayFromPlayer = Refs.observerMirror
                ? Refs.observerMirror.transform.position - documents.position
                : -documents.up;
            awayFromPlayer.y = 0f;
            // Flattened to the horizontal so the plate stands upright; with under 0.1 m of
            // horizontal length, forward is used instead.
            awayFromPlayer = awayFromPlayer.sqrMagnitude > 0.01f ? awayFromPlayer.normalized : Vector3.forward;

            rotation = Quaternion.LookRotation(-awayFromPlayer, Vector3.up);

            Vector3 spot = documents.TransformPoint(OnDocuments);
            int alreadyThere = 0;
            foreach (PlateItem existing in PlateItem.Live)
            {
                if (!existing) continue;
                Vector3 offset = existing.transform.position - spot;
                // Counts plates within 0.6 m across and from 5 cm below to 6 m above the spot;
                // each one moves the new plate back by one StackStep.
                if (new Vector2(offset.x, offset.z).magnitude < 0.6f && offset.y > -0.05f && offset.y < 6f)
                    alreadyThere++;
            }
            position = spot + Vector3.up * plateBottom - awayFromPlayer * (StackStep * alreadyThere);
        }

        // how far the mesh reaches below the object's pivot, so its bottom edge touches the board
        internal static float BottomOf(Mesh mesh, float scale)
        {
            // With no mesh, a depth of 0.25 m at scale 1 is assumed.
            if (!mesh) return 0.25f * scale;
            // The bounds' bottom is center.y minus extents.y, so this is its depth below the
            // pivot: center 0.02 and extents 0.1 give 0.08, or 0.16 at scale 2.
            return (mesh.bounds.extents.y - mesh.bounds.center.y) * scale;
        }
    }
}
