// Stand-in for the game's API (not the game): vectors, positions and math helpers the mod calls.
using System;

namespace Vintagestory.API.MathTools
{
    public class Vec3d
    {
        public double X, Y, Z;
        public Vec3d() { }
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vec3d Set(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
        public Vec3d Add(double x, double y, double z) { X += x; Y += y; Z += z; return this; }
        public Vec3d Clone() => new Vec3d(X, Y, Z);
        public double SquareDistanceTo(Vec3d o) => (X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y) + (Z - o.Z) * (Z - o.Z);
        public double DistanceTo(Vec3d o) => Math.Sqrt(SquareDistanceTo(o));
        public double HorizontalSquareDistanceTo(double x, double z) => (X - x) * (X - x) + (Z - z) * (Z - z);
        public override string ToString() => $"({X:0.##}, {Y:0.##}, {Z:0.##})";
    }

    public class BlockFacing
    {
        public readonly int Index;
        public readonly int DX, DY, DZ;
        BlockFacing(int index, int dx, int dy, int dz) { Index = index; DX = dx; DY = dy; DZ = dz; }
        public static readonly BlockFacing NORTH = new(0, 0, 0, -1), EAST = new(1, 1, 0, 0), SOUTH = new(2, 0, 0, 1),
            WEST = new(3, -1, 0, 0), UP = new(4, 0, 1, 0), DOWN = new(5, 0, -1, 0);
    }

    public class BlockPos : IEquatable<BlockPos>
    {
        public int X, Y, Z;
        public int dimension;
        public BlockPos() { }
        public BlockPos(int x, int y, int z, int dim = 0) { X = x; Y = y; Z = z; dimension = dim; }
        public BlockPos Set(int x, int y, int z) { X = x; Y = y; Z = z; return this; }
        public BlockPos Copy() => new BlockPos(X, Y, Z, dimension);
        public BlockPos UpCopy(int n = 1) => new BlockPos(X, Y + n, Z, dimension);
        public BlockPos DownCopy(int n = 1) => new BlockPos(X, Y - n, Z, dimension);
        public BlockPos AddCopy(BlockFacing f) => new BlockPos(X + f.DX, Y + f.DY, Z + f.DZ, dimension);
        public Vec3d ToVec3d() => new Vec3d(X, Y, Z);
        public bool Equals(BlockPos o) => o != null && o.X == X && o.Y == Y && o.Z == Z && o.dimension == dimension;
        public override bool Equals(object obj) => Equals(obj as BlockPos);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);
        public override string ToString() => $"{X}, {Y}, {Z}";
    }

    public class Cuboidf
    {
        public float X1, Y1, Z1, X2, Y2, Z2;
        public Cuboidf() { }
        public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
    }

    public static class GameMath
    {
        public const float PI = (float)Math.PI, PIHALF = (float)Math.PI / 2;
        public static double Clamp(double v, double min, double max) => v < min ? min : v > max ? max : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    }

    /// <summary>A 4x4 column-major matrix.</summary>
    public class Matrixf
    {
        public float[] Values = new float[16];
        public Matrixf() { Identity(); }
        public Matrixf Identity() { Array.Clear(Values); Values[0] = Values[5] = Values[10] = Values[15] = 1; return this; }
        public Matrixf Mul(Matrixf m) => Mul(m.Values);
        public Matrixf Mul(float[] b)
        {
            var a = (float[])Values.Clone();
            for (int c = 0; c < 4; c++)
                for (int r = 0; r < 4; r++)
                    Values[c * 4 + r] = a[r] * b[c * 4] + a[4 + r] * b[c * 4 + 1] + a[8 + r] * b[c * 4 + 2] + a[12 + r] * b[c * 4 + 3];
            return this;
        }
        public Matrixf Translate(float x, float y, float z) => Mul(new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, x, y, z, 1 });
        public Matrixf RotateX(float rad) { float c = MathF.Cos(rad), s = MathF.Sin(rad); return Mul(new float[] { 1, 0, 0, 0, 0, c, s, 0, 0, -s, c, 0, 0, 0, 0, 1 }); }
        public Matrixf RotateY(float rad) { float c = MathF.Cos(rad), s = MathF.Sin(rad); return Mul(new float[] { c, 0, -s, 0, 0, 1, 0, 0, s, 0, c, 0, 0, 0, 0, 1 }); }
    }

    public static class ColorUtil
    {
        public static int ColorFromRgba(int r, int g, int b, int a) => (a << 24) | (b << 16) | (g << 8) | r;
    }
}

namespace Vintagestory.API.MathTools
{
    public class Vec3f
    {
        public float X, Y, Z;
        public Vec3f() { }
        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }
}
