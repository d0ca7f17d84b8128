using GameNetcodeStuff;
using UnityEngine;

namespace JetCheatMod
{
    // The name floating over each jet, so you can tell whose is whose.
    internal sealed partial class RemoteJets : MonoBehaviour
    {
        private void OnGUI()
        {
            long t = Perf.Now;
            OnGUITimed();
            Perf.Add(Perf.RemoteGui, t);
        }

        private void OnGUITimed()
        {
            // IMGUI calls OnGUI for layout and for each event as well; drawing only on Repaint
            // draws each frame once.
            if (jets.Count == 0 || Event.current.type != EventType.Repaint) return;

            // The labels and markers are drawn only while the local player is flying.
            if (!JetFlight.Flying) return;

            var net = GameNetworkManager.Instance;
            PlayerControllerB local = net != null ? net.localPlayerController : null;
            Camera eye = local != null ? local.gameplayCamera : null;
            if (eye == null) return;

            if (nameStyle == null)
            {
                nameStyle = Pixel.Label();
                nameStyle.fontStyle = FontStyle.Bold;
                nameStyle.alignment = TextAnchor.LowerCenter;
                nameStyle.normal.textColor = new Color(0.45f, 1f, 0.55f);
            }
            // Example: 1080 px high gives 18, 720 gives 12, and 11 is the floor.
            nameStyle.fontSize = Mathf.Max(11, (int)(18f * Screen.height / 1080f));

            if (white == null)
            {
                // One white pixel; Fill tints it through GUI.color.
                white = new Texture2D(1, 1);
                white.SetPixel(0, 0, Color.white);
                white.Apply();
            }
            float scale = Screen.height / 1080f;
            bool flying = JetFlight.Flying;
            foreach (Remote remote in jets.Values)
            {
                if (remote.Model.Root == null) continue;
                Vector3 at = remote.Model.Root.transform.position;
                Vector3 onScreen = eye.WorldToViewportPoint(at);
                // The 3% margin makes a jet hugging the screen edge count as out of view and get a
                // marker.
                bool inView = onScreen.z > 0f && onScreen.x > 0.03f && onScreen.x < 0.97f
                    && onScreen.y > 0.03f && onScreen.y < 0.97f;

                if (!inView && !remote.Parked)
                {
                    // Out of view, a marker at the screen edge points the way, with the
                    // name and the distance.
                    if (flying || remote.Dummy)
                        EdgeMarker(onScreen, LabelOf(remote),
                                   Vector3.Distance(eye.transform.position, at),
                                   remote.Dummy, scale);
                }

                Vector3 head = eye.WorldToViewportPoint(at + Vector3.up * 3.5f);
                // z is the depth along the camera's view in metres; it is also the distance in the
                // label.
                if (head.z <= 0f || head.z > 3000f) continue;

                string name = remote.Label ?? (remote.Dummy ? "TARGET"
                    : remote.Player != null ? remote.Player.playerUsername
                    : "Player " + remote.Client);
                float sx = head.x * Screen.width;
                // Viewport y runs upward and GUI y downward, hence 1 − y.
                float sy = (1f - head.y) * Screen.height;

                // Red for a moment after a hit.
                nameStyle.normal.textColor = remote.HitFlash > 0f
                    ? new Color(1f, 0.35f, 0.30f)
                    : new Color(0.45f, 1f, 0.55f);
                Pixel.Label(new Rect(sx - 200f, sy - 40f * scale - 14f, 400f, 36f),
                            name + "  " + Mathf.RoundToInt(head.z) + " m", nameStyle);

                if (remote.Parked) continue;

                // Health under the name.
                float width = 110f * scale, height = 9f * scale;
                var bar = new Rect(sx - width / 2f, sy - 8f * scale, width, height);
                Fill(bar, new Color(0f, 0f, 0f, 0.6f));
                float health = Mathf.Clamp01(remote.Health);
                Fill(new Rect(bar.x + 1, bar.y + 1, (bar.width - 2) * health, bar.height - 2),
                     Color.Lerp(new Color(1f, 0.25f, 0.20f), new Color(0.35f, 1f, 0.45f), health));

                // Where the jet will be by the time a shot at 600 m/s gets there, while
                // flying and within range.
                if (!flying || !Plugin.LeadMarker.Value || head.z >= 1500f) continue;

                // Example: at 900 m the shot takes 1.5 s, so a jet at 100 m/s is marked 150 m
                // ahead.
                float tof = Vector3.Distance(eye.transform.position, at) / JetFlight.GunSpeed;
                Vector3 ahead = eye.WorldToViewportPoint(at + remote.Velocity * tof);
                if (ahead.z <= 0f) continue;

                float ax = ahead.x * Screen.width;
                float ay = (1f - ahead.y) * Screen.height;
                float half = 11f * scale;
                float th = Mathf.Max(2f, 2.5f * scale);
                var hairline = new Color(1f, 0.85f, 0.30f, 0.95f);
                Fill(new Rect(ax - half, ay - half, 2f * half, th), hairline);   // top
                Fill(new Rect(ax - half, ay + half - th, 2f * half, th), hairline);   // bottom
                Fill(new Rect(ax - half, ay - half, th, 2f * half), hairline);   // left
                Fill(new Rect(ax + half - th, ay - half, th, 2f * half), hairline);   // right
                Fill(new Rect(ax - th / 2, ay - th / 2, th, th), hairline);            // centre
            }
        }

