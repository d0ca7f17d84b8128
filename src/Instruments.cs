using UnityEngine;

namespace JetCheatMod
{
    // The cockpit's three screens, drawn on pixel canvases: the radar on the left, the flight
    // picture in the centre, and guns, health and radio on the right.
    internal sealed class Instruments
    {
        private const int Size = 256;
        // The radar's middle and the radius of its outer ring, which is the radar's range.
        private const int RadarX = 128, RadarY = 128, RadarR = 96;
        // The attitude picture, and how far one degree of pitch moves the horizon in it.
        private const int BallX = 6, BallY = 44, BallW = 244, BallH = 166;
        private const float PitchScale = 3f;
        // The heading tape shows 50 degrees either side.
        private const float HeadingScale = 2.4f;

        private static readonly Color32 Back = new Color32(6, 14, 10, 255);
        private static readonly Color32 Bezel = new Color32(32, 36, 38, 255);
        private static readonly Color32 Faint = new Color32(22, 52, 32, 255);
        private static readonly Color32 Dim = new Color32(45, 100, 60, 255);
        private static readonly Color32 Green = new Color32(115, 255, 140, 255);
        private static readonly Color32 Amber = new Color32(255, 190, 60, 255);
        private static readonly Color32 Red = new Color32(255, 64, 52, 255);
        private static readonly Color32 Cyan = new Color32(90, 205, 255, 255);
        private static readonly Color32 Sky = new Color32(22, 54, 96, 255);
        private static readonly Color32 Ground = new Color32(72, 46, 24, 255);

        private readonly Canvas[] screens = new Canvas[3];
        // What never moves on each screen, drawn once and copied in every frame.
        private readonly Color32[][] backgrounds = new Color32[3][];

        /// <summary>Left, centre and right, in the order JetModel.SetScreens takes them.</summary>
        internal readonly Texture2D[] Textures = new Texture2D[3];

        internal Instruments()
        {
            for (int i = 0; i < screens.Length; i++)
            {
                screens[i] = new Canvas(Size, Size);
                Textures[i] = screens[i].Texture;
            }
            RadarFace(screens[0]);
            FlightFace(screens[1]);
            SystemsFace(screens[2]);
            for (int i = 0; i < screens.Length; i++)
            {
                backgrounds[i] = new Color32[screens[i].Pixels.Length];
                screens[i].CopyTo(backgrounds[i]);
                // Shown as they are until the first Draw.
                screens[i].Upload();
            }
        }

        internal void Draw(CockpitState state)
        {
            for (int i = 0; i < screens.Length; i++)
            {
                screens[i].CopyFrom(backgrounds[i]);
            }
            Radar(screens[0], state);
            Flight(screens[1], state);
            Systems(screens[2], state);
            for (int i = 0; i < screens.Length; i++)
            {
                screens[i].Upload();
            }
        }

        internal void Destroy()
        {
            foreach (Canvas screen in screens)
            {
                screen.Destroy();
            }
        }

        // ------------------------------------------------------------------ radar

        private static void RadarFace(Canvas c)
        {
            c.Clear(Back);
            c.Frame(0, 0, Size, Size, 3, Bezel);
            c.Text(10, 10, "RADAR", Dim, 2);
            c.Line(RadarX - RadarR, RadarY, RadarX + RadarR, RadarY, 1f, Faint);
            c.Line(RadarX, RadarY - RadarR, RadarX, RadarY + RadarR, 1f, Faint);
            for (int ring = 1; ring <= 3; ring++)
            {
                c.Ring(RadarX, RadarY, RadarR * ring / 3f, 1.5f, Dim);
            }
            // The jet itself, nose up: the radar turns with it.
            c.Line(RadarX, RadarY - 7, RadarX - 5, RadarY + 5, 2f, Green);
            c.Line(RadarX, RadarY - 7, RadarX + 5, RadarY + 5, 2f, Green);
        }

