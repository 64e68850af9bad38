/*
 * A rectangle in virtual-desktop pixels, given as origin plus size: the desktop a backend spans and
 * the monitor a remote session controls.
 */
namespace FenneNex.Input {
    internal sealed class Bounds {
        public Bounds(int x, int y, int width, int height) {
            this.X = x;
            this.Y = y;
            this.Width = width;
            this.Height = height;
        }

        public int X { get; }
        public int Y { get; }
        public int Width { get; }
        public int Height { get; }

        /// <summary>True when other lies wholly inside this rectangle.</summary>
        public bool Contains(Bounds other) {
            return other.X >= this.X && other.Y >= this.Y &&
                (long)other.X + other.Width <= (long)this.X + this.Width &&
                (long)other.Y + other.Height <= (long)this.Y + this.Height;
        }
    }
}