        // A marker at the screen edge pointing toward a jet out of view, with its label
        // and distance.
        private void EdgeMarker(Vector3 viewport, string label, float distance, bool bot, float scale)
        {
            var dir = new Vector2(viewport.x - 0.5f, viewport.y - 0.5f);
            // Behind the camera the projection is mirrored through the centre.
            if (viewport.z < 0f) dir = -dir;   // behind: point the way it is
            // A jet dead centre behind would give no direction, so the marker points down.
            if (dir.sqrMagnitude < 1e-6f) dir = new Vector2(0f, -1f);
            // In pixels, with y flipped for GUI.
            Vector2 unit = new Vector2(dir.x * Screen.width, -dir.y * Screen.height).normalized;

            // Pulled in from the edge by the size of the mark, so none of it falls off.
            float pad = 56f * scale;
            float hw = Screen.width / 2f - pad, hh = Screen.height / 2f - pad;
            float dx = Mathf.Abs(unit.x) > 1e-4f ? hw / Mathf.Abs(unit.x) : float.MaxValue;
            float dy = Mathf.Abs(unit.y) > 1e-4f ? hh / Mathf.Abs(unit.y) : float.MaxValue;
            // Whichever padded edge the bearing meets first. Example: at 1920 px wide with pad 56,
            // a bearing straight right gives t = 904 and x = 1864.
            float t = Mathf.Min(dx, dy);
            var center = new Vector2(Screen.width / 2f, Screen.height / 2f) + unit * t;

            Color colour = bot ? new Color(1f, 0.30f, 0.25f, 0.95f)
                               : new Color(1f, 0.70f, 0.25f, 0.95f);
            // Bots within 400 m blink at 2 Hz.
            if (bot && distance < 400f && (int)(Time.unscaledTime * 4f) % 2 == 0)
                colour = new Color(1f, 0.85f, 0.80f, 0.95f);

            // Rotated to point along the bearing.
            var matrix = GUI.matrix;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(unit.y, unit.x) * Mathf.Rad2Deg, center);
            // Two of the HUD's pixels wide.
            float bar = Pixel.Size * 2f;
            // Ticks one behind the next, growing toward the edge.
            for (int i = 0; i < 8; i++)
            {
                float length = (i + 1) * bar * 1.2f;
                Fill(new Rect(center.x - (i + 1) * bar, center.y - length / 2f, bar, length), colour);
            }
            // Restored, so the label and later drawing are not rotated.
            GUI.matrix = matrix;

            if (edgeStyle == null)
            {
                edgeStyle = Pixel.Label();
                edgeStyle.fontStyle = FontStyle.Bold;
                edgeStyle.alignment = TextAnchor.MiddleCenter;
            }
            edgeStyle.fontSize = Mathf.Max(12, (int)(20f * scale));
            edgeStyle.normal.textColor = colour;

            // The label sits inward of the ticks, with the distance.
            var where = center - unit * (40f + Mathf.Abs(unit.x) * 110f) * scale;
            // The text is wider than tall, so a sideways bearing pulls it up to 110 further in.
            Pixel.Label(new Rect(where.x - 120f, where.y - 14f, 240f, 28f),
                        label + " " + Mathf.RoundToInt(distance) + "M", edgeStyle);
        }

        private void Fill(Rect rect, Color color)
        {
            // Restored, so later GUI drawing is not tinted.
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, white);
            GUI.color = previous;
        }
    }
}
