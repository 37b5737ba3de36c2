using System;

namespace Strategy.Core
{
    [Serializable]
    public sealed class MapStart
    {
        public int X, Y;
        public MapStart Copy() => (MapStart)MemberwiseClone();
    }

    [Serializable]
    public sealed class MapResource
    {
        public ResourceKind Kind;
        public int X, Y;
        /// <summary>Maps that leave the amount out get a standard mineral patch.</summary>
        public int Amount = 4500;
        public MapResource Copy() => (MapResource)MemberwiseClone();
    }

    [Serializable]
    public sealed class MapProp
    {
        public PropKind Kind;
        /// <summary>Rotation counts quarter turns, 0 to 3.</summary>
        public int X, Y, Rotation;
        public bool Blocking = true;
        public MapProp Copy() => (MapProp)MemberwiseClone();
    }

    public static class MapTypes
    {
        /// <summary>Names in TerrainKind order.</summary>
        public static readonly string[] TerrainNames = { "Bahno", "Sníh", "Hlína", "Spálená zem", "Jíl", "Písek", "Asfalt", "Voda", "Kámen", "Popel", "Láva", "Tráva", "Tmavá tráva", "Blátivá tráva", "Tmavá hlína" };
        /// <summary>Names in PropKind order.</summary>
        public static readonly string[] PropNames = { "Dub", "Borovice", "Bříza", "Suchý strom", "Mimozemský strom", "Balvan", "Skalisko", "Kamenné ruiny", "Rozbitý oblouk", "Průmyslové ruiny", "Obří kostra" };
        /// <summary>Tiles along x and y at rotation 0, in PropKind order; no prop is wider than 5 or taller than 6.</summary>
        static readonly int[] Widths = { 2, 1, 1, 1, 2, 1, 2, 3, 4, 5, 3 }, Heights = { 2, 1, 1, 1, 2, 1, 2, 3, 2, 4, 6 };

        /// <summary>An odd rotation swaps the two sides; the footprint is centred as X - width/2, Y - height/2.</summary>
        public static void Footprint(MapProp prop, out int width, out int height)
        {
            int kind = (int)prop.Kind;
            width = prop.Rotation % 2 == 0 ? Widths[kind] : Heights[kind];
            height = prop.Rotation % 2 == 0 ? Heights[kind] : Widths[kind];
        }

        public static bool Covers(MapProp prop, int x, int y)
        {
            Footprint(prop, out int width, out int height);
            return x >= prop.X - width / 2 && x < prop.X - width / 2 + width && y >= prop.Y - height / 2 && y < prop.Y - height / 2 + height;
        }

        /// <summary>Water and lava.</summary>
        public static bool Liquid(int terrain) => terrain == (int)TerrainKind.Water || terrain == (int)TerrainKind.Lava;
        public static long Squared(int value) => (long)value * value;
    }

    /// <summary>
    /// Diagonal cliffs: on maps with DiagonalCliffs, a raised cell whose two orthogonal neighbours
    /// around a corner are both lower has that corner cut down. Corner n is bit n of the mask:
    /// 0=(x,y), 1=(x+1,y), 2=(x+1,y+1), 3=(x,y+1).
    /// </summary>
    public static class CliffLayout
    {
        public static void ApplyNavigation(MapState map)
        {
            if (!map.DiagonalCliffs) return;
            for (int y = 0; y < map.Height; y++)
                for (int x = 0; x < map.Width; x++)
                    if (Cuts(map, x, y) != 0) map.Impassable[map.Index(x, y)] = true;
        }

        public static int Cuts(MapState map, int x, int y)
        {
            if (!map.DiagonalCliffs || map.Ramps[map.Index(x, y)]) return 0;
            int cuts = 0;
            for (int corner = 0; corner < 4; corner++) if (Lower(map, x, y, corner) < map.Elevation[map.Index(x, y)]) cuts |= 1 << corner;
            return cuts;
        }

        /// <summary>A single cut reaches a whole side; several cuts share the cell and meet at its middle.</summary>
        public static float CutSize(int cuts) => cuts == 1 || cuts == 2 || cuts == 4 || cuts == 8 ? 1f : .5f;

        /// <summary>The higher of the two orthogonal neighbours at the corner, or the cell's own level where one is missing or not lower.</summary>
        public static int Lower(MapState map, int x, int y, int corner)
        {
            int own = map.Elevation[map.Index(x, y)];
            int sideX = x + (corner == 1 || corner == 2 ? 1 : -1), sideY = y + (corner >= 2 ? 1 : -1);
            if (!map.Contains(sideX, y) || !map.Contains(x, sideY)) return own;
            int level = Math.Max(map.Elevation[map.Index(sideX, y)], map.Elevation[map.Index(x, sideY)]);
            return level < own ? level : own;
        }
    }
}
