using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalvidor.Model;

/// <summary>A point in page space; stored in JSON as [x, y].</summary>
[JsonConverter(typeof(PtJsonConverter))]
public readonly record struct Pt(double X, double Y)
{
    public double Length => Math.Sqrt(X * X + Y * Y);
    public static Pt operator +(Pt a, Pt b) => new(a.X + b.X, a.Y + b.Y);
    public static Pt operator -(Pt a, Pt b) => new(a.X - b.X, a.Y - b.Y);
}

/// <summary>Reads [x, y, ...] (the first two numbers) and writes [x, y].</summary>
public sealed class PtJsonConverter : JsonConverter<Pt>
{
    public override Pt Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
    {
        if (r.TokenType != JsonTokenType.StartArray) throw new JsonException("a point is [x, y]");
        var v = new double[2];
        int n = 0;
        while (r.Read() && r.TokenType != JsonTokenType.EndArray)
        {
            if (r.TokenType != JsonTokenType.Number) throw new JsonException("a point is [x, y]");
            if (n < 2) v[n] = r.GetDouble();
            n++;
        }
        if (n < 2) throw new JsonException("a point is [x, y]");
        return new Pt(v[0], v[1]);
    }

    public override void Write(Utf8JsonWriter w, Pt p, JsonSerializerOptions o)
    {
        w.WriteStartArray();
        w.WriteNumberValue(p.X);
        w.WriteNumberValue(p.Y);
        w.WriteEndArray();
    }
}

/// <summary>An axis-aligned box from (X0, Y0) to (X1, Y1).</summary>
public readonly record struct Box(double X0, double Y0, double X1, double Y1)
{
    public double Width => X1 - X0;
    public double Height => Y1 - Y0;
}

/// <summary>An affine map: x' = A·x + C·y + E, y' = B·x + D·y + F.</summary>
public readonly record struct Mat(double A, double B, double C, double D, double E, double F)
{
    public static Mat Identity => new(1, 0, 0, 1, 0, 0);

    public Pt Apply(Pt p) => new(A * p.X + C * p.Y + E, B * p.X + D * p.Y + F);

    /// <summary>The map that applies <paramref name="q"/> first, then <paramref name="p"/>.</summary>
    public static Mat Mul(Mat p, Mat q) => new(
        p.A * q.A + p.C * q.B, p.B * q.A + p.D * q.B,
        p.A * q.C + p.C * q.D, p.B * q.C + p.D * q.D,
        p.A * q.E + p.C * q.F + p.E, p.B * q.E + p.D * q.F + p.F);

    public Mat Invert()
    {
        // The matrix must be invertible; a zero determinant gives infinite or NaN entries.
        double det = A * D - B * C;
        return new Mat(D / det, -B / det, -C / det, A / det,
            (C * F - D * E) / det, (B * E - A * F) / det);
    }
}

/// <summary>One page's size, rotation (quarter turns), page-to-view matrix and user unit.</summary>
public sealed record PageInfo(int Index, double Width, double Height, int Rotation, Mat Matrix, double UserUnit);
