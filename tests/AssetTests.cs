// The custom assets issue's jobs: jet.obj with its textures and jet.txt, the cockpit model, the
// parachute model and the four sounds, read from the plug-in's assets/ folder, and broken files.
// The test process boots once and CustomAssets reads the folder in its Awake, so each test writes
// its files into <Plugin.Folder>/assets (made here by the test code: OBJ text, PNG through the
// stand-in's Texture2D.EncodeToPNG, JPEG through StbImageWriteSharp, WAV bytes by hand; OGG and
// MP3 come from tiny files in tests/data) and adds a fresh CustomAssets to a new GameObject, whose
// Awake reads the folder again exactly as at start (Plugin.Folder is unchanged, so it is the same
// folder) and whose coroutine loads the sounds over the next frames. Awake only sets what it finds
// (and appends engines), so Dispose deletes the files, destroys the reader, puts the config back
// and sets CustomAssets' statics back to their empty state, so other tests get the built-in jet.
// The cockpit texture cache (private) keeps what the cockpit test loaded; nothing else asks it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

namespace JetCheatMod.Tests
{
    public class AssetTests : IDisposable
    {
        private const string JetObj = "# a dart\nmtllib jet.mtl\nv 0 0 4\nv -1 0 -4\nv 1 0 -4\nv 0 1 -4\nv 0 -0.5 -4\nv 0 0.6 1\n"
            + "usemtl body\nf 1 2 4\nf 1 4 3\nf 1 3 5\nf 1 5 2\nusemtl glass\nf 1 4 6\nusemtl stripe\nf -1 -2 -3\n";
        private readonly List<string> written = new List<string>();
        private readonly List<GameObject> made = new List<GameObject>();
        private readonly float length, scale;
        private readonly string rotation;

        public AssetTests()
        {
            // Game boots and loads the plug-in on first use, so the settings are bound after this.
            Assert.True(Game.Landed);
            length = Plugin.ModelLength.Value;
            scale = Plugin.ModelScale.Value;
            rotation = Plugin.ModelRotationText.Value;
        }

        private static string Assets
        {
            get { return Path.Combine(Plugin.Folder, "assets"); }
        }

