using System.Runtime.InteropServices;

namespace RF4MultiplayerMod;

// These structs cross the native boundary by value, by ref and through raw pointers, so each keeps
// exactly the engine's layout: 2, 3, 4 and 4 sequential floats. The engine is left-handed and
// Y-up: yaw turns about +Y with forward +Z, and positive pitch looks down.

[StructLayout(LayoutKind.Sequential)]
internal struct Vector2
{
    public float x;
    public float y;

    public Vector2(float x, float y)
    {
        this.x = x;
        this.y = y;
    }
}

[StructLayout(LayoutKind.Sequential)]
internal struct Vector3
{
    public float x;
    public float y;
    public float z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 Zero => new(0f, 0f, 0f);
    public static Vector3 One => new(1f, 1f, 1f);
    public static Vector3 Up => new(0f, 1f, 0f);

    public float Magnitude => MathF.Sqrt(x * x + y * y + z * z);

    /// <summary>
    /// Like the engine, a vector shorter than 1e-5 normalizes to zero, so callers can test the
    /// result's magnitude to catch a degenerate direction.
    /// </summary>
    public Vector3 Normalized
    {
        get
        {
            float m = Magnitude;
            return m > 1e-5f ? new Vector3(x / m, y / m, z / m) : Zero;
        }
    }

    public static float Distance(Vector3 a, Vector3 b) => (a - b).Magnitude;

    public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
    }

    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

    public static Vector3 Cross(Vector3 a, Vector3 b) =>
        new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
}

[StructLayout(LayoutKind.Sequential)]
internal struct Quaternion
{
    private const float Deg2Rad = MathF.PI / 180f;
    private const float Rad2Deg = 180f / MathF.PI;

    public float x;
    public float y;
    public float z;
    public float w;