        private static void Radar(Canvas c, CockpitState s)
        {
            c.RightText(Size - 10, 10, Mathf.RoundToInt(s.RadarRange) + "M", Green, 2);
            if (s.Blips != null)
            {
                foreach (Vector2 blip in s.Blips)
                {
                    c.Disc(RadarX + blip.x * RadarR, RadarY - blip.y * RadarR, 3.5f, Red);
                }
            }
            if (s.Jets != null)
            {
                foreach (Vector3 other in s.Jets)
                {
                    // A jet past the outer ring waits on its edge, hollow, in its direction.
                    Vector2 at = new Vector2(other.x, other.y);
                    bool beyond = at.sqrMagnitude > 1f;
                    if (beyond)
                    {
                        at = at.normalized;
                    }
                    float x = RadarX + at.x * RadarR, y = RadarY - at.y * RadarR;
                    // Bots are amber squares, players cyan dots.
                    if (other.z > 0.5f)
                    {
                        if (beyond) c.Frame((int)x - 4, (int)y - 4, 9, 9, 2, Amber);
                        else c.Fill((int)x - 4, (int)y - 4, 9, 9, Amber);
                    }
                    else if (beyond) c.Ring(x, y, 4f, 2f, Cyan);
                    else c.Disc(x, y, 4.5f, Cyan);
                }
            }
            string nearest = s.Nearest ?? "NO CONTACTS";
            c.CenteredText(Size / 2, Size - 24, nearest, s.Nearest != null ? Cyan : Dim, Fit(nearest, Size - 16));
        }

        // ------------------------------------------------------------------ flight

        private static void FlightFace(Canvas c)
        {
            c.Clear(Back);
            c.Frame(0, 0, Size, Size, 3, Bezel);
            c.Frame(BallX - 1, BallY - 1, BallW + 2, BallH + 2, 1, Dim);
            c.Frame(8, 240, 240, 9, 1, Dim);
        }

        private static void Flight(Canvas c, CockpitState s)
        {
            HeadingTape(c, s.Heading);
            Attitude(c, s.Pitch, s.Roll);

            int middle = BallY + BallH / 2;
            Readout(c, 10, middle - 15, "SPD", Mathf.RoundToInt(s.Speed));
            Readout(c, Size - 72, middle - 15, "ALT", Mathf.RoundToInt(s.Altitude));

            bool blink = (int)(s.Time * 4f) % 2 == 0;
            if (s.PullUp)
            {
                // Solid and hollow in turn, so it never goes away while it is true.
                if (blink) c.Fill(52, 150, 152, 34, Red);
                else c.Frame(52, 150, 152, 34, 3, Red);
                c.CenteredText(Size / 2, 157, "PULL UP", blink ? Back : Red, 3);
            }

            if (s.Boost)
            {
                c.Fill(8, 216, 70, 20, Amber);
                c.Text(14, 219, "BOOST", Back, 2);
            }
            else
            {
                c.Frame(8, 216, 70, 20, 1, Dim);
                c.Text(14, 219, "BOOST", Dim, 2);
            }
            string angles = "P" + Mathf.RoundToInt(s.Pitch) + " R" + Mathf.RoundToInt(s.Roll);
            c.RightText(Size - 8, 219, angles, Green, 2);
            c.Fill(9, 241, Mathf.RoundToInt(238 * Mathf.Clamp01(s.Speed01)), 7, s.Boost ? Amber : Green);
        }

        private static void HeadingTape(Canvas c, float heading)
        {
            int first = Mathf.CeilToInt((heading - 50f) / 10f) * 10;
            for (int mark = first; mark <= heading + 50f; mark += 10)
            {
                float x = Size / 2f + (mark - heading) * HeadingScale;
                int degrees = (mark % 360 + 360) % 360;
                bool major = degrees % 30 == 0;
                c.Line(x, major ? 31f : 35f, x, 40f, 1.5f, Green);
                if (major)
                {
                    c.CenteredText((int)x, 22, Compass(degrees), Green, 1);
                }
            }
            c.Fill(104, 4, 48, 18, Back);
            c.Frame(104, 4, 48, 18, 1, Green);
            c.CenteredText(Size / 2, 6, (Mathf.RoundToInt(heading) % 360).ToString("000"), Green, 2);
            c.Line(Size / 2f, 29f, Size / 2f, 42f, 2f, Amber);
        }

        private static string Compass(int degrees)
        {
            switch (degrees)
            {
                case 0: return "N";
                case 90: return "E";
                case 180: return "S";
                case 270: return "W";
                default: return (degrees / 10).ToString();
            }
        }