        [Fact]
        public void JetObjWithTexturesAndSettingsIsTheJetThatTakesOff()
        {
            Game.Reset();
            string log = Read(("jet.obj", JetObj), ("skin.png", Png(new Color32(200, 40, 10, 255))),
                ("jet.mtl", "newmtl body\nmap_Kd -s 1 1 1 paint/skin.png\nnewmtl glass\nKd 0.1 0.1 0.2\nnewmtl stripe\nKd 1 0 0\n"),
                ("jet_normal.png", Png(new Color32(128, 128, 255, 255))), ("jet_mask.png", Png(new Color32(255, 0, 0, 255))),
                ("jet.txt", "rotation = 0, 90, 0\nlength = 16\nflamewidth = 1.2\nengine = -0.5, 0, -4\nengine = 0.5, 0, -4\n"));
            Assert.Contains("Custom jet model: 9 points, parts: body, glass, stripe", log);
            Assert.Contains("Model settings from jet.txt: rotation (0.00, 90.00, 0.00), length 16, engines 2", log);
            Assert.Contains("Custom jet texture: skin.png", log);
            Assert.Contains("Custom jet texture: jet_normal.png", log);
            Assert.Equal(new Color32(200, 40, 10, 255), CustomAssets.JetTexture.GetPixels32()[0]);

            Game.Code("123");
            Assert.True(Engine.RunUntil(() => JetFlight.Flying, 2f));
            Transform custom = UnityEngine.Object.FindObjectsOfType<MeshFilter>().First(f => f.sharedMesh == CustomAssets.JetMesh).transform;
            Transform root = custom.parent;
            Assert.Equal("CheatJet", root.name);
            // 8 m long turned side on by 90 degrees, scaled to 16 m and centred on the model point.
            Assert.Equal(2f, custom.localScale.x, 3);
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 90f, 0f), custom.localRotation) < 0.1f);
            Assert.Equal(-0.5f, custom.localPosition.y, 3);
            Material[] paint = custom.GetComponent<MeshRenderer>().sharedMaterials;
            Assert.Same(CustomAssets.JetTexture, paint[0].mainTexture);
            Assert.Same(CustomAssets.JetNormal, paint[0].GetTexture("_NormalMap"));
            Assert.Same(CustomAssets.JetMask, paint[0].GetTexture("_MaskMap"));
            Assert.Null(paint[1].mainTexture);
            Assert.Equal(new Color(1f, 0f, 0f), paint[2].GetColor("_BaseColor"));
            // One wide flame per engine, and no gun barrels on a custom model.
            var parts = root.GetComponentsInChildren<MeshFilter>(true).Where(f => f.transform.parent == root).ToList();
            var flames = parts.Where(f => f.name == "Capsule").Select(f => f.transform).ToList();
            Assert.Equal(new[] { -0.5f, 0.5f }, flames.Select(f => f.localPosition.x).OrderBy(x => x));
            Assert.All(flames, f => Assert.True(f.localScale.x > 0.9f));
            Assert.DoesNotContain(parts, f => f.name == "Cylinder" && Mathf.Abs(f.transform.localPosition.x) == 1.6f);
        }

        [Fact]
        public void ConfigAndJetTxtScaleAndTurnTheModel()
        {
            Game.Reset();
            Plugin.ModelRotationText.Value = "0, 180, 0";
            Plugin.ModelLength.Value = 4f;
            Read(("jet.obj", JetObj));
            Assert.Equal(0.5f, Built().localScale.x, 3);   // 4 m over the model's 8
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 180f, 0f), Built().localRotation) < 0.1f);
            Plugin.ModelScale.Value = 3f;
            Assert.Equal(3f, Built().localScale.x, 3);

            // jet.txt's rotation overrides the config's; its length counts only without ModelScale.
            Read(("jet.txt", "Rotation = 90, 0, 0\nlength = 20\n"));
            Assert.Equal(new Vector3(90f, 0f, 0f), CustomAssets.ModelRotation);
            Assert.Equal(3f, Built().localScale.x, 3);
            Plugin.ModelScale.Value = 0f;
            Assert.Equal(20f / 8f, Built().localScale.x, 3);
        }

        [Fact]
        public void CockpitObjWithPartsScreensAndTexturesIsTheCockpit()
        {
            Game.Reset();
            string log = Read(("cockpit.obj", "v -1 -0.5 0.6\nv 1 -0.5 0.6\nv 1 0.5 0.6\nv -1 0.5 0.6\nv -1 0.6 0\nv 1 0.6 0\n"
                    + "usemtl Panel\nf 1 2 3 4\nusemtl canopy_glass\nf 4 3 6 5\nusemtl default\nf 1 2 6\n"),
                ("cockpit_stick.obj", "v 0 0 0\nv 0 0.2 0\nv 0.02 0 0\nf 1 2 3\n"),
                ("cockpit_throttle.obj", "v 0 0 0\nv 0 0.1 0\nv 0.02 0 0\nf 1 2 3\n"),
                ("cockpit.txt", "# pivots\nstick = 0, -0.5, 0.3\nthrottle = -0.3, -0.4, 0.2\n"
                    + "screen_left = -0.3, -0.1, 0.55 | 0.2, 0, 0 | 0, 0.2, 0\nscreen_center = 0, -0.1, 0.55 | 0.3, 0, 0 | 0, 0.2, 0\n"
                    + "screen_right = 0.3, -0.1, 0.55 | 0.2, 0, 0 | 0, 0.2, 0\n"),
                ("cockpit_panel_albedo.png", Png(new Color32(10, 200, 10, 255))),
                ("cockpit_panel_emissive.png", Png(new Color32(0, 255, 0, 255))),
                ("cockpit_placards_albedo.png", Png(new Color32(200, 200, 10, 255))));
            Assert.Contains("Cockpit model: 6 points, parts: Panel, canopy_glass, default, 3 screens", log);
            // The glass quad's two triangles are gone; the panel's two and the placard's one stay.
            Assert.Equal(9, CustomAssets.CockpitMesh.triangles.Length);

            JetModel model = JetModel.Build(true);
            Transform cockpit = model.Root.transform.Find("Cockpit");
            Material[] paint = cockpit.Find("Shell").GetComponent<MeshRenderer>().sharedMaterials;
            Assert.Equal(new Color32(10, 200, 10, 255), ((Texture2D)paint[0].mainTexture).GetPixels32()[0]);
            Assert.Equal(new Color32(0, 255, 0, 255), ((Texture2D)paint[0].GetTexture("_EmissiveColorMap")).GetPixels32()[0]);
            Assert.Null(paint[1].mainTexture);
            Assert.Equal(new Color32(200, 200, 10, 255), ((Texture2D)paint[2].mainTexture).GetPixels32()[0]);
            Assert.Equal(new Vector3(0f, -0.5f, 0.3f), model.StickPivot.localPosition);
            Assert.Same(CustomAssets.CockpitStick, model.StickPivot.Find("StickMesh").GetComponent<MeshFilter>().sharedMesh);
            Assert.Same(CustomAssets.CockpitThrottle, model.ThrottlePivot.Find("ThrottleMesh").GetComponent<MeshFilter>().sharedMesh);
            Bounds centre = model.Screens[1].GetComponent<MeshFilter>().sharedMesh.bounds;
            Assert.True(Vector3.Distance(new Vector3(0f, -0.1f, 0.55f), centre.center) < 0.01f);
            Assert.Equal(0.3f, centre.size.x, 3);
            model.Destroy();
        }

        [Fact]
        public void CockpitWithoutThreeScreensKeepsTheBuiltInOne()
        {
            Game.Reset();
            string log = Read(("cockpit.obj", "v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n"),
                ("cockpit.txt", "screen_left = 0, 0, 1 | 1, 0, 0 | 0, 1, 0\nscreen_center = 0, 0, 1 | 1, 0, 0 | 0, 1, 0\nscreen_right = 0, 0, 1 | 1, 0, 0\n"));
            Assert.Contains("Cockpit model: 3 points, parts: , no screen positions", log);
            JetModel model = JetModel.Build(true);
            Assert.Null(model.Root.transform.Find("Cockpit"));
            Assert.NotNull(model.Root.transform.Find("Dash"));
            model.Destroy();
        }

        [Fact]
        public void ParachuteObjIsTheChuteAfterEjecting()
        {
            Game.Reset();
            string log = Read(("parachute.obj", "v -3 4 -3\nv 3 4 -3\nv 3 4 3\nv -3 4 3\nv 0 5 0\nf 1 2 5\nf 2 3 5\nf 3 4 5\nf 4 1 5\n"),
                ("parachute.png", Png(new Color32(200, 100, 0, 255))), ("parachute_normal.png", Png(new Color32(128, 128, 255, 255))));
            Assert.Contains("Parachute model: 5 points, (6.0, 1.0, 6.0)", log);

            Assert.True(Game.TakeOff(8f));
            JetFlight.Instance.TestEject();
            Assert.True(JetFlight.Parachuting);
            MeshFilter canopy = UnityEngine.Object.FindObjectsOfType<MeshFilter>().Single(f => f.sharedMesh == CustomAssets.ParachuteMesh);
            Assert.Equal("JetParachute", canopy.transform.parent.name);
            Material material = canopy.GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Same(CustomAssets.ParachuteTexture, material.mainTexture);
            Assert.Same(CustomAssets.ParachuteNormal, material.GetTexture("_NormalMap"));
        }

        [Fact]
        public void CustomSoundsArePlayedInsteadOfTheMadeUpOnes()
        {
            Game.Reset();
            short[] wave = Enumerable.Range(0, 800).Select(i => (short)(i % 4 == 1 ? 16384 : i % 4 == 3 ? -16384 : 0)).ToArray();
            string log = Read(("engine.wav", Wav(8000, wave)), ("gun.wav", Wav(11025, wave)),
                ("afterburner.ogg", Data("afterburner.ogg")), ("wind.mp3", Data("wind.mp3")));
            foreach (string name in new[] { "engine.wav", "afterburner.ogg", "wind.mp3", "gun.wav" })
                Assert.Contains("Custom sound: " + name, log);
            Assert.Equal(800, CustomAssets.Engine.samples);
            float[] start = new float[4];
            CustomAssets.Engine.GetData(start, 0);
            Assert.Equal(new[] { 0f, 0.5f, 0f, -0.5f }, start);
            Assert.Equal(11025, CustomAssets.Gun.frequency);
            Assert.Equal(8000, CustomAssets.Afterburner.frequency);
            Assert.True(CustomAssets.Afterburner.length > 0.15f);
            Assert.True(CustomAssets.Wind.samples > 0);

            Game.Code("123");
            Assert.True(Engine.RunUntil(() => JetFlight.Flying, 2f));
            AudioSource[] sources = JetFlight.Instance.GetComponentsInChildren<AudioSource>(true);
            foreach (AudioClip clip in new[] { CustomAssets.Engine, CustomAssets.Afterburner, CustomAssets.Wind })
                Assert.Contains(sources, s => s.clip == clip && s.isPlaying);
            // The gun's loop is made on the first shot of a session with the clip Effects picks.
            Assert.Same(CustomAssets.Gun, Effects.GunLoop(Made(), false).clip);
        }

        [Fact]
        public void BrokenModelImageOrSoundWarnsAndTheBuiltInOneIsUsed()
        {
            Game.Reset();
            string log = Read(("jet.obj", "v 0 0 0\nv 1 x 0\n"), ("gun.wav", Encoding.ASCII.GetBytes("RIFF\x10\0\0\0WAVEjunkjunk")),
                ("parachute.obj", "v 0 0 0\n# no faces\n"));
            Assert.Contains("Could not load jet.obj: ", log);
            Assert.Contains("Could not load gun.wav: ", log);
            Assert.Contains("Could not load parachute.obj: no faces in the file", log);
            Assert.Null(CustomAssets.JetMesh);
            Assert.Null(CustomAssets.Gun);
            Assert.Null(Built());
            Assert.Equal("TurretFire", Effects.GunLoop(Made(), false).clip.name);

            // A jet.png that does not decode is dropped quietly: the model keeps its plain paint.
            log = Read(("jet.obj", JetObj), ("jet.png", new byte[] { 0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10, 0, 0, 0, 13, 1, 2 }));
            Assert.DoesNotContain("Custom jet texture", log);
            Assert.Null(CustomAssets.JetTexture);
            Assert.Null(Built().GetComponent<MeshRenderer>().sharedMaterials[0].mainTexture);
        }

        [Fact]
        public void TexturesAndSoundsArePickedInTheirOrder()
        {
            Game.Reset();
            // The .mtl's map first (missing here), then jet.png (broken), then jet.jpg; .wav before .ogg.
            string log = Read(("jet.obj", JetObj), ("jet.mtl", "newmtl body\nmap_Kd gone.png\n"),
                ("jet.png", Encoding.ASCII.GetBytes("not an image")), ("jet.jpg", Jpeg(4, 3)),
                ("engine.wav", Wav(8000, new short[] { 1, 2, 3 })), ("engine.ogg", Data("afterburner.ogg")));
            Assert.Contains("Custom jet texture: jet.jpg", log);
            Assert.Equal(4, CustomAssets.JetTexture.width);
            Assert.Equal(3, CustomAssets.JetTexture.height);
            Assert.Contains("Custom sound: engine.wav", log);
            Assert.DoesNotContain("engine.ogg", log);
        }

        [Fact]
        public void ObjPartsFacesAndIndicesMakeTheMesh()
        {
            Game.Reset();
            // Faces before any usemtl form a nameless part, a material with no faces is dropped, a
            // material named again adds to its first part, a quad is fanned, negative indices count
            // back from the latest vertex, also where the same text stood before, and x is mirrored
            // into Unity's handedness.
            string log = Read(("jet.obj", "v 1 0 0\nv 2 0 0\nv 2 1 0\nv 1 1 0\nvt 0 0\nvt 1 0\nf 1 2 3\nusemtl empty\n"
                + "usemtl wing\nf 1/1 2/2 3/2 4/1\nusemtl tail\nf -4 -3 -1\nusemtl wing\nf 1/1 3/2 4/1\n"
                + "v 5 0 0\nv 6 0 0\nv 6 1 0\nusemtl tail\nf -4 -3 -1\n"));
            Assert.Contains("Custom jet model: 13 points, parts: , wing, tail", log);
            Mesh mesh = CustomAssets.JetMesh;
            Assert.Equal(3, mesh.subMeshCount);
            Assert.Equal(18, mesh.triangles.Length);
            Assert.Equal(new[] { 0, 2, 1 }, mesh.triangles.Take(3));
            Assert.Equal(new Vector3(-1f, 0f, 0f), mesh.vertices[0]);
            Assert.Equal(new Vector2(1f, 0f), mesh.uv[4]);
            Assert.Equal(new Vector3(-3.5f, 0.5f, 0f), mesh.bounds.center);
        }

        public void Dispose()
        {
            Game.Reset();
            foreach (string file in written) File.Delete(file);
            foreach (GameObject o in made) UnityEngine.Object.Destroy(o);
            Plugin.ModelLength.Value = length;
            Plugin.ModelScale.Value = scale;
            Plugin.ModelRotationText.Value = rotation;
            CustomAssets.JetMesh = CustomAssets.CockpitMesh = CustomAssets.CockpitStick = CustomAssets.CockpitThrottle = CustomAssets.ParachuteMesh = null;
            CustomAssets.JetTexture = CustomAssets.JetNormal = CustomAssets.JetMask = CustomAssets.ParachuteTexture = CustomAssets.ParachuteNormal = null;
            CustomAssets.Engine = CustomAssets.Afterburner = CustomAssets.Wind = CustomAssets.Gun = null;
            CustomAssets.ModelRotation = CustomAssets.StickPivot = CustomAssets.ThrottlePivot = Vector3.zero;
            CustomAssets.ModelLength = CustomAssets.FlameWidth = 0f;
            CustomAssets.Engines.Clear();
            CustomAssets.JetParts = new List<string>();
            CustomAssets.CockpitParts = new List<string>();
            CustomAssets.JetMaterials = new Dictionary<string, ObjLoader.Material>();
            CustomAssets.CockpitScreens = null;
            Engine.Frame();
        }

        /// <summary>Writes the files into the assets folder, reads it with a fresh CustomAssets and returns what was logged.</summary>
        private string Read(params (string name, object data)[] files)
        {
            foreach (var (name, data) in files)
            {
                string path = Path.Combine(Assets, name);
                if (data is string text) File.WriteAllText(path, text);
                else File.WriteAllBytes(path, (byte[])data);
                written.Add(path);
            }
            int from = Game.Log.Length;
            Made().AddComponent<CustomAssets>();
            Engine.Frames(8);
            return Game.Log.Substring(from);
        }

        private GameObject Made()
        {
            GameObject o = new GameObject("AssetTest");
            made.Add(o);
            return o;
        }

        /// <summary>The outside of a jet built now by the mod: its custom model part, or null for the built-in one.</summary>
        private Transform Built()
        {
            JetModel model = JetModel.Build(false);
            made.Add(model.Root);
            return model.Root.transform.Find("CustomJet");
        }

        private static byte[] Png(Color32 colour)
        {
            Texture2D texture = new Texture2D(2, 2);
            texture.SetPixels32(Enumerable.Repeat(colour, 4).ToArray());
            return texture.EncodeToPNG();
        }

        private static byte[] Jpeg(int width, int height)
        {
            using MemoryStream stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(new byte[width * height * 3], width, height,
                StbImageWriteSharp.ColorComponents.RedGreenBlue, stream, 90);
            return stream.ToArray();
        }

        private static byte[] Wav(int rate, short[] samples)
        {
            using MemoryStream stream = new MemoryStream();
            using BinaryWriter w = new BinaryWriter(stream);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            w.Write(36 + samples.Length * 2);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)1);
            w.Write((short)1);
            w.Write(rate);
            w.Write(rate * 2);
            w.Write((short)2);
            w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(samples.Length * 2);
            foreach (short sample in samples) w.Write(sample);
            w.Flush();
            return stream.ToArray();
        }

        private static byte[] Data(string name)
        {
            return File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "data", name));
        }
    }
}