    public Quaternion(float x, float y, float z, float w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    public static Quaternion Identity => new(0f, 0f, 0f, 1f);

    /// <summary>The conjugate, which is the inverse for the unit quaternions the engine hands out.</summary>
    public Quaternion Inverse => new(-x, -y, -z, w);

    public Vector3 Rotate(Vector3 v)
    {
        // v' = v + w·t + q×t with t = 2·(q×v).
        var q = new Vector3(x, y, z);
        Vector3 t = Vector3.Cross(q, v) * 2f;
        return v + t * w + Vector3.Cross(q, t);
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    /// <summary>
    /// Degrees, applied as the engine does: Z first, then X, then Y (q = qY·qX·qZ). Euler(pitch,
    /// yaw, 0) therefore looks along yaw and then tilts down by pitch.
    /// </summary>
    public static Quaternion Euler(float x, float y, float z) =>
        AngleAxis(y, new Vector3(0f, 1f, 0f)) * AngleAxis(x, new Vector3(1f, 0f, 0f)) * AngleAxis(z, new Vector3(0f, 0f, 1f));

    /// <summary>A zero axis gives the identity.</summary>
    public static Quaternion AngleAxis(float angleDeg, Vector3 axis)
    {
        Vector3 n = axis.Normalized;
        if (n.Magnitude < 0.5f) return Identity;
        float half = angleDeg * Deg2Rad * 0.5f;
        float s = MathF.Sin(half);
        return new Quaternion(n.x * s, n.y * s, n.z * s, MathF.Cos(half));
    }

    /// <summary>
    /// Lerps two angles in degrees the short way round, so 350 → 10 passes through 0. t is
    /// clamped to [0, 1] and the result is not wrapped.
    /// </summary>
    public static float LerpAngle(float a, float b, float t)
    {
        float delta = ((b - a) % 360f + 360f) % 360f;
        if (delta > 180f) delta -= 360f;
        return a + delta * Math.Clamp(t, 0f, 1f);
    }

    /// <summary>Normalized component lerp along the shorter arc.</summary>
    public static Quaternion Nlerp(Quaternion a, Quaternion b, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        float sign = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w < 0f ? -1f : 1f;
        var r = new Quaternion(
            a.x + (b.x * sign - a.x) * t,
            a.y + (b.y * sign - a.y) * t,
            a.z + (b.z * sign - a.z) * t,
            a.w + (b.w * sign - a.w) * t);
        float m = MathF.Sqrt(r.x * r.x + r.y * r.y + r.z * r.z + r.w * r.w);
        return m > 1e-6f ? new Quaternion(r.x / m, r.y / m, r.z / m, r.w / m) : Identity;
    }

    /// <summary>Turns +Y onto dir; cylinders and other Y-axis primitives are aimed with it.</summary>
    public static Quaternion FromUpToDirection(Vector3 dir) => FromToRotation(new Vector3(0f, 1f, 0f), dir);

    /// <summary>Heading of the rotated +Z in degrees: 0 faces +Z, 90 faces +X.</summary>
    public static float YawFromQuaternion(Quaternion q)
    {
        Vector3 f = q.Rotate(new Vector3(0f, 0f, 1f));
        return MathF.Atan2(f.x, f.z) * Rad2Deg;
    }

    /// <summary>Tilt of the rotated +Z in degrees, positive looking down, as Euler's x.</summary>
    public static float PitchFromQuaternion(Quaternion q)
    {
        Vector3 f = q.Rotate(new Vector3(0f, 0f, 1f));
        return MathF.Asin(Math.Clamp(-f.y, -1f, 1f)) * Rad2Deg;
    }

    /// <summary>
    /// Rotation for a reel holder on a rod. The holder's +Y runs along the rod and the reel hangs
    /// on its -Z side (the reel is built that way under the holder). A spinning reel hangs under
    /// the blank, so -Z is the part of world down at right angles to the rod; a top-mounted reel
    /// sits on the blank, so -Z points the other way. horizDir, the rod's horizontal heading,
    /// keeps that direction defined for a vertical rod.
    /// </summary>
    public static Quaternion ReelRotationOnRod(Vector3 rodDir, Vector3 horizDir, bool topMount)
    {
        // With rodDir = h·cos(p) + up·sin(p), the downward perpendicular is h·sin(p) - up·cos(p).
        Vector3 down = (horizDir * rodDir.y - new Vector3(0f, 1f, 0f) * Vector3.Dot(rodDir, horizDir)).Normalized;
        return Basis(topMount ? down : down * -1f, rodDir);
    }

    /// <summary>
    /// The rotation that carries the rest pair (restFwd, restDown) onto (fwd, down). Each pair is
    /// taken as perpendicular; down is squared up against fwd.
    /// </summary>
    public static Quaternion MapBasis(Vector3 restFwd, Vector3 restDown, Vector3 fwd, Vector3 down) =>
        Basis(fwd, down) * Basis(restFwd, restDown).Inverse;

    /// <summary>FromToRotation, with the turn limited to maxStepDeg about the same axis.</summary>
    public static Quaternion FromToRotationClamped(Vector3 from, Vector3 to, float maxStepDeg)
    {
        Vector3 a = from.Normalized, b = to.Normalized;
        float angle = MathF.Acos(Math.Clamp(Vector3.Dot(a, b), -1f, 1f)) * Rad2Deg;
        if (angle <= maxStepDeg) return FromToRotation(a, b);
        Vector3 axis = Vector3.Cross(a, b);
        if (axis.Magnitude < 1e-6f) axis = Perpendicular(a);
        return AngleAxis(maxStepDeg, axis);
    }

    /// <summary>The shortest rotation that turns from onto to. Opposite vectors turn 180° about any perpendicular.</summary>
    public static Quaternion FromToRotation(Vector3 from, Vector3 to)
    {
        Vector3 a = from.Normalized, b = to.Normalized;
        float d = Vector3.Dot(a, b);
        if (d < -0.999999f) return AngleAxis(180f, Perpendicular(a));
        Vector3 c = Vector3.Cross(a, b);
        var q = new Quaternion(c.x, c.y, c.z, 1f + d);
        float m = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
        return m > 1e-6f ? new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m) : Identity;
    }

    private static Vector3 Perpendicular(Vector3 v)
    {
        Vector3 p = Vector3.Cross(v, new Vector3(1f, 0f, 0f));
        return p.Magnitude > 1e-3f ? p : Vector3.Cross(v, new Vector3(0f, 1f, 0f));
    }

    /// <summary>
    /// The rotation that turns +Z onto forward and +Y onto up (squared up against forward), built
    /// from the matrix whose columns are right = up×forward, up and forward.
    /// </summary>
    private static Quaternion Basis(Vector3 forward, Vector3 up)
    {
        Vector3 f = forward.Normalized;
        Vector3 r = Vector3.Cross(up, f).Normalized;
        Vector3 u = Vector3.Cross(f, r);
        float trace = r.x + u.y + f.z;
        if (trace > 0f)
        {
            float s = MathF.Sqrt(trace + 1f) * 2f;
            return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
        }
        if (r.x > u.y && r.x > f.z)
        {
            float s = MathF.Sqrt(1f + r.x - u.y - f.z) * 2f;
            return new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
        }
        if (u.y > f.z)
        {
            float s = MathF.Sqrt(1f + u.y - r.x - f.z) * 2f;
            return new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
        }
        float s2 = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
        return new Quaternion((f.x + r.z) / s2, (f.y + u.z) / s2, 0.25f * s2, (r.y - u.x) / s2);
    }
}

[StructLayout(LayoutKind.Sequential)]
internal struct Color
{
    public float r;
    public float g;
    public float b;
    public float a;

    public Color(float r, float g, float b, float a)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }
}