        // The horizon turns against the roll and drops as the nose comes up.
        private static void Attitude(Canvas c, float pitch, float roll)
        {
            float turn = roll * Mathf.Deg2Rad;
            // Along the horizon, and across it towards the ground, in canvas pixels (y down).
            float ax = Mathf.Cos(turn), ay = -Mathf.Sin(turn);
            float nx = -ay, ny = ax;
            float cx = BallX + BallW / 2f, cy = BallY + BallH / 2f;
            float hx = cx + nx * pitch * PitchScale, hy = cy + ny * pitch * PitchScale;
            for (int y = BallY; y < BallY + BallH; y++)
            {
                for (int x = BallX; x < BallX + BallW; x++)
                {
                    float below = (x - hx) * nx + (y - hy) * ny;
                    c.Set(x, y, Mathf.Abs(below) < 1f ? Green : below > 0f ? Ground : Sky);
                }
            }

            // A rung every 10 degrees, those that fit inside the picture; long ones every 30.
            for (int rung = -9; rung <= 9; rung++)
            {
                float off = (pitch - rung * 10f) * PitchScale;
                if (rung == 0 || Mathf.Abs(off) > BallH / 2f - 12f)
                {
                    continue;
                }
                float mx = cx + nx * off, my = cy + ny * off;
                float half = rung % 3 == 0 ? 26f : 16f;
                c.Line(mx - ax * half, my - ay * half, mx + ax * half, my + ay * half, 1.5f, rung > 0 ? Green : Dim);
            }

            // The jet's own mark stays put in the middle.
            float[] wing = { -40f, 0f, -14f, 0f, -7f, 7f, 0f, 0f, 7f, 7f, 14f, 0f, 40f, 0f };
            for (int i = 0; i + 3 < wing.Length; i += 2)
            {
                c.Line(cx + wing[i], cy + wing[i + 1], cx + wing[i + 2], cy + wing[i + 3], 3f, Amber);
            }
        }

        private static void Readout(Canvas c, int x, int y, string label, int value)
        {
            string text = value.ToString();
            c.Fill(x, y, 62, 30, Back);
            c.Frame(x, y, 62, 30, 1, Green);
            c.Text(x + 4, y + 3, label, Dim, 1);
            c.RightText(x + 58, y + 13, text, Green, Fit(text, 54));
        }

        // ------------------------------------------------------------------ systems

        private static void SystemsFace(Canvas c)
        {
            c.Clear(Back);
            c.Frame(0, 0, Size, Size, 3, Bezel);
            c.Text(10, 12, "HP", Dim, 2);
            c.Frame(44, 10, 202, 18, 1, Dim);
            c.Text(10, 42, "AMMO", Dim, 2);
            c.Frame(10, 62, 236, 14, 1, Dim);
            c.Fill(10, 164, 236, 1, Faint);
            c.Text(10, 176, "RADIO", Dim, 2);
        }

        private static void Systems(Canvas c, CockpitState s)
        {
            float health = Mathf.Clamp01(s.Health);
            c.Fill(46, 12, Mathf.RoundToInt(198 * health), 14, health > 0.5f ? Green : health > 0.25f ? Amber : Red);

            int magazine = Mathf.Max(1, s.Magazine);
            c.RightText(246, 42, s.Ammo + "/" + s.Magazine, s.Ammo > 0 ? Green : Red, 2);
            c.Fill(12, 64, Mathf.RoundToInt(232 * Mathf.Clamp01((float)s.Ammo / magazine)), 10,
                s.Ammo * 4 < magazine ? Amber : Green);

            if (s.Reloading)
            {
                c.Text(10, 88, "RELOADING", Amber, 2);
                c.Frame(10, 108, 236, 10, 1, Amber);
                c.Fill(12, 110, Mathf.RoundToInt(232 * Mathf.Clamp01(s.Reload01)), 6, Amber);
            }
            else
            {
                c.Text(10, 88, s.Ammo > 0 ? "READY" : "EMPTY", s.Ammo > 0 ? Green : Red, 2);
            }

            // Lit while the guns fire, flickering with them.
            if (s.Firing && (int)(s.Time * 14f) % 2 == 0)
            {
                c.Fill(10, 126, 236, 30, Amber);
                c.CenteredText(Size / 2, 131, "FIRING", Back, 3);
            }
            else
            {
                c.Frame(10, 126, 236, 30, 1, s.Firing ? Amber : Dim);
                c.CenteredText(Size / 2, 131, "FIRING", s.Firing ? Amber : Dim, 3);
            }

            // Other players on the walkie-talkies.
            int talking = Walkie.Instance != null ? Walkie.Instance.OthersTalking : 0;
            if (talking > 0)
            {
                c.Disc(236, 183, 6f, Cyan);
                c.Text(10, 202, talking + " TALKING", Cyan, 2);
            }
            else
            {
                c.Ring(236, 183, 5f, 1.5f, Dim);
                c.Text(10, 202, "SILENT", Dim, 2);
            }
        }

        // Scale 2 when the text fits the width, else 1.
        private static int Fit(string text, int width)
        {
            return Canvas.TextWidth(text, 2) <= width ? 2 : 1;
        }
    }
}
