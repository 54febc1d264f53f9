using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace ShipwrightAndTransport
{
    /// <summary>
    /// The picture of the plate in the settings menu.  A camera of its own, on a
    /// layer of its own, renders the plate - dressed as the nameplate is - into a
    /// texture laid upon a quad.
    ///
    /// The picture is kept, so the plate is rendered when it changes and not every
    /// frame while the menu is open.  It is lit by two lights of its own and a flat
    /// ambient; the scene's lights are kept off its layer while it renders.
    /// </summary>
    internal static class PlatePreview
    {
        /// <summary>The picture's size in pixels.</summary>
        private const int Width = 1024, Height = 665;

        /// <summary>The plate laid for the camera: tipped back a little about the
        /// x axis, then turned a little toward the viewer about the y axis.</summary>
        private static readonly Quaternion Turn =
            Quaternion.AngleAxis(-2.86f, Vector3.right)
            * Quaternion.AngleAxis(8.02f, Vector3.up);

        /// <summary>
        /// The flat ambient the plate is lit by while it is rendered.  Both the ambient
        /// colour and the ambient probe are set to it.
        /// </summary>
        private static readonly Color Ambient = new Color(0.30f, 0.29f, 0.27f);

        /// <summary>The plate's layer, set aside from every other render: -1 until found at first use.</summary>
        private static int layer = -1;

        private static GameObject rig;          // origin + camera + the plate + its lights
        private static Camera camera;
        private static MeshFilter subjectMesh;  // the plate's mesh
        private static MeshRenderer subject;    // its renderer
        private static RenderTexture texture;   // the print
        private static Material shown;          // the material that shows the print on the quad
        private static int ticket;              // newest request only: a late callback for an older one is ignored
        private static string shownStyle;       // the style the texture holds
        // The face set the menu's picture shows now - its key - or null when the
        // picture is released.
        internal static string ShownKey;

        /// <summary>
        /// Put the plate into the picture.  A no-op without a picture renderer.
        /// </summary>
        internal static void Show(Renderer picture, PlateStyle style, string fontAsset, int size, string name)
        {
            // A null or destroyed renderer, or a texture that cannot be made, leaves the picture
            // as it was.
            if (!picture || !Prepare()) return;
            picture.sharedMaterial = shown;

            // The ticket moves on before any early return, so a pending callback from an older
            // request is dropped even when this request never renders.
            int mine = ++ticket;
            string wanted = PlateFaces.Key(style.Key, fontAsset, size, name);
            ShownKey = wanted;
            GameObject prefab = PlateBundle.Prefab(style);
            // Without a prefab the quad keeps whatever the texture last held.
            if (!prefab) return;

            subjectMesh.sharedMesh = prefab.GetComponent<MeshFilter>().sharedMesh;
            Material[] mats = prefab.GetComponent<MeshRenderer>().sharedMaterials;
            // Dressed with the chosen lettering when the mesh has a face slot.
            if (style.FaceSlot < mats.Length) mats = PlateFaces.Dress(style, mats, fontAsset, size, name);
            subject.sharedMaterials = mats;

            // Faces ready: render now.  Otherwise render at once when the style changed,
            // and again once the faces are done, if this is still the newest request.
            if (PlateFaces.Done(wanted)) Render(style);
            else
            {
                // With the same style the print already shows this plate's shape, so it is left as
                // it is until the faces are done.
                if (shownStyle != style.Key) Render(style);
                PlateFaces.WhenDone(style, fontAsset, size, name, () =>
                {
                    // A newer Show or a Release has moved the ticket on, or the menu's renderer is
                    // gone.
                    if (mine != ticket || !picture) return;
                    Render(style);
                });
            }
        }

        /// <summary>
        /// The picture taken down: the settings menu is shut.  The texture's GPU memory
        /// is freed, and a request still outstanding will not render.
        /// </summary>
        internal static void Release()
        {
            // Any outstanding WhenDone callback now fails its ticket check and does not render.
            ticket++;
            ShownKey = null;
            // The released texture loses its contents, so the next Show must render even for the
            // same style.
            shownStyle = null;
            // Only the GPU memory is freed; the object is kept, and Prepare creates it again
            // through IsCreated.
            if (texture) texture.Release();
        }

        // ---- the texture and the rig, made once -------------------------------------

        private static bool Prepare()
        {
            try
            {
                if (!rig) Build();
                if (!texture)
                {
                    // A 24-bit depth buffer and 4x anti-aliasing: the glyph edges are the
                    // picture.
                    RenderTexture t = new RenderTexture(Width, Height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
                    t.name = "Shipwright plate picture";
                    t.antiAliasing = 4;
                    texture = t;
                }
                // This covers both a Release and a texture lost by the device.
                if (!texture.IsCreated()) { texture.Create(); shownStyle = null; } // gone with GPU memory; draw it again
                camera.targetTexture = texture;
                if (!shown) shown = PictureMaterial();
                shown.mainTexture = texture;
                return true;
            }
            catch (Exception e) { Log.Error("Plate picture: " + e); return false; }
        }

        /// <summary>
        /// The rig: an origin far below the world, with the plate, the camera and two
        /// lights underneath, all on the picture's own layer.  Inactive except while
        /// rendering.
        /// </summary>
        private static void Build()
        {
            // The layer is looked up once and kept if the rig is ever rebuilt.
            if (layer < 0) layer = FreeLayer();

            rig = new GameObject("Shipwright plate picture") { layer = layer };
            // Kept inactive between renders, so the plate and its lights stay out of every other
            // camera's view.
            rig.SetActive(false); // until the first render
            // Survives scene loads; if it is destroyed anyway, Prepare builds a new one.
            UnityEngine.Object.DontDestroyOnLoad(rig);
            // Far from anything else in the scene.
            rig.transform.position = new Vector3(0f, -2000f, 0f);

            var plateObj = new GameObject("plate") { layer = layer };
            plateObj.transform.SetParent(rig.transform, false);
            plateObj.transform.localRotation = Turn;
            subjectMesh = plateObj.AddComponent<MeshFilter>();
            subject = plateObj.AddComponent<MeshRenderer>();
            subject.shadowCastingMode = ShadowCastingMode.Off;
            subject.receiveShadows = false;
            // No probes: the plate is lit by its own lights and the flat ambient.
            subject.lightProbeUsage = LightProbeUsage.Off;
            subject.reflectionProbeUsage = ReflectionProbeUsage.Off;

            var camObj = new GameObject("camera") { layer = layer };
            camObj.transform.SetParent(rig.transform, false);
            camera = camObj.AddComponent<Camera>();
            camera.enabled = false; // rendered by hand only
            camera.cullingMask = 1 << layer;
            camera.clearFlags = CameraClearFlags.SolidColor;
            // A zero alpha, so the unlit transparent material shows the background as see-through.
            camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            camera.fieldOfView = 26f;
            camera.nearClipPlane = 0.05f;
            // The style's CameraDistance must lie between the near and far planes, 0.05 to 10.
            camera.farClipPlane = 10f;
            // Matched to the texture: 1024 / 665 is about 1.54.
            camera.aspect = (float)Width / Height;
            camera.renderingPath = RenderingPath.Forward; // MSAA-friendly, where the default could be deferred
            camera.allowHDR = false;
            camera.allowMSAA = true;
            camera.useOcclusionCulling = false;

            // Two lights of its own; the scene's lights are kept off this layer at render time.
            AddLight(rig.transform, "key", new Vector3(-4, 5, -4), new Color(1f, 0.957f, 0.878f), 0.75f);   // warm
            AddLight(rig.transform, "fill", new Vector3(4, 1, -2), new Color(0.749f, 0.831f, 1f), 0.16f);    // cool
        }

        private static void AddLight(Transform parent, string name, Vector3 from, Color colour, float intensity)
        {
            var obj = new GameObject(name) { layer = layer };
            obj.transform.SetParent(parent, false);
            obj.transform.localPosition = from;
            // Points the light from its offset toward the rig's origin; for a directional light
            // only this direction counts.
            obj.transform.localRotation = Quaternion.LookRotation(-from);
            var light = obj.AddComponent<Light>();
            light.type = LightType.Directional;
            light.color = colour;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            // These lights reach only the plate's layer, never the scene.
            light.cullingMask = 1 << layer;
            light.renderMode = LightRenderMode.ForcePixel; // always per-pixel
        }

        /// <summary>A layer nothing else is named for - searched from 31 down to 8.</summary>
        private static int FreeLayer()
        {
            // Layers below 8 are Unity's built-in ones and are never chosen.
            for (int i = 31; i >= 8; i--)
                if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) return i;
            Log.Warn("Plate picture: no free layer; using 31.");
            return 31;
        }

        /// <summary>The print's material: an unlit transparent shader, so the empty background stays see-through.</summary>
        private static Material PictureMaterial()
        {
            foreach (string name in new[] { "Unlit/Transparent", "Sprites/Default", "UI/Default" })
            {
                Shader sh = Shader.Find(name);
                if (!sh) continue;
                Log.Info("Plate picture shader: " + name + ".");
                return new Material(sh) { name = "Shipwright plate picture" };
            }
            Log.Warn("Plate picture: no transparent unlit shader found; using Standard.");
            return new Material(Shader.Find("Standard")) { name = "Shipwright plate picture" };
        }

        // ---- one picture -------------------------------------------------------------

        /// <summary>
        /// Place the camera for the style, keep the scene's lights off the plate's layer,
        /// set a flat ambient, and render once.  Called when the picture changes; never
        /// per frame.
        /// </summary>
        private static void Render(PlateStyle style)
        {
            // Prepared again because a late callback may come after a Release.
            if (!Prepare()) return;

            camera.transform.localPosition = new Vector3(0.03f, 0.02f, -style.CameraDistance);
            // The target is turned into world space because the rig sits 2000 units below the
            // origin.
            camera.transform.LookAt(rig.transform.TransformPoint(new Vector3(0f, style.LookY, 0f)));

            // The scene's lights are kept off the layer for the one render; everything
            // changed here is put back afterwards.
            Light[] lights = UnityEngine.Object.FindObjectsOfType<Light>();
            int[] masks = new int[lights.Length];
            AmbientMode prevMode = RenderSettings.ambientMode;
            Color prevAmbient = RenderSettings.ambientLight;
            // Shaders take ambient light from the probe as well as from ambientLight, so both are
            // saved and both are set.
            SphericalHarmonicsL2 prevProbe = RenderSettings.ambientProbe;
            bool prevFog = RenderSettings.fog;
            try
            {
                for (int i = 0; i < lights.Length; i++)
                {
                    masks[i] = lights[i].cullingMask;
                    lights[i].cullingMask = lights[i].cullingMask & ~(1 << layer);
                }
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = Ambient;
                // A new probe starts at zero; the flat ambient is its only light.
                var flat = new SphericalHarmonicsL2();
                flat.AddAmbientLight(Ambient);
                RenderSettings.ambientProbe = flat;
                // Fog is turned off so the scene's fog does not tint the picture.
                RenderSettings.fog = false;

                rig.SetActive(true);
                camera.Render();
                // Set only after a render that did not throw, so a failed render is tried again on
                // the next Show.
                shownStyle = style.Key;
            }
            catch (Exception e) { Log.Error("Plate picture: rendering failed: " + e); }
            finally
            {
                // Runs even when the render throws, so the scene never keeps the picture's lights
                // or ambient.
                rig.SetActive(false);
                for (int i = 0; i < lights.Length; i++)
                    if (lights[i]) lights[i].cullingMask = masks[i];
                RenderSettings.ambientMode = prevMode;
                RenderSettings.ambientLight = prevAmbient;
                RenderSettings.ambientProbe = prevProbe;
                RenderSettings.fog = prevFog;
            }
        }
    }
}
